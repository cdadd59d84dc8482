/*
 * Moves a weapon model between a performer's bones as it is sheathed, held or loaded, and drives
 * its melee trail, sounds and effects. SetOwner links the weapon and any SecondaryWeapon to a
 * Performer. Hold, Sheathe and Load then look up named attachment bones on that owner and reparent
 * the weapon, mostly through AttachWithOffset; the secondary follows through the matching methods.
 * Each LateUpdate derives a trail activation from an active ParticleProjectile or the owner, and
 * creates or detaches the trail as it crosses a small threshold. Detaching, loading and, by
 * default, hiding and showing also recurse into the secondary weapon.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class WeaponAttacher : MonoBehaviour
{
    /// <summary>
    /// Local scale applied whenever the weapon is parented to a bone.
    /// </summary>
    public Vector3 ScaleModifier = Vector3.one;
    public bool Sheathed;
    public WeaponClass WeaponType;

    [Inspect("IsShield")]
    public bool OffensiveShield;

    #region Attachments

    public string SheatheBoneName;
    /// <summary>
    /// AttachWithOffset undoes the offset object's local rotation and position when placing the
    /// weapon on the bone.
    /// </summary>
    public GameObject SheatheAttachmentOffset;

    public bool HideWhenSheathed;

    public string HoldBoneName;
    public GameObject HoldAttachmentOffset;

    public string LoadedBoneName;
    public GameObject LoadedAttachmentOffset;

    public Transform Tip;
    public Transform ParticleAttachPoint;

    #endregion Attachments

    public Performer Owner;

    // Melee Weapon Trail Stuff

    [HideInInspector]
    public MeleeWeaponTrail MeleeWeaponTrail;
    public MeleeWeaponTrail WeaponTrailPrefab;
    public Transform TrailBase;
    public Transform TrailTip;
    /// <summary>
    /// Present when the weapon is itself a projectile; while it is active, it drives the trail
    /// instead of the owner.
    /// </summary>
    private ParticleProjectile Projectile;
    public WeaponAttacher SecondaryWeapon;
    /// <summary>
    /// Lerp rate at which trail activation approaches 1 while the projectile is active; set to 8 in
    /// Awake.
    /// </summary>
    float projectileTrailActivationSpeed;
    /// <summary>
    /// Set by the primary weapon's SetOwner, and passed to the owner when asking for trail
    /// activation.
    /// </summary>
    bool Secondary;

    // Particles

    public GameObject ImpactParticlePrefab;
    public Transform ImpactPoint;
    public GameObject ExplodeEffect;

    public AudioClip UnsheatheSound;
    public AudioClip UnsheatheSoundPerked; //should be more prominent
    public bool PlayBothWhenPerked;

    Animator Animator;
    private bool CanHitReact;

    private bool IsShield()
    {
        return WeaponType == WeaponClass.Shield;
    }

    public void SetOwner(Performer owner)
    {
        Owner = owner;

        if (SecondaryWeapon)
        {
            SecondaryWeapon.Owner = owner;
            SecondaryWeapon.Secondary = true;
        }

        // If the owner has no sheathe bone by that name, the weapon is switched to hiding when
        // sheathed, since it has nowhere to attach.
        if (!HideWhenSheathed && Owner)
        {
            Transform sheatheTr = Owner.FindAttachment(SheatheBoneName);
            if (sheatheTr == null)
                HideWhenSheathed = true;
        }
    }

    private void Awake()
    {
        Projectile = GetComponent<ParticleProjectile>();
        projectileTrailActivationSpeed = 8f;

        Animator = GetComponent<Animator>();

        if (Animator != null)
        {
            var parameters = Animator.parameters;
            foreach (var parm in parameters)
            {
                // Records whether the controller declares a HitReact trigger, so DoHitReact sets
                // it only then.
                if (parm.name == "HitReact" && parm.type == AnimatorControllerParameterType.Trigger)
                    CanHitReact = true;
            }
        }
    }

    // Weapon Trail Stuff

    public void CreateWeaponTrail()
    {
        if (WeaponTrailPrefab && TrailBase && TrailTip)
        {
            GameObject trailPrefab = Instantiate(WeaponTrailPrefab.gameObject);
            MeleeWeaponTrail = trailPrefab.GetComponent<MeleeWeaponTrail>();
            if (MeleeWeaponTrail)
            {
                MeleeWeaponTrail.transform.SetParent(transform);

                MeleeWeaponTrail._base = TrailBase;
                MeleeWeaponTrail._tip = TrailTip;

                // An active projectile starts its trail at zero activation with one point, and
                // UpdateWeaponProjectileTrail ramps it up.
                if (Projectile && Projectile.IsActive())
                {
                    MeleeWeaponTrail.Activation = 0f;
                    MeleeWeaponTrail.AddNewPoint();
                }
            }
        }

        // The secondary gets a trail only if it has none yet.
        if(SecondaryWeapon && SecondaryWeapon.MeleeWeaponTrail == null)
            SecondaryWeapon.CreateWeaponTrail();
    }

    public void UpdateWeaponProjectileTrail()
    {
        if (MeleeWeaponTrail && Projectile && Projectile.IsActive())
        {
            // Example: with deltaTime 0.02 the lerp factor is 0.16, so an activation of 0.5 rises
            // to 0.58.
            MeleeWeaponTrail.Activation = Mathf.Lerp(MeleeWeaponTrail.Activation, 1f, Time.deltaTime * projectileTrailActivationSpeed);
            MeleeWeaponTrail.AddNewPoint();
        }
    }

    public bool destroyOnSheathe { get; set; }
    public void DestroyOnSheathe()
    {
        // Once set, Sheathe destroys the whole object instead of sheathing it.
        destroyOnSheathe = true;
    }

    public void DetatchWeaponTrail()
    {
        if (MeleeWeaponTrail != null)
        {
            MeleeWeaponTrail.Emit = false;
            MeleeWeaponTrail.AutoDestruct = true;
           

            // detatch it
            MeleeWeaponTrail.transform.parent = null;
            MeleeWeaponTrail = null;
        }

        if (SecondaryWeapon)
            SecondaryWeapon.DetatchWeaponTrail();
    }

    public void SetAnimationState(string str)
    {
        if (Animator)
            Animator.Play(str);
    }

    public void DoHitReact()
    {
        if (Animator && CanHitReact)
        {
            Animator.SetTrigger("HitReact");
        }
    }

    [Inspect]
    void SetHoldOffset()
    {
        // Editor helper that moves the hold offset object onto the owner's hold bone, capturing
        // the pose that AttachWithOffset later undoes; Owner must be set.
        Transform attachment = Owner.FindAttachment(HoldBoneName);
        if (attachment && HoldAttachmentOffset)
        {
            HoldAttachmentOffset.transform.position = attachment.position;
            HoldAttachmentOffset.transform.rotation = attachment.rotation;
            HoldAttachmentOffset.transform.localScale = Vector3.one;
        }
    }

    [Inspect]
    public void Hold()
    {
        // Projectile weapons keep their current animation state.
        if (Animator && !Projectile)
        {
            Animator.Play("Idle");
        }

        Sheathed = false;

        if (Owner)
        {
            // Weapons hidden while sheathed are shown again, leaving the secondary alone.
            if (HideWhenSheathed)
                ShowWeapon(false);

            Transform attachment = Owner.FindAttachment(HoldBoneName);
            if (attachment)
            {
                AttachWithOffset(attachment, HoldAttachmentOffset);
            }

            // With PlayBothWhenPerked and a perked current action, both clips play; otherwise the
            // perked clip replaces the normal one only when it is assigned.
            if(PlayBothWhenPerked && Owner.IsCurrentActionPerked())
            {
                Performer.PlaySound(UnsheatheSoundPerked, transform.position);
                Performer.PlaySound(UnsheatheSound, transform.position);
            }
            else
            {
                AudioClip clip = UnsheatheSound;
                if (Owner.IsCurrentActionPerked() && UnsheatheSoundPerked)
                    clip = UnsheatheSoundPerked;

                if (clip)
                    Performer.PlaySound(clip, transform.position);
            }
        }

        // Auto-charging projectiles are equipped as soon as they are held.
        if (Projectile && Projectile.AutoCharge)
            Projectile.Equip();
    }

    [Inspect]
    public void HoldSecondary()
    {
        if (SecondaryWeapon)
            SecondaryWeapon.Hold();
    }

    [Inspect]
    private void SetLoadedOffset()
    {
        // Same as SetHoldOffset, for the loaded bone and offset.
        Transform attachment = Owner.FindAttachment(LoadedBoneName);
        if (attachment && LoadedAttachmentOffset)
        {
            LoadedAttachmentOffset.transform.position = attachment.position;
            LoadedAttachmentOffset.transform.rotation = attachment.rotation;
            LoadedAttachmentOffset.transform.localScale = Vector3.one;
        }
    }

    [Inspect]
    public void Load()
    {
        // Does nothing when LoadedBoneName equals string.Empty; the secondary weapon is loaded
        // only past this check.
        if (LoadedBoneName != string.Empty)
        {
            if (Owner)
            {
                Transform attachment = Owner.FindAttachment(LoadedBoneName);
                if (attachment)
                {
                    // Unlike hold and sheathe, loading multiplies the inverted offset scale by
                    // ScaleModifier before the offset position is removed.
                    AttachWithOffset(attachment, LoadedAttachmentOffset, true);
                }
            }

            if (SecondaryWeapon)
                SecondaryWeapon.Load();
        }
    }

    public void Explode()
    {
        if (ExplodeEffect)
        {
            // The effect spawns at the tip when one is assigned, otherwise at the weapon's own
            // transform, copying its rotation.
            Transform TipOrTransform = Tip != null ? Tip : transform;
            if (TipOrTransform)
            {
                GameObject explodeObject = (GameObject)Instantiate(ExplodeEffect);
                explodeObject.transform.position = TipOrTransform.position;
                explodeObject.transform.rotation = TipOrTransform.rotation;
            }
        }
    }

    [Inspect]
    public void Sheathe()
    {
        // The trail and the projectile particles are stopped before any destroy or reparent.
        if (MeleeWeaponTrail)
            DetatchWeaponTrail();

        ParticleProjectile projectile = GetComponent<ParticleProjectile>();
        if (projectile != null)
            projectile.ShutdownParticles();

        // A weapon flagged by DestroyOnSheathe is destroyed here and never reaches the sheathed
        // state.
        if (destroyOnSheathe == true)
        {
            Destroy(gameObject);
            return;
        }

        Sheathed = true;
        if (Owner)
        {
            // Hidden weapons snap to the sheathe bone with only ScaleModifier applied, or sit
            // under the owner's root when the bone is missing; then their renderers are disabled.
            if (HideWhenSheathed)
            {
                Transform attachment = Owner.FindAttachment(SheatheBoneName);
                if (attachment)
                {
                    transform.SetParent(attachment, false);
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                    transform.localScale = ScaleModifier;
                }
                else
                    transform.SetParent(Owner.transform, false);

                HideWeapon(false);
            }
            else
            {
                Transform attachment = Owner.FindAttachment(SheatheBoneName);
                if (attachment)
                {
                    AttachWithOffset(attachment, SheatheAttachmentOffset);
                }
            }
        }
    }

    [Inspect]
    public void SheatheSecondary()
    {
        if (SecondaryWeapon)
            SecondaryWeapon.Sheathe();
    }

    public void HideWeapon(bool include_secondary = true)
    {
        // Hide renderers
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        // Includes inactive children, so renderers on disabled objects are turned off as well.
        foreach (Renderer r in renderers)
            r.enabled = false;

        if (SecondaryWeapon && include_secondary)
            SecondaryWeapon.HideWeapon(true);
    }

    public void ShowWeapon(bool include_secondary = true)
    {
        // Show renderers
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer r in renderers)
            r.enabled = true;

        if (SecondaryWeapon && include_secondary)
            SecondaryWeapon.ShowWeapon(true);
    }

    /// <summary>
    /// Parents to the bone with a zeroed pose and ScaleModifier. It then applies the inverse of the
    /// offset's local rotation and subtracts the offset's local position, divided by its scale and
    /// rotated by that inverse.
    /// </summary>
    void AttachWithOffset(Transform attachment, GameObject offset, bool account_for_scale = false)
    {
        transform.SetParent(attachment, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = ScaleModifier;

        if (offset)
        {
            Quaternion inverse = Quaternion.Inverse(offset.transform.localRotation);
            transform.localRotation = transform.localRotation * inverse;
            Vector3 temp = new Vector3(1 / offset.transform.localScale.x, 1 / offset.transform.localScale.y, 1 / offset.transform.localScale.z);
            if (account_for_scale)
                temp = new Vector3(temp.x * transform.localScale.x, temp.y * transform.localScale.y, temp.z * transform.localScale.z);

            // Example: an offset at local position (0, 0.1, 0) with scale 2 and no rotation gives
            // v = (0, 0.05, 0), so the weapon sits 0.05 below the bone along local y; with
            // account_for_scale and ScaleModifier of one, the result is the same.
            Vector3 v = inverse * Vector3.Scale(offset.transform.localPosition, temp);
            transform.localPosition = transform.localPosition - v;
        }
    }

    [Inspect]
    public void Impact()
    {
        if (ImpactParticlePrefab)
        {
            // Only the impact point's position is used; the particle keeps its prefab rotation.
            Transform tr = ImpactPoint == null ? transform : ImpactPoint;

            GameObject particle = (GameObject)Instantiate(ImpactParticlePrefab);
            particle.transform.position = tr.position;
        }
    }

    public bool IsSheathed()
    {
        return Sheathed;
    }

    void Start()
    {
        ParticleProjectile projectile = GetComponent<ParticleProjectile>();
        // A projectile that is already active starts unsheathed; every other weapon starts
        // sheathed.
        if (projectile && projectile.IsActive())
        {
            Sheathed = false;
        }
        else
        {
            Sheathed = true;
        }
    }

    void LateUpdate()
    {
        // try to get our owner.  if we're not being used and no one owns us, just turn the weapon trail off
        float activation = 0f;

        // Without a Game instance the activation is pinned at 1, so the trail stays on.
        if (Game.Instance)
        {
            // Example: at deltaTime 0.016, a projectile with no trail gets 0.128, above the 0.05
            // threshold, so a trail is created this frame.
            if (Projectile && Projectile.IsActive())
            {
                if (MeleeWeaponTrail)
                    activation = Mathf.Lerp(MeleeWeaponTrail.Activation, 1f, Time.deltaTime * projectileTrailActivationSpeed);
                else
                    activation = Mathf.Lerp(0f, 1f, Time.deltaTime * projectileTrailActivationSpeed); // Lerp from 0f since we can't find MeleeWeaponTrail
            }
            else if (Owner && !IsSheathed())
            {
                // Unsheathed weapons take their activation from the owner, which is told whether
                // this is the secondary weapon.
                activation = Owner.GetWeaponTrailActivation(Secondary);
            }
        }
        else
        {
            activation = 1f;
        }

        float trail_activation_threshold = 0.05f;
        // The trail is dropped at or below 0.05 and recreated above it, so one threshold switches
        // it both ways.
        if (MeleeWeaponTrail != null && activation <= trail_activation_threshold)
        {
            DetatchWeaponTrail();
        }

        if (MeleeWeaponTrail == null && activation > trail_activation_threshold)
        {
            CreateWeaponTrail();
        }

        if (MeleeWeaponTrail)
            MeleeWeaponTrail.Activation = activation;
    }
}
