/*
 * Shows a chosen performer through a dedicated preview camera. Assigning the performer property
 * clones the performer's parent transform under the spinner, applies its preview offsets and turns
 * the camera on; the next assignment or OnDisable destroys that clone and the element effect and
 * turns the camera off. SetElementFX recolours the camera background and fog from the element's
 * settings and spawns an effect under the hero position. Each frame, Update drives celebrate, look
 * and idle-variation triggers on an animator layer named "heroscreen", plus a smoothed look
 * direction that CanLook derives from the spinner's yaw.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class HeroPreview : MonoBehaviour
{
    public Transform heroPosition;
    public Transform heroSpinner;
    public Camera previewCamera;
    public GlobalFog fog;

    /// <summary>
    /// Compared with the current and next state on the hero-screen layer, so the look trigger is
    /// not fired again while that state is playing or queued.
    /// </summary>
    private int lookNameHash = Animator.StringToHash("LookAt");

    private Performer performerInstance;
    private GameObject fx;

    /// <summary>
    /// A value of -1 means the layer has not been found yet; it is reset for each new performer so
    /// Update searches the new animator's layers.
    /// </summary>
    private int heroScreenLayer = -1;

    private float smoothLookDir = 0f;

    private bool wantsToCelebrate = false;

    /// <summary>
    /// Set while the spinner is outside the look range; the look trigger fires only on coming back
    /// into range, so it plays once per entry.
    /// </summary>
    private bool hasLeftLookZone = false;

    private float variationCooldown = 0f;
    public Performer performer
    {
        get { return performerInstance; }
        set
        {
            DestroyExistingPerformer();

            // The performer's parent is cloned rather than the performer itself, so value must
            // have a parent; the Performer is then found among the clone's children.
            var performerObject = (Instantiate(value.transform.parent) as Transform);
            performerObject.transform.SetParent(heroSpinner, false);
            performerObject.transform.localRotation = Quaternion.identity;

            performerInstance = performerObject.GetComponentInChildren<Performer>();

            // use the position offset for the position
            heroPosition.transform.localPosition = performerInstance.PreviewPositionOffset;

            // just send the spinner offset to the child object to avoid camera weirdness
            performerObject.transform.localPosition = performerInstance.PreviewSpinnerOffset;

            // CanLook subtracts 180 from this yaw, so a fresh performer starts with a look
            // direction of 0.
            heroSpinner.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up);

            var animator = performerInstance.GetComponent<Animator>();

            heroScreenLayer = -1;

            smoothLookDir = 0;

            // The first idle variation fires after a random 9 to 15 seconds.
            variationCooldown = Random.RandomRange(9f, 15f);

            hasLeftLookZone = false;

            // Moves the hero 1.6 units left when the skills panel is hidden but the cards are
            // shown.
            if (Singleton<HeroManagementUI>.Instance.SkillsHidden && !Singleton<HeroManagementUI>.Instance.CardsHidden)
            {
                heroPosition.transform.localPosition += new Vector3(-1.6f, 0, 0);
            }

            previewCamera.gameObject.SetActive(true);
        }
    }

    public void SetElementFX(Card.ECardElement element)
    {
        HeroManagementUI.ElementalItems ei = Singleton<HeroManagementUI>.Instance.elementalItems[(int)element];

        previewCamera.backgroundColor = ei.HeroPreviewCameraBGColor;

        fog.globalFogColor = ei.HeroPreviewFogColor;

        fx = GameObject.Instantiate(ei.HeroPreviewFX) as GameObject;

        fx.transform.SetParent(heroPosition, false);
    }

    void Update()
    {
        if (performerInstance)
        {
            var animator = performerInstance.GetComponent<Animator>();

            // The search repeats every frame until it succeeds, matching the name
            // case-insensitively; without such a layer no trigger or look value is ever set.
            if (heroScreenLayer == -1)
            {
                for (var i = 0; i < animator.layerCount; i++)
                {
                    if (animator.GetLayerName(i).ToLower() == "heroscreen")
                    {
                        heroScreenLayer = i;
                        break;
                    }
                }
            }

            if (heroScreenLayer != -1)
            {
                animator.SetLayerWeight(heroScreenLayer, 1f);

                // Celebrating takes priority; in that frame the look and variation logic is
                // skipped and the cooldown does not tick.
                if (wantsToCelebrate)
                {
                    animator.SetTrigger("HeroScreenCelebrate");
                    wantsToCelebrate = false;
                }
                else
                {
                    var currentState = animator.GetCurrentAnimatorStateInfo(heroScreenLayer);
                    var nextState = animator.GetNextAnimatorStateInfo(heroScreenLayer);

                    float LookDir = 0f;
                    if (CanLook(ref LookDir))
                    {
                        if (hasLeftLookZone && currentState.nameHash != lookNameHash && nextState.nameHash != lookNameHash)
                        {
                            animator.SetTrigger("HeroScreenLook");
                            hasLeftLookZone = false;
                        }
                    }
                    else
                    {
                        hasLeftLookZone = true;
                    }

                    variationCooldown -= Time.deltaTime;

                    if(variationCooldown < 0)
                    {
                        animator.SetTrigger("HeroScreenVariation");
                        variationCooldown = Random.RandomRange(9f, 15f);
                    }
                    
                    // The lerp factor is deltaTime × 20, so at 60 fps about a third of the gap
                    // closes per frame. When CanLook fails, LookDir stays 0 and the head eases
                    // back to centre.
                    smoothLookDir = Mathf.Lerp(smoothLookDir, LookDir, Time.deltaTime * 20);
                    animator.SetFloat("LookAtDirection", smoothLookDir);
                }
            }
        }
    }

    /// <summary>
    /// Maps the spinner yaw to a direction in (-1, 1). With an offset of 0, a yaw of 225 gives
    /// 45/90 = 0.5 and a yaw of 135 gives -0.5, while a yaw of 300 gives 1.33 and fails. A positive
    /// offset widens the negative side (divide by 90 + offset) and narrows the positive side.
    /// </summary>
    bool CanLook(ref float dir)
    {
        var yRot = heroSpinner.localRotation.eulerAngles.y;

        yRot -= 180;

        if (yRot < 0)
        {
            yRot /= 90 + performerInstance.PreviewAngleOffset;
        }
        else
        {
            yRot /= 90 - performerInstance.PreviewAngleOffset;
        }

        if (Mathf.Abs(yRot) < 1)
        {
            dir = yRot;
            return true;
        }

        return false;
    }

    public void DoCelebrate()
    {
        wantsToCelebrate = true;
    }

    private void OnDisable()
    {
        DestroyExistingPerformer();
    }

    /// <summary>
    /// The camera is switched off even when there is nothing to destroy; the performer setter
    /// switches it back on as its last step.
    /// </summary>
    void DestroyExistingPerformer()
    {
        if (performerInstance)
        {
            Destroy(performerInstance.transform.parent.gameObject);
        }

        if (fx)
        {
            Destroy(fx);
        }

        previewCamera.gameObject.SetActive(false);
    }
}
