/*
 * Drives one battle character's visuals and reactions. It reads the Animator's layers and
 * parameters, tracks the current Combat and HitReact states, and turns animation events into prop,
 * weapon, shield, sound, camera and partner hit-react commands. Awake creates the shared
 * collections, applies customisation (only when no Game instance exists), caches bones and
 * attachment points, and collects renderers for tinting. Each Update refits the capsule collider,
 * tints renderers from scene lights, turns toward the target, drains the queued events and camera
 * blend-ins, and moves the scripted run-in. LateUpdate reacts to state changes, death, head and
 * bone scaling, and text and marker placement. Only one CurrentAction exists at a time:
 * BeginChargingAction sets it, and CleanUpCurrentAction or TerminateAction clears it.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using Onboarding;


// The performer class is in charge of actually doing what it's told to do
// It says what actions to take, including movement
[AdvancedInspector.AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class Performer : MonoBehaviour
{
	[HideInInspector] public Performer Target;
	[HideInInspector] public Camera SceneCamera;
	
	public bool IsHero;
	public float RunSpeed;
	public float Speed = 1.0f;

	public Vector3 PreviewPositionOffset;				//When in testing mode this is used to offset the position when in the maps scene
	public Vector3 PreviewSpinnerOffset;
	public float PreviewAngleOffset;					//Used alongside the positionoffset to place character
	public string RootBoneName = "SKL_Root_MD";
	public string HipBoneName = "SKL_Hip_MD";
	public string ProjectileTargetBoneName = "SKL_Chest_MD";
	public string LeftHandBoneName = "SKL_Weapon_LF";
	public string RightHandBoneName = "SKL_Weapon_RT";
	public string HeadBoneName = "SKL_Head_MD";
	public string CustomBoneName = "SKL_Hip_MD";
	public string CelebrationTrigger = "Celebrate";	// This will be triggered as the celebration animation starts
	
	public GameObject DeathEffect;

	/// <summary>
	/// The scripted run-in slows over the last DecelerationDist of local z. Its speed factor runs
	/// from MaxDeceleration at the stop point up to 1, shaped by DecelerationPow; Update has a
	/// worked example.
	/// </summary>
	public float DecelerationDist = 0.7f;
	private float MaxDeceleration = 0.4f;
	private float DecelerationPow = 2.0f;


	/// <summary>
	/// Holds the uniform or captured scale of this transform. Awake reads it from localScale after
	/// customisation, and SetScale rewrites it. It scales the text root offset and is restored when
	/// the downward abduction finishes.
	/// </summary>
	private Vector3 DefaultScale;
	/// <summary>
	/// These capability flags are derived in InitialiseAnimatorParams from which parameters and
	/// states the controller contains. They stay false until that runs.
	/// </summary>
	private bool CanSleep;
	private bool HasDirectionalBuffs;
	private bool HasHitReactDir;
	private bool HasHitReactStrength;
	private bool CanBlend;

	public float DefaultHeadScale = 1.0f;

	/// <summary>
	/// Running while moving in, Stopping once the ToIdle trigger has fired, and Stopped at rest.
	/// IsRunning treats both Running and Stopping as running.
	/// </summary>
	private RunState CurrentRunState = RunState.Stopped;
	/// <summary>
	/// When true, the run-in movement comes from the "RunToIdle" animation itself. Update then only
	/// waits for the Combat layer to return to its idle state.
	/// </summary>
	public bool HasAnimatedRunIn;

	public Vector3 textPosition = new Vector3 (0, 3, 0);
	/// <summary>
	/// Normalized time in the attack clip after which facing blends back to the parent's local
	/// identity. A value of 1 disables the blend-out. The BlendOutRotation event sets it, and
	/// starting or cleaning up an action resets it to 1.
	/// </summary>
	float RotationBlendOutPoint = 1.0f;
 	/// <summary>
 	/// Foot lift threshold in this transform's local units. Update multiplies it by localScale.y
 	/// before FootInfo.IsStep compares it with world heights.
 	/// </summary>
 	public float StepHeight = 0.2f;

	private enum RunState
	{
		Running,
		Stopping,
		Stopped,
	}

	/// <summary>
	/// At most one weapon is released at a time. This is non-null from a ReleaseWeapon or
	/// ReleaseCharacterWeapon event until UnreleaseWeapon, TerminateAction or CleanUpCurrentAction
	/// restores it.
	/// </summary>
	ReleasedWeaponInfo ReleasedWeapon;
	/// <summary>
	/// Snapshots the weapon's parent and local pose at release. Unrelease reparents with
	/// worldPositionStays false and restores that exact local offset, so the weapon snaps back into
	/// the hand wherever it was left.
	/// </summary>
	private class ReleasedWeaponInfo
	{
		Transform weapon;
		Transform parent;
		Vector3 offsetPos;
		Quaternion offsetRotation;

		public ReleasedWeaponInfo(Transform weapon)
		{
			this.weapon = weapon;
			parent = weapon.parent;
			offsetPos = weapon.localPosition;
			offsetRotation = weapon.localRotation;
		}

		public void Unrelease()
		{
			weapon.SetParent(parent,false);
			weapon.localPosition = offsetPos;
			weapon.localRotation = offsetRotation;
		}
	}

	public List<CustomIdle> CustomIdles;
	private HashSet<string> AppliedCustomIdles;
	/// <summary>
	/// Searches CustomIdles by name. A null list or no match returns false; with duplicate names
	/// the first match is enough.
	/// </summary>
	public bool SupportsCustomIdle(string idle)
	{
		if (CustomIdles != null)
		{
			for (int idi = 0; idi < CustomIdles.Count; ++idi)
			{
				if (CustomIdles[idi].Name == idle)
				{
					return true;
				}
			}
		}
		return false;

	}

	/// <summary>
	/// BlendValue is written to the animator's "CustomIdle" float when RefreshCustomIdle selects
	/// this entry.
	/// </summary>
	[System.Serializable]
	public struct CustomIdle
	{
		public string Name;
		public int BlendValue;
	}

	/// <summary>
	/// Used as the fallback attachment for invalid points, as the search root in
	/// ShutdownStatusEffects, and as the side reference in DoMonoRailDeath.
	/// </summary>
	public GameObject Slot { get;set; }
	
public bool Alive
	{
		get; set;
	}

	public bool HasBlockedAttack
	{
		get; set;
	}

	/// <summary>
	/// Cleared once DoMonoRailDeath moves the hips, so no further footsteps play.
	/// </summary>
	bool CanPlayFootstepSounds
	{
		get; set;
	}

	/// <summary>
	/// Set true only when the controller has an "EquippedWeapon" float. SetEquippedWeapon and
	/// SetTransitionWeapon use it to choose which parameters to drive.
	/// </summary>
	public bool UsingHeroController
	{
		get; private set;
	}

	/// <summary>
	/// Indexed by ECharacterSounds values. The array may be shorter than the enum, so every reader
	/// checks Length before indexing.
	/// </summary>
	[AdvancedInspector.CollectionAttribute(typeof(ECharacterSounds))]
	public CharacterSoundVariants[] CharacterSounds;
	public enum ECharacterSounds
	{
		HitReact, Death, BattleCry, BattleEndHappy, BattleEndSad, BattleEndCelebrate, FootStep,
	}
	
	[System.Serializable]
	public class CharacterSoundVariants
	{
		public List<AudioClip> Sounds;
		public CharacterSoundVariants()
		{
			Sounds = new List<AudioClip>();
		}
	}

	private ActionBase SummonAllyActionInstance;
	private ActionBase CurrentAction;

	/// <summary>
	/// Hashes are computed once per type. State IDs use "Layer.State" full paths because they are
	/// compared against AnimatorStateInfo.fullPathHash.
	/// </summary>
	static int TransitionWeaponParameter = Animator.StringToHash("TransitionWeapon");
	static int EquippedWeaponParameter = Animator.StringToHash("EquippedWeapon");
	static int EquippedShieldParameter = Animator.StringToHash("EquippedShield");
	static int AttackTypeParameter = Animator.StringToHash("AttackType");
	static int AttackStateID = Animator.StringToHash("Combat.Attack");
	static int AttackBlockedStateID = Animator.StringToHash("Combat.AttackBlocked");
	static int CelebrateStateID = Animator.StringToHash("HitReact.Celebrate");
	static int CelebrateIntoStateID = Animator.StringToHash("HitReact.CelebrateInto");
	static int HitReactStateID = Animator.StringToHash("HitReact.HitReact");
	static int HitReactDeadStateID = Animator.StringToHash("HitReact.Death");
	static int BreakShieldStateID = Animator.StringToHash("HitReact.BreakShield");
	static int DeathStateID = Animator.StringToHash("HitReact.Death");
	static int ChargeID = Animator.StringToHash("Combat.Charge");
	static int IntroStateID = Animator.StringToHash("Combat.Intro");
	static int WeaponTrailHash = Animator.StringToHash("WeaponTrail");
	static int SecondaryWeaponTrailHash = Animator.StringToHash("SecondaryWeaponTrail");
	static int CameraShakeHash = Animator.StringToHash("CameraShake");
	static int ThemeIntensityHash = Animator.StringToHash("ThemeIntensity");
	static int DimLightsHash = Animator.StringToHash("DimLights");
	static int MaterialBlendHash = Animator.StringToHash("MaterialBlend");
	static int CameraRotateLeftHash = Animator.StringToHash("CameraRotateLeft");
	static int CameraRotateRightHash = Animator.StringToHash("CameraRotateRight");
	
	private Animator animator;
	/// <summary>
	/// Whatever Combat-layer state is current when InitialiseAnimatorParams runs becomes the idle
	/// reference. IsIdle and the run-in stop check compare CurrentAnimationStateID against it, and
	/// LateUpdate keeps the current IDs up to date.
	/// </summary>
	private int IdleAnimationStateID;
	private int CurrentAnimationStateID;
	private int CurrentHitReactStateID;
	/// <summary>
	/// A value of -1 means the controller has no layer with that name. ResetToIdle and
	/// SetArmMaskWeight skip layers left at -1.
	/// </summary>
	private int CombatLayer;
	private int HitReactLayer;
	private int RightArmLayer;

	private WeaponAttacher _ActiveShield;
	public WeaponAttacher ActiveShield
	{
		get
		{
			return _ActiveShield;
		}
		private set
		{
			_ActiveShield = value;
		}
	}

	/// <summary>
	/// A non-offensive shield chosen when charging starts but not yet in hand. The "DrawShield"
	/// event promotes it to ActiveShield. While it is set, GetAttachment can use it for weapon
	/// points and IsPlayingPhysicalShield returns true.
	/// </summary>
	private WeaponAttacher QueuedShield;

	/// <summary>
	/// Written only through Set_HasShieldEffect, normally by UpdateShieldStatus. While true,
	/// DoHitReact skips the white flash, and blockable hits with no physical shield produce no
	/// hit-react animation.
	/// </summary>
	private bool _HasShieldEffect;
	public bool HasShieldEffect
	{
		get
		{
			return _HasShieldEffect;
		}
	}

	/// <summary>
	/// Mirrors the last value sent to the "EquippedShield" parameter. DestroyPhysicalShield's
	/// iTween fade updates it each step through SetShieldEquipped.
	/// </summary>
	public float EquippedShieldParameterValue;

	private WeaponAttacher _ActiveWeapon;
	public WeaponAttacher ActiveWeapon
	{
		get
		{
			return _ActiveWeapon;
		}
	}

	/// <summary>
	/// Weapons grouped by class. Awake builds it from child attachers outside a real battle;
	/// AttachWeapons otherwise replaces it with the caller's dictionary.
	/// </summary>
	private Dictionary<WeaponClass, List<WeaponAttacher> > Weapons;
	public Material FlashMaterial;

	private SkinnedMeshRenderer SkinnedMesh;
	private Material DefaultMaterial;
	private Material CustomMaterial;

	/// <summary>
	/// A status-effect material set by RefreshCustomMaterial wins over the default. DoFlashWhite
	/// restores this after a flash.
	/// </summary>
	Material MaterialToUse
	{
		get
		{
			if (CustomMaterial)
			{
				return CustomMaterial;
			}
			return DefaultMaterial;
		}
	}

	public float AnimationSpeed
	{
		get
		{
			if (animator)
			{
				return animator.speed;
			}
			return 1.0f;
		}
	}

	private Combatant _Combatant;
	public Combatant Combatant
	{	
		get; set;
	}

	/// <summary>
	/// LateUpdate multiplies the local z position of each listed attachment bone by AdjustmentScale
	/// every frame. SetScale keeps a Hip entry at 1/scale.
	/// </summary>
	[AdvancedInspector.ExpandableAttribute]
	public List<ScaleAdjuster> ScaleAdjusters;
	
	/// <summary>
	/// Indexed by casting AttachmentPoint values to int; SetUpAttachmentPoints allocates 17 slots.
	/// Slots left null are filled lazily (team centres) or hold no bone.
	/// </summary>
	private Transform[] AttachmentPoints;
	/// <summary>
	/// The order matters. The collections are created before ApplyCustomisation because
	/// AddCustomisation and InitialiseAnimatorParams write into them. Customisation runs before
	/// DefaultScale, the material capture and the renderer scan, so all of those see the customised
	/// scale, materials and props.
	/// </summary>
	private void Awake()
	{
		CanPlayFootstepSounds = true;
		// The capsule is added to the parent object so it surrounds the whole character. Update
		// resizes it each frame, and PlayDeathAnimation destroys it.
		collider = transform.parent.gameObject.AddComponent<CapsuleCollider>();
		Alive = true;
		// The chained assignment marks all three layers as missing until InitialiseAnimatorParams
		// finds them by name.
		CombatLayer = HitReactLayer = RightArmLayer = -1;
		CameraFloatParams = new List<int>();
		AppliedCustomIdles = new HashSet<string>();
		InstantiatedProps = new Dictionary<string, List<Transform>>();

		animator = GetComponent<Animator>();

		if (Game.Instance == null)
		{
			ApplyCustomisation();
		}

		DefaultScale = transform.localScale;
		
		SkinnedMesh = GetComponentInChildren<SkinnedMeshRenderer>();

		if (SkinnedMesh)
		{
			// Reading .material gives this renderer its own material instance. That instance
			// becomes DefaultMaterial, which MaterialToUse falls back to.
			DefaultMaterial = SkinnedMesh.material;
			// Keeps the skinned bounds updating while animation moves the mesh, even when it is
			// off screen.
			SkinnedMesh.updateWhenOffscreen = true;
		}
		if (Game.Instance)
		{
			FlashMaterial = Game.Instance.FlashWhiteMaterial;
		}

		SetUpAttachmentPoints();

		// Outside a real battle, every child WeaponAttacher is put into the hand with Hold and
		// HoldSecondary and grouped by WeaponType, so previews show the weapons held.
		if (Game.Instance == null)
		{
			// Anything that isn't running as part of a real battle, we will set up custom sets of weapons
			Weapons = new Dictionary<WeaponClass, List<WeaponAttacher>>();
			WeaponAttacher[] attachers = GetComponentsInChildren<WeaponAttacher>();
			foreach (WeaponAttacher attacher in attachers)
			{
				attacher.Hold();
				attacher.HoldSecondary();
				if (Weapons.ContainsKey(attacher.WeaponType))
				{
					Weapons[attacher.WeaponType].Add(attacher);
				}
				else
				{
					List<WeaponAttacher> weapons_of_type = new List<WeaponAttacher>();
					weapons_of_type.Add(attacher);
					Weapons.Add(attacher.WeaponType, weapons_of_type);
				}
			}
		}

		CollectRenderers();

		// Resolves each customisation prop's prefab through the AsyncLevelLoader's GUID registry
		// and stores the loaded object on the prop. AddCustomisation only instantiates props whose
		// loadedPropPrefab is non-null, so a prop without a registered reference is skipped by
		// later customisation calls.
		foreach (KeyValuePair<ESkinType, CustomisationEntry> entry in Customisation)
		{
			for (int propIndex = 0; propIndex < entry.Value.props.Count; ++propIndex)
			{
				CustomisationProp prop = entry.Value.props[propIndex];

				if (Singleton<AsyncLevelLoader>.Instance)
				{
					if (prop.propPrefab != null &&
						! prop.propPrefab.IsNull &&
					    Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(prop.propPrefab.GUID))
					{
						OnDemandGameObject onDemandPrefab = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[prop.propPrefab.GUID] as OnDemandGameObject;


						if (onDemandPrefab != null)
						{							
							prop.loadedPropPrefab = onDemandPrefab.GetReference();
						}
					}
				}
			}
		}



	}

	/// <summary>
	/// Finds the Combat, HitReact and RightArm layers by name, records the starting states, then
	/// sets capability flags from the parameters present. For example, a float named "CastDir"
	/// enables directional buff casting in BeginChargingAction. A trigger "AttackBlocked" sets
	/// HasBlockedAttack. The method must run again whenever the controller is replaced, as
	/// ApplyCustomisation does.
	/// </summary>
	private void InitialiseAnimatorParams()
	{
		for (int ii = 0; ii < animator.layerCount; ++ii)
		{
			if (animator.GetLayerName(ii) == "Combat")
				CombatLayer = ii;
			if (animator.GetLayerName(ii) == "HitReact")
				HitReactLayer = ii;
			if (animator.GetLayerName(ii) == "RightArm")
				RightArmLayer = ii;
		}
		// The Combat state current at this moment becomes the idle reference, so this must run
		// while the animator is in its default state.
		IdleAnimationStateID = CurrentAnimationStateID = animator.GetCurrentAnimatorStateInfo(CombatLayer).fullPathHash;
		CurrentHitReactStateID = animator.GetCurrentAnimatorStateInfo(HitReactLayer).fullPathHash;

		HasBlockedAttack = false;
		HasDirectionalBuffs = false;

		CanSleep = false;

		foreach (AnimatorControllerParameter parameter in animator.parameters)
		{
			if (parameter.type == AnimatorControllerParameterType.Trigger)
			{
				if (parameter.name == "AttackBlocked")
				{
					HasBlockedAttack = true;
				}
			} else if (parameter.type == AnimatorControllerParameterType.Bool)
			{
				// Sleeping needs both an "Asleep" bool and a "Sleeping" state on the HitReact
				// layer; otherwise RefreshCustomIdle never sets Asleep.
				if (parameter.name == "Asleep" && animator.HasState(HitReactLayer,Animator.StringToHash("Sleeping")))
				{
					CanSleep = true;
				}
			} else if (parameter.type == AnimatorControllerParameterType.Float)
			{
				if (parameter.name == "SpeedRandomiser")
				{
					continue;
				}
				else if (parameter.name == "CastDir")
				{
					HasDirectionalBuffs = true;
				}
				else if (parameter.name.StartsWith("Camera") && parameter.name != "CameraShake")
				{
					CameraFloatParams.Add(Animator.StringToHash(parameter.name));
				}
				else if (parameter.name == "HitReactDir")
				{
					HasHitReactDir = true;
				}
				else if (parameter.name == "HitReactStrength")
				{
					HasHitReactStrength = true;
				}
				else if (parameter.name == "EquippedWeapon")
				{
					UsingHeroController = true;
				}
				else if (parameter.name == "MaterialBlend")
				{
					CanBlend = true;
				}
			}
		}
	}

	/// <summary>
	/// Converts the shop's server time, in seconds since the Unix epoch, to a DateTime and compares
	/// its month and day with the bigHeadMonth and bigHeadDay set in Globals. On a match,
	/// DefaultHeadScale becomes 1.5, which LateUpdate applies to the Head bone every frame.
	/// Monsters whose family is "Blinker" are excluded. Nothing happens unless both config
	/// singletons exist.
	/// </summary>
	public void SetUpBigHead()
	{
		if (SingletonConfig<Shop>.Instance && SingletonConfig<Globals>.Instance)
		{
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			TimeSpan timeSinceEpoch = TimeSpan.FromMilliseconds(SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000);
			DateTime serverTime = epoch + timeSinceEpoch;
			bool isHalloween = false;
			if (serverTime.Month == SingletonConfig<Globals>.Instance.bigHeadMonth && serverTime.Day == SingletonConfig<Globals>.Instance.bigHeadDay)
			{
				isHalloween = true;
			}
			if (this.Combatant)
			{
				MonsterInfo M = this.Combatant.GetComponent<MonsterInfo>();
				if (M && M.Data.Family == "Blinker")
				{
					isHalloween = false;
				}
			}
			if (isHalloween)
			{
				DefaultHeadScale = 1.5f;
			}
		}

	}

	/// <summary>
	/// Destroys the objects of any weapons held before, then adopts the given dictionary as is.
	/// Each weapon gets this performer as owner and is sheathed, and one weapon per class is left
	/// visible. Renderers are collected again because the weapon meshes changed.
	/// </summary>
	public void AttachWeapons(Dictionary<WeaponClass, List<WeaponAttacher>> categorised_weapons)
	{
		if (Game.Instance)
		{
			FlashMaterial = Game.Instance.FlashWhiteMaterial;
		}
		if (Weapons != null)
		{
			foreach (List<WeaponAttacher> atel in Weapons.Values)
			{
				foreach (WeaponAttacher at in atel)
				{
					Destroy(at.gameObject);
				}
			}
		}
		Weapons = categorised_weapons;
		foreach (WeaponClass weapon_class in Weapons.Keys)
		{
			foreach (WeaponAttacher weapon in Weapons[weapon_class])
			{
				weapon.SetOwner(this);
				weapon.Sheathe();
			}
			HideAllButBestWeapon(weapon_class);
		}

		CollectRenderers();
	}

	/// <summary>
	/// Pairs a renderer with the base colour that Update's lighting multiplies. Non-skinned meshes
	/// keep their material's _Color; skinned meshes use white, so their final colour comes from
	/// lighting alone. canBlend marks materials that have a _Blend property.
	/// </summary>
	private class RendererWithTint
	{
		public Renderer renderer;
		public Color tint;
		public bool canBlend;

		public RendererWithTint(Renderer r)
		{
			renderer = r;

			SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
			// Reading r.material here also gives each collected renderer its own material
			// instance, so later SetColor calls affect only this character.
			if (smr == null && r.material.HasProperty("_Color"))
			{
				tint = r.material.GetColor("_Color");
			}
			else
			{
				tint = Color.white;
			}
			
			if (r.material.HasProperty("_Blend"))
			{
				canBlend = true;
			}

		}
	}

	private List<RendererWithTint>Renderers;
	/// <summary>
	/// Rebuilds the list from the parent's entire hierarchy, which includes weapons and props.
	/// AttachWeapons and every SetHidden change call it again so new meshes are tinted.
	/// </summary>
	private void CollectRenderers()
	{
		Renderers = new List<RendererWithTint>();

		Renderer[] Renderers_ = transform.parent.GetComponentsInChildren<Renderer>();
		foreach (Renderer r in Renderers_)
		{
			Renderers.Add(new RendererWithTint(r));
		}
	}

	/// <summary>
	/// Describes one prop to spawn on a bone. Scale defaults to one and rotation to identity, so an
	/// entry with no values set spawns at the bone's pose.
	/// </summary>
	[System.Serializable]
	public class CustomisationProp
	{
		public string name;
		public OnDemandGameObject propPrefab;
		public string boneName;
		public Vector3 pos;
		public Quaternion rotation;
		public Vector3 scale;

		public GameObject loadedPropPrefab
		{
			get; 
			set; 
		}

		public CustomisationProp()
		{
			name = string.Empty;
			scale = Vector3.one;
			rotation = Quaternion.identity;
		}
	}

	/// <summary>
	/// Entry i of materialsPerSMR applies to the i-th SkinnedMeshRenderer returned by
	/// GetComponentsInChildren. scale and speed feed SetScale and SetAnimationSpeed.
	/// </summary>
	[System.Serializable]
	public class CustomisationEntry
	{
		public float scale;
		public float speed = 1.0f;
		[System.Serializable]
		public class MaterialList
		{
			public List<Material> materials;
			public MaterialList ()
			{
				materials = new List<Material>();
			}

		}
		public List<MaterialList> materialsPerSMR;
		public RuntimeAnimatorController controller;
		public List<CustomisationProp> props;

		public CustomisationEntry()
		{
			scale = 1.0f;
			speed = 1.0f;
			props = new List<CustomisationProp>();
		}

		public void Add(CustomisationProp p)
		{
			props.Add(p);
		}

	}

	[System.Serializable]
	public class CharacterCustomisationDictionary : UDictionary<ESkinType, CustomisationEntry>
    {
    }
	public CharacterCustomisationDictionary Customisation;

	[System.Serializable]
	public class CharacterPropDictionary : UDictionary<string, Transform>
	{
	}
	public CharacterPropDictionary CharacterProps;
	[HideInInspector]
	public Dictionary<string, List<Transform>> InstantiatedProps;

	public AttachmentPoint AdjustTextHeightBasedOn;
	public float TextHeightAdjustStrength;
	private float DefaultTextAdjusterHeight;
	private List<int> CameraFloatParams;

	[System.Serializable]
	public class FootInfo
	{
		public string BoneName;
		public Transform Bone { get; set; }
		public float FloorY { get; set; }
		public bool Planted { get; set; }
		public FootInfo ()
		{

		}

		/// <summary>
		/// Uses hysteresis. The foot becomes unplanted above FloorY + step_height and planted again
		/// below FloorY + 0.25 × step_height, and it returns true only on the frame it becomes
		/// planted. With step_height 0.2, a foot that rises past floor + 0.2 and then falls below
		/// floor + 0.05 reports exactly one step; heights in between leave the state unchanged.
		/// </summary>
		public bool IsStep (float step_height)
		{
			if (Bone)
			{
				bool WasPlanted = Planted;
				if (Bone.position.y > FloorY + step_height)
				{
					Planted = false;
				} else if (Bone.position.y < FloorY + step_height * 0.25f)
				{
					Planted = true;
				}
				return Planted && !WasPlanted;
			}
			return false;
		}
	}
	
	public List<FootInfo> Feet;
	private CapsuleCollider collider = null;

    // Retrieves a position on the character for an element to attach to
    private void SetUpAttachmentPoints ()
	{
        if (AttachmentPoints == null)
        {
            AttachmentPoints = new Transform[17];
        }
		if (BoneDictionary == null)
		{
			BoneDictionary = new Dictionary<string, Transform>();
		}

		AttachmentPoints[(int)AttachmentPoint.Root] = FindAttachment(RootBoneName);
		AttachmentPoints[(int)AttachmentPoint.BattleStance] = this.transform;
		AttachmentPoints[(int)AttachmentPoint.Hip] = FindAttachment(HipBoneName);
		AttachmentPoints[(int)AttachmentPoint.LeftHand] = FindAttachment(LeftHandBoneName);
		AttachmentPoints[(int)AttachmentPoint.RightHand] = FindAttachment(RightHandBoneName);
		AttachmentPoints[(int)AttachmentPoint.Head] = FindAttachment(HeadBoneName);
		AttachmentPoints[(int)AttachmentPoint.ProjectileTarget] = FindAttachment(ProjectileTargetBoneName);
		AttachmentPoints[(int)AttachmentPoint.Custom] = FindAttachment(CustomBoneName);

		// The lowest foot bone found at setup becomes the floor for every foot, and each foot
		// starts planted, so no step sound plays on the first frame.
		float y_floor = float.MaxValue;
		foreach (FootInfo foot in Feet)
		{
			foot.Bone = FindAttachment(foot.BoneName);
			if (foot.Bone)
			{
				y_floor = Mathf.Min (foot.Bone.position.y, y_floor);
			}
		}
		foreach (FootInfo foot in Feet)
		{
			if (foot.Bone)
			{
				foot.FloorY = y_floor;
				foot.Planted = true;
			}
		}

		if (Game.Instance)
		{
			AttachmentPoints[(int)AttachmentPoint.BattleCentre] = Game.Instance.CentreMarker;
		}

		// Fallbacks apply only when the Root bone exists. Hip falls back to Root and is filled
		// first, so the other points falling back to Hip also end up on Root when Hip is missing.
		if (AttachmentPoints[(int)AttachmentPoint.Root])
		{
			if (!AttachmentPoints[(int)AttachmentPoint.Hip])
			{
				AttachmentPoints[(int)AttachmentPoint.Hip] = AttachmentPoints[(int)AttachmentPoint.Root];
			}
			if (!AttachmentPoints[(int)AttachmentPoint.ProjectileTarget])
			{
				AttachmentPoints[(int)AttachmentPoint.ProjectileTarget] = AttachmentPoints[(int)AttachmentPoint.Hip];
			}
			if (!AttachmentPoints[(int)AttachmentPoint.Custom])
			{
				AttachmentPoints[(int)AttachmentPoint.Custom] = AttachmentPoints[(int)AttachmentPoint.Hip];
			}
			if (!AttachmentPoints[(int)AttachmentPoint.Head])
			{
				AttachmentPoints[(int)AttachmentPoint.Head] = AttachmentPoints[(int)AttachmentPoint.Hip];
			}

			if (!AttachmentPoints[(int)AttachmentPoint.LeftHand])
			{
				AttachmentPoints[(int)AttachmentPoint.LeftHand] = AttachmentPoints[(int)AttachmentPoint.Hip];
			}

			if (!AttachmentPoints[(int)AttachmentPoint.RightHand])
			{
				AttachmentPoints[(int)AttachmentPoint.RightHand] = AttachmentPoints[(int)AttachmentPoint.Hip];
			}
			
			if (!AttachmentPoints[(int)AttachmentPoint.BattleCentre])
			{
				AttachmentPoints[(int)AttachmentPoint.BattleCentre] = AttachmentPoints[(int)AttachmentPoint.Root];
			}

		}

		// Captured once as the reference height. UpdateTextPos scales the text's height by the
		// current height of this point divided by this value.
		DefaultTextAdjusterHeight = AttachmentPoints[(int)AdjustTextHeightBasedOn].transform.position.y;

		GameObject TextRootGameObject = new GameObject();
		TextRootGameObject.name = "TextRoot";
		TextRootGameObject.transform.SetParent(transform.parent, false);
		TextRootGameObject.transform.localScale = Vector3.one;
		// The text offset is scaled per axis by DefaultScale. For example, textPosition (0, 3, 0)
		// with a scale of 2 gives local y 6 under the parent.
		TextRootGameObject.transform.localPosition = new Vector3(textPosition.x * DefaultScale.x, textPosition.y * DefaultScale.y, textPosition.z * DefaultScale.z);
		AttachmentPoints[(int)AttachmentPoint.TextRoot] = TextRootGameObject.transform;



		// A child of this transform at its origin. UpdateTowardEnemyTeamMarker rotates it each
		// LateUpdate to face the average position of the living enemies.
		GameObject TowardEnemyTeamMarker = new GameObject ();
		TowardEnemyTeamMarker.name = "TowardEnemyTeam";
		TowardEnemyTeamMarker.transform.SetParent (transform, false);
		TowardEnemyTeamMarker.transform.localPosition = Vector3.zero;

		AttachmentPoints [(int)AttachmentPoint.TowardEnemyTeamCentre] = TowardEnemyTeamMarker.transform;

		UpdateTextPos();
	}

    // The element calls this to find out where to attach/parent itself
	public Transform GetAttachment(AttachmentPoint p)
	{
		// Invalid, None or out-of-range points resolve to the Slot if one is set, otherwise to the
		// parent.
		if (p == AttachmentPoint.Invalid || p == AttachmentPoint.None || (int)p >= AttachmentPoints.Length)
		{
			if (Slot)
			{
				return Slot.transform;
			}
			return transform.parent;
		}
		// Team centres are bound lazily from Game's markers. Faction 0 treats AlliesMarker as
		// friendly; every other faction gets the markers swapped. Without a Game instance the
		// slots stay null.
		if (p == AttachmentPoint.FriendlyTeamCentre || p == AttachmentPoint.EnemyTeamCentre)
		{
			if (AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] == null || AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] == null)
			{
				if (Game.Instance != null)
				{
					if (this.Combatant && this.Combatant.Faction == 0)
					{
						AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] = Game.Instance.AlliesMarker;
						AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] = Game.Instance.EnemiesMarker;
					}
					else
					{
						AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] = Game.Instance.AlliesMarker;
						AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] = Game.Instance.EnemiesMarker;
					}
				}
			}
		}
		// Weapon points prefer ActiveWeapon, then ActiveShield, then QueuedShield. A requested tip
		// that is missing falls back to the weapon's own transform with a warning.
		if (p == AttachmentPoint.Weapon || p == AttachmentPoint.WeaponTip || p == AttachmentPoint.SecondaryWeapon || p == AttachmentPoint.SecondaryWeaponTip)
		{
			WeaponAttacher active_weapon = ActiveWeapon;
			if (active_weapon == null && ActiveShield)
			{
				active_weapon = ActiveShield;
			}
			else if (active_weapon == null && QueuedShield)
			{
				active_weapon = QueuedShield;
			}

			if (active_weapon)
			{
				if (p == AttachmentPoint.WeaponTip)
				{
					if (active_weapon.Tip)
					{
						return active_weapon.Tip.transform;
					}
					Debug.LogWarning("Requesting weapon tip but weapon '"+active_weapon.gameObject+"' doesn't have a tip set up");
					return active_weapon.transform;
				} else if (p == AttachmentPoint.Weapon)
				{
					return active_weapon.transform;
				}
				
				// Secondary points read the weapon's SecondaryWeapon. When there is none, a
				// warning is logged and control falls through to the plain AttachmentPoints slot
				// at the end.
				if (active_weapon.SecondaryWeapon)
				{
					active_weapon = active_weapon.SecondaryWeapon;
					if (p == AttachmentPoint.SecondaryWeaponTip)
					{
						if (active_weapon.Tip)
						{
							return active_weapon.Tip.transform;
						}
						Debug.LogWarning("Requesting weapon tip but weapon '"+active_weapon.gameObject+"' doesn't have a tip set up");
						return active_weapon.transform;
					} else if (p == AttachmentPoint.SecondaryWeapon)
					{
						return active_weapon.transform;
					}
				}
				else
				{
					Debug.LogWarning("Requesting secondary weapon attachment but '"+active_weapon.gameObject+"' doesn't have a secondary");
				}
			}
			else
			{
				// With no weapon held, a character prop named after the point, such as
				// "WeaponTip", is used first. Otherwise only WeaponTip can resolve, from a
				// "Weapon" prop's attacher.
				if (InstantiatedProps.ContainsKey(p.ToString()))
				{
					List<Transform> prefabs = InstantiatedProps[p.ToString()];
					if (prefabs.Count > 0)
					{
						return prefabs[0];
					}
				}

				if (InstantiatedProps.ContainsKey("Weapon"))
				{
					List<Transform> prefabs = InstantiatedProps["Weapon"];
					for (int propIndex = 0; propIndex < prefabs.Count; ++propIndex)
					{
						var attacher = prefabs[propIndex].GetComponent<WeaponAttacher>();

						if (attacher && p == AttachmentPoint.WeaponTip)
						{
							if (attacher.Tip)
							{
								return attacher.Tip;
							}
							Debug.LogWarning("Requesting weapon tip but weapon '"+attacher.gameObject+"' doesn't have a tip set up");
							return attacher.transform;
						}

					}
				}

				
				// Builds the error source as the object name plus the action's card name or action
				// name, for example "Knight - Slash".
				string sourceName = this.name;
				if (CurrentAction && CurrentAction.Card)
				{
					sourceName += " - " + CurrentAction.Card.name;
				}
				else if (CurrentAction)
				{
					sourceName += " - " + CurrentAction.name;
				}
				Debug.LogError("Requesting a weapon attachment but no weapon is active: " + sourceName);
				return null;
			}
		}
		// Every other point comes straight from the slot array and may be null when no bone was
		// found.
		return AttachmentPoints[(int)p];
	}

	/// <summary>
	/// Returns 0 for lights that are disabled or inactive. Directional lights give their full
	/// intensity. Spot lights fall off linearly with distance / range and by the square root of the
	/// angular falloff: with range 10, distance 5, intensity 2, and 15° off a 60° cone, the result
	/// is 0.5 × 2 × √0.5 ≈ 0.707. Point lights fall off linearly with distance. Any other light
	/// type counts as 1.
	/// </summary>
	private float GetLightIntensity(Renderer renderer, Light light)
	{
		if (!light.enabled || !light.gameObject.activeInHierarchy)
		{
			return 0.0f;
		}
		
		float intensity = 1.0f;
		
		if (light.type == LightType.Directional)
		{
			intensity = light.intensity;
		}
		else if (light.type == LightType.Spot)
		{
			if (light.intensity < 0.01f || light.range < 0.01f)
			{
				return 0.0f;
			}

			Vector3 toObj = renderer.transform.position - light.transform.position;
			float distToObj = toObj.magnitude;
			// A spot light at the renderer's exact position returns its full intensity without
			// normalising a zero vector.
			if (distToObj == 0.0f)
			{
				return light.intensity;
			}

			intensity = (1.0f - Mathf.Clamp01(distToObj / light.range)) * light.intensity;

			float angle = Vector3.Angle(light.transform.forward, toObj.normalized);
			float strength = 1.0f - Mathf.Clamp01(angle / (light.spotAngle * 0.5f));
					
			float power = 0.5f;
			intensity *= Mathf.Pow(strength, power);
		}
		else if (light.type == LightType.Point)
		{
			if (light.intensity < 0.01f || light.range < 0.01f)
			{
				return 0.0f;
			}
			Vector3 toObj = light.transform.position - renderer.transform.position;
			float distToObj = toObj.magnitude;
		
			float power = 1.0f;
			intensity = (1.0f - Mathf.Pow(Mathf.Clamp01((distToObj / light.range)), power)) * light.intensity;
		}
		
		return intensity;
	}

	/// <summary>
	/// Multiplies the colour by each renderer's base tint. While a scene light list is available,
	/// Update rewrites _Color every frame, so this tint lasts only until the next Update.
	/// </summary>
	public void SetCharacterTint(Color c)
	{
		for (int i = 0; i < Renderers.Count; ++i)
		{
			Renderers[i].renderer.material.SetColor("_Color", c * Renderers[i].tint);
		}
	}

	private void Update()
	{
		// Refits the capsule around the animated pose. The centre is the average of the foot bones
		// plus the head counted twice, flattened to y = 0. For example, feet at x −0.2 and 0.2 and
		// the head at x 0.3 give (−0.2 + 0.2 + 0.3 + 0.3) / 4 = 0.15.
		if (collider)
		{
			Transform headMarker = GetAttachment(AttachmentPoint.Head);

			if (headMarker)
			{
				Vector3 centre_point = transform.position;

				Vector3 avg_pos = Vector3.zero;
				int bones_used = 0;
				for (int footIndex = 0; footIndex < Feet.Count; ++footIndex)
				{
					if (Feet[footIndex].Bone)
					{
						avg_pos += Feet[footIndex].Bone.position;
						++bones_used;
					}
				}
				int head_weight = 2;
				for (int head_index = 0; head_index < head_weight; ++head_index)
				{
					avg_pos += headMarker.position;
					++bones_used;
				}

				if (bones_used > 0)
				{
					avg_pos /= bones_used;
					avg_pos.y = 0;
					centre_point = avg_pos;
				}

				// max_lat holds a squared radius until the square root below. Starting at 1.5 sets
				// a minimum radius of √1.5 ≈ 1.22, and the height is the highest foot, head or
				// text root above the centre.
				float max_lat = 1.5f;
				float max_height = 0;

				for (int footIndex = 0; footIndex < Feet.Count; ++footIndex)
				{
					if (Feet[footIndex].Bone)
					{
						Vector3 foot_to_center = Feet[footIndex].Bone.position - centre_point;
						max_height = Mathf.Max (max_height, foot_to_center.y);
						foot_to_center.y = 0;
						max_lat = Mathf.Max (foot_to_center.sqrMagnitude, max_lat);
					}
				}

				for (int boneIndex = 0; boneIndex < AttachmentPoints.Length; ++boneIndex)
				{
					if (AttachmentPoints[boneIndex])
					{
						// Only Head and TextRoot among the attachment points can enlarge the
						// capsule, along with the feet measured above.
						if (boneIndex == (int)AttachmentPoint.Head || boneIndex == (int)AttachmentPoint.TextRoot)
						{
							Vector3 foot_to_center = AttachmentPoints[boneIndex].position - centre_point;
							max_height = Mathf.Max (max_height, foot_to_center.y);
							foot_to_center.y = 0;
							max_lat = Mathf.Max (foot_to_center.sqrMagnitude, max_lat);
						}
					}
				}


				Vector3 col_centre = centre_point - transform.position;

				// For faction 1 the horizontal offset is negated.
				if (Combatant && Combatant.Faction == 1)
				{
					col_centre = transform.position - centre_point;
				}

				max_lat = Mathf.Sqrt(max_lat);
				collider.center = new Vector3(col_centre.x, max_height * 0.5f, col_centre.z);
				collider.radius = max_lat;
				collider.height = max_height;
			}
		}
		// Runs every frame so the injured idle follows health. SetInjuredIdle does nothing while a
		// custom idle from an effect is applied.
		SetInjuredIdle();
		// Renderers hidden by DoIntro come back on the second Update after it. A timer of 1 is
		// decremented to 0 on the first frame, and on the next frame the renderers are re-enabled
		// and the list is cleared.
		if (IntroHack != null)
		{
			if (IntroHackTimer <= 0)
			{
				foreach (Renderer R in IntroHack)
				{
					R.enabled = true;
				}
				IntroHack = null;
			}
			--IntroHackTimer;
		}

		// Animation events queued by Event run here in arrival order, then the queue is cleared.
		// Count is read again on each pass, so an event queued while the queue is draining also
		// runs before the clear.
		for (int i = 0; i < EventQueue.Count; ++i)
		{
			string name = EventQueue[i];
			DoEvent(name);
		}
		EventQueue.Clear();

		// Custom camera blend-ins requested through CustomCameraBlendIn are set up here, once per
		// frame.
		for (int i = 0; i < BlendInCameras.Count; ++i)
		{
			CustomCameraBundle cam = BlendInCameras[i];
			DoCustomCameraBlendIn(cam);
		}
		BlendInCameras.Clear();
		// Plays a footstep only if the FootStep slot exists and has clips. Each foot that lands
		// this frame plays a random clip at the foot bone, with pitch varying by up to ±0.4.
		if (CharacterSounds.Length > (int)ECharacterSounds.FootStep && CharacterSounds[(int)ECharacterSounds.FootStep].Sounds.Count > 0 && CanPlayFootstepSounds)
		{
			for (int footIndex = 0; footIndex < Feet.Count; ++footIndex)
			{
				if (Feet[footIndex].IsStep(StepHeight * transform.localScale.y))
				{
					AudioClip clip = CharacterSounds[(int)ECharacterSounds.FootStep].Sounds[UnityEngine.Random.Range (0, CharacterSounds[(int)ECharacterSounds.FootStep].Sounds.Count)];
					PlaySound (clip, Feet[footIndex].Bone.position, 0.4f);
				}
			}
		}


		// For allies, these flags come from Game and the GameManager. Previewing a card brightens
		// this character, and a teammate playing a card dims it.
		bool is_player_card_preview_in_progress = false;
		bool is_teammate_playing_card = false;
		if (this.Combatant && this.Combatant.Faction == Game.FactionAllies)
		{
			if (Game.Instance && Game.Instance.IsCombatantReadyToPlayCard(this.Combatant))
			{
				is_player_card_preview_in_progress = true;
			}

			if (Game.Instance && Game.Instance.GameManager.IsTeamMatePlayingCard(this.Combatant))
			{
				is_teammate_playing_card = true;
			}
		}

		for (int i = 0; i < Renderers.Count; ++i)
		{
			Renderer r = Renderers[i].renderer;
			if (r == null || !r.gameObject.activeSelf) continue;

			// Neutral grey base lighting. It is also the result when Game exists but has no lights
			// or they are all dark.
			Color lighting_defaults = new Color (0.25f, 0.25f, 0.25f);
			Color accum = lighting_defaults;
			List<Light> scene_lights = new List<Light>();

			float MAX_LIGHTING_TINT = 0.5f;
			// With Game and a light list, those lights and Game's MaxLightingTint are used. With
			// Game but no list, scene_lights stays an empty list, so the character gets the grey
			// base. Without Game, scene_lights is null and tinting is skipped.
			if (Game.Instance && Game.Instance.SceneLights != null)
			{
				scene_lights = Game.Instance.SceneLights;
				MAX_LIGHTING_TINT = Game.Instance.MaxLightingTint;
			}
			else if (Game.Instance == null)
			{
				scene_lights = null;
			}

			if (scene_lights != null)
			{
				float total_strength = 0.0f;
				for (int lightIndex = 0; lightIndex < scene_lights.Count; ++lightIndex)
				{
					Light scene_light = scene_lights[lightIndex];
					total_strength += GetLightIntensity (r, scene_light);
				}

				// The summed intensity is scaled by 1.5 and clamped to give a brightness. The
				// fallback blends from grey toward white by that brightness. Each light's colour
				// is weighted by its share of the scaled total, so the shares sum to two thirds,
				// and added to the grey base. Example: one white directional light at 0.5 gives
				// total 0.75 and fallback 0.8125; the sum is 0.25 + 0.667 = 0.917; lerping by 0.5
				// × 0.75 gives about 0.852.
				total_strength *= 1.5f;
		
				float old_strength = Mathf.Clamp01(total_strength);
				Color fallback_col = Color.Lerp (lighting_defaults, Color.white, old_strength);
				
				if (total_strength > 0.0f)
				{
					Vector3 sum = new Vector3 (accum.r,accum.g,accum.b);
					for (int lightIndex = 0; lightIndex < scene_lights.Count; ++lightIndex)
					{
						Light scene_light = scene_lights[lightIndex];
						float strength = GetLightIntensity (r, scene_light) / total_strength;
						sum += new Vector3 (scene_light.color.r * strength,scene_light.color.g * strength,scene_light.color.b * strength);
					}

					accum = new Color (sum.x,sum.y,sum.z,1);
					accum = Color.Lerp (fallback_col, accum, MAX_LIGHTING_TINT * old_strength);
				}

				if (is_player_card_preview_in_progress)
				{
					accum = Color.Lerp (accum, Color.white, 0.5f);
				} 
				else if (is_teammate_playing_card)
				{
					accum = Color.Lerp (accum, lighting_defaults, 0.5f);
				}
				
				r.material.SetColor ("_Color", accum * Renderers[i].tint);
			}

			// Drives the material's _Blend from the animator's MaterialBlend float. This needs
			// both the renderer's material and the controller to support it.
			if (Renderers[i].canBlend && CanBlend)
			{
				float blend = animator.GetFloat(MaterialBlendHash);

				r.material.SetFloat("_Blend",blend);
			}

		}

		// RotateTowards receives this as a degree step each frame; it is not multiplied by
		// deltaTime.
		float MaxTurnSpeedPerSec = 5;
		// Turns toward the target only when it is an enemy with a performer and this character has
		// no physical shield up.
		if (this.Combatant && this.Combatant.TargetCombatant && this.Combatant.TargetCombatant.Performer && !HasPhysicalShield() && this.Combatant.TargetCombatant.Faction != this.Combatant.Faction)
		{
			float blend_t = 0;
			// blend_t stays 0 to keep tracking the target. After RotationBlendOutPoint in an
			// attack, it ramps with smoothstep; in idle it is 1. Example: blend-out point 0.6 and
			// normalized time 0.8 give (0.2 / 0.4) = 0.5, and smoothstep(0.5) = 0.5.
			if (RotationBlendOutPoint < 1.0f)
			{
				if (CurrentAnimationStateID == AttackStateID || CurrentAnimationStateID == AttackBlockedStateID)
				{
					blend_t = Mathf.Clamp01((animator.GetCurrentAnimatorStateInfo(CombatLayer).normalizedTime - RotationBlendOutPoint) / (1.0f - RotationBlendOutPoint));
					blend_t = Mathf.SmoothStep(0.0f,1.0f,blend_t);
				} else if (CurrentAnimationStateID == IdleAnimationStateID)
				{
					blend_t = 1.0f;
				}
			}


			if (blend_t == 0)
			{
				Quaternion up_rot = transform.parent.rotation;
    
				Vector3 lookDir = this.Combatant.TargetCombatant.Performer.transform.position - transform.parent.position;
				lookDir.y = 0;
				Quaternion toRot = Quaternion.LookRotation( lookDir );

				transform.parent.rotation = Quaternion.RotateTowards(up_rot, toRot, MaxTurnSpeedPerSec);
			}
			else
			{
				// Slerps the parent's local rotation toward identity by blend_t each frame, so
				// facing returns to the slot's forward.
				transform.parent.localRotation = Quaternion.Slerp(transform.parent.localRotation,Quaternion.identity, blend_t);
			}

		}
		else if (CurrentAction == null && Game.Instance)
		{
			transform.parent.localRotation = Quaternion.RotateTowards(transform.parent.localRotation,Quaternion.identity, MaxTurnSpeedPerSec);
		}

		// Completion is detected here. CleanUpCurrentAction runs on the first Update after the
		// action reaches Complete.
		if (CurrentAction)
		{
			if (CurrentAction.CurrentState == ActionBase.State.Complete)
			{
				CleanUpCurrentAction();
			} else if (CurrentAction.CurrentState == ActionBase.State.PerformingAction)
			{
				if (animator)
				{
					if (Singleton<BattleArena>.Instance)
					{
						// Theme strength and house-light dimming come from animator curves unless
						// the action overrides them. With ControlLights and a LightsFade of 0.3,
						// light_amt is 0.7 and the house lights are set to 0.3.
						if (CurrentAction.EnvironmentTheme)
						{
							Singleton<BattleArena>.Instance.SetThemeOverride(CurrentAction.EnvironmentTheme);
							float strength = animator.GetFloat(ThemeIntensityHash);
							if (CurrentAction.ControlEnvTheme)
							{
								strength = CurrentAction.EnvThemeFade;
							}
							Singleton<BattleArena>.Instance.SetThemeOverrideStrength(strength);

							float light_amt = animator.GetFloat(DimLightsHash);
							if (CurrentAction.ControlLights)
							{
								light_amt = 1.0f - CurrentAction.LightsFade;
							}
							Singleton<BattleArena>.Instance.SetHouseLightsIntensity(1.0f - light_amt);
						}
					}
				}
			}
		}

		// Animator curves drive camera shake and the forwarded Camera floats every frame. Enemy
		// rotation values are scaled by the configured factor, which needs the Globals config
		// singleton.
		if (animator != null)
		{
			float shake_value = animator.GetFloat(CameraShakeHash);
			GameCamera.SetCameraShake(shake_value);

			for (int id = 0; id < CameraFloatParams.Count; ++id)
			{
				float val = animator.GetFloat(CameraFloatParams[id]);
				if (Combatant && Combatant.Faction == Game.FactionEnemies)
				{
					if (CameraFloatParams[id] == CameraRotateLeftHash || CameraFloatParams[id] == CameraRotateRightHash)
					{
						val *= SingletonConfig<Globals>.Instance.codeAnimationHelpers.CameraRotationScaleForEnemies;
					}
				}
				GameCamera.SetFloatParameter(CameraFloatParams[id], val);
			}
		}


		// An animated run-in ends as soon as the Combat layer is back in its idle state.
		if (IsRunning() && HasAnimatedRunIn && CurrentAnimationStateID == IdleAnimationStateID)
		{
			CurrentRunState = RunState.Stopped;
		}

		// The scripted run-in moves the parent from negative local z, set by RunIntoPlace, up to
		// 0. With DecelerationDist 0.7 and 0.35 left, the factor is clamp(0.5) squared = 0.25,
		// lerped to 0.4 + 0.6 × 0.25 = 0.55. The step is also scaled by this transform's and the
		// parent's z scale.
		if (IsRunning() && ! HasAnimatedRunIn)
		{
			Vector3 pos = transform.parent.localPosition;
			float decel_dist = - pos.z;

			float decel_fract = Mathf.Clamp01(decel_dist / DecelerationDist);
			decel_fract = Mathf.Pow(decel_fract,DecelerationPow);
			decel_fract = Mathf.Lerp(MaxDeceleration, 1.0f, decel_fract);

			pos.z += RunSpeed * Time.deltaTime * decel_fract * transform.localScale.z * transform.parent.localScale.z;

			// Once inside the slowing zone, or past the stop point, ToIdle fires once and the
			// state becomes Stopping, so the trigger is not set again on later frames.
			if (decel_dist < DecelerationDist || pos.z > 0)
			{
				if (CurrentRunState != RunState.Stopping)
				{
					SetTrigger("ToIdle");
					CurrentRunState = RunState.Stopping;
				}
			}

			// Overshooting is clamped to exactly 0, which ends the run-in.
			if (pos.z > 0)
			{
				pos.z = 0;
				transform.parent.localPosition = pos;
				CurrentRunState = RunState.Stopped;
			}
			else
			{
				transform.parent.localPosition = pos;
			}
		}
	}

	public void RunIntoPlace()
	{
		if (HasAnimatedRunIn)
		{
			ForceState("RunToIdle");
			CurrentRunState = RunState.Running;
		}
		else if (RunSpeed > 0)
		{
			Vector3 pos = transform.parent.localPosition;

			// The division applies only to 6.0f: faction 0 always starts 5 units back, and others
			// start 6 / parent z scale back, for example 3 with a parent scale of 2. This branch
			// needs Combatant set.
			float run_dist = this.Combatant.Faction == 0 ? 5 : 6.0f / transform.parent.localScale.z;
			pos.z = -run_dist;
			transform.parent.localPosition = pos;
			ForceState("Run");
			CurrentRunState = RunState.Running;
		}
		else
		{
			CurrentRunState = RunState.Stopped;
		}
	}

	public bool IsRunning()
    {
        return CurrentRunState != RunState.Stopped;
    }

	public bool Disappearing { get; set; }

	private void OnValidate()
	{
	}

	public float GetWeaponTrailActivation(bool secondary)
	{
		if (this.Combatant.Faction != Game.FactionAllies)
		{
			return 0.0f;
		}
		if (animator)
		{
			if (secondary)
			{
				return animator.GetFloat(SecondaryWeaponTrailHash);
			}
			else
			{
				return animator.GetFloat(WeaponTrailHash);
			}
		}
		return 0.0f;
	}

	bool isHidden = false;
	float AbductionProgress = 0;

	private void SetHidden(bool hidden)
	{
		if (hidden != isHidden)
		{
			CollectRenderers();
			if (hidden)
			{
				for (int i = 0; i < Renderers.Count; ++i)
				{
					Renderer r = Renderers[i].renderer;

					if (r.GetComponent<Renderer>())
					{
						r.GetComponent<Renderer>().gameObject.layer = LayerMask.NameToLayer("Hidden"); 
					}
				}
			}
			else
			{
				for (int i = 0; i < Renderers.Count; ++i)
				{
					Renderer r = Renderers[i].renderer;
					if (r.GetComponent<Renderer>())
					{
						r.GetComponent<Renderer>().gameObject.layer = LayerMask.NameToLayer("Game"); 
					}
				}
			}
		}
		isHidden = hidden;
	}

	private void LateUpdate()
	{
		SetHidden(GameCamera.IsHidden(this));
		int prev_hit_state = CurrentHitReactStateID;
		if (animator)
		{
			AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(HitReactLayer);
			CurrentHitReactStateID = info.fullPathHash;

			if (Alive)
			{
				// Death cleanup fires once, when the death state has fully played, because
				// DoDeathCleanup sets Alive false.
				if (CurrentHitReactStateID == DeathStateID && info.normalizedTime >= 1.0f)
				{
					DoDeathCleanup();
				}

				// Entering the celebrate-into state plays the win sting for allies or the lose
				// sting otherwise. It does not play if either sting is already playing, and it
				// needs the MusicManager singleton.
				if (CurrentHitReactStateID == CelebrateIntoStateID && prev_hit_state != CurrentHitReactStateID)
				{
					if (!Singleton<MusicManager>.Instance.IsPlaying(MusicManager.MusicType.WinSting) && 
					    !Singleton<MusicManager>.Instance.IsPlaying(MusicManager.MusicType.LoseSting))
					{

						if (this.Combatant)
						{
							if (this.Combatant.Faction == Game.FactionAllies)
							{
								Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.WinSting);
							}
							else
							{
								Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.LoseSting);
							}
						}
					}
				}
			}

			if (animator)
			{
				int state_id = animator.GetCurrentAnimatorStateInfo(CombatLayer).fullPathHash;

				// The action hears about the change before CurrentAnimationStateID is updated, so
				// it receives both the previous and the new Combat state.
				if (CurrentAnimationStateID != state_id)
				{
					OnAnimationStateChanged(CurrentAnimationStateID, state_id);
					CurrentAnimationStateID = state_id;
				}
			}


			// Re-applied every frame because animation writes bone scales; a value of 1 leaves the
			// head to the animation.
			if (DefaultHeadScale != 1.0f)
			{
				Transform head = GetAttachment(AttachmentPoint.Head);
				if (head)
				{
					head.localScale = Vector3.one * DefaultHeadScale;
				}
			}

			// adjust_strength is fixed at 1, so amt equals AdjustmentScale. With a customisation
			// scale of 2, the Hip's local z is halved every frame.
			if (ScaleAdjusters.Count > 0)
			{
				float adjust_strength = 1.0f;
				if (AttachmentPoints != null)
				{
					foreach (ScaleAdjuster sa in ScaleAdjusters)
					{
						if (AttachmentPoints[(int)sa.Bone])
						{
							float amt = Mathf.Lerp (1.0f, sa.AdjustmentScale, adjust_strength);
							Transform tr = AttachmentPoints[(int)sa.Bone];
							tr.localPosition = new Vector3 (tr.localPosition.x, tr.localPosition.y, tr.localPosition.z * amt);
						}
					}
				}
			}
		}


		// While in the death state, the monorail death offset accumulates each frame. Leaving that
		// state resets DeathTimer so the curves restart next time. This reads the AsyncLevelLoader
		// singleton without a null check.
		if (CurrentHitReactStateID == DeathStateID)
		{
			if (Singleton<AsyncLevelLoader>.Instance.MonoRailLoaded)
			{
				DoMonoRailDeath();
			}
		}
		else
		{
			DeathTimer = 0;
		}

		// When the action has exactly one enemy target and it is dodging, the hip's local z is
		// scaled by 0.75 × MissTranslationScale, which shortens a forward lunge. The variable
		// named head holds the Hip point.
		if (CurrentAction)
		{
			int num_target = 0;
			Combatant TheTarget = null;

			for (int i = 0; i < CurrentAction.TargetList.Count; ++i)
			{
				if (CurrentAction.TargetList[i].Combatant && this.Combatant && CurrentAction.TargetList[i].Combatant.Faction != this.Combatant.Faction)
				{
					++num_target;
					TheTarget = CurrentAction.TargetList[i].Combatant;
				}
			}

			if (num_target == 1 && TheTarget && TheTarget.Dodging)
			{
				float miss_amt = 0.75f;
				if (CurrentAction)
				{
					miss_amt *= CurrentAction.MissTranslationScale;
				}

				Transform head = AttachmentPoints[(int)AttachmentPoint.Hip];
				head.localPosition = new Vector3 (head.localPosition.x,head.localPosition.y,head.localPosition.z * miss_amt);
			}
		}

		// These run last so they use the final bone positions after the hip and scale adjustments
		// above.
		UpdateTextPos ();
		UpdateTowardEnemyTeamMarker ();
		UpdateAbduciton();
	}

	[AdvancedInspector.InspectAttribute]
	private void TestAbduction()
	{
		AbductionProgress = 1;
	}

	private void UpdateAbduciton()
	{
		float abduct_speed = 100;
		if (Disappearing)
		{
			if (AbductionProgress < 1f)
			{
				AbductionProgress += Time.deltaTime / SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionUpwardTime;
				AbductionProgress = Mathf.Clamp01(AbductionProgress);
				transform.localPosition = Vector3.up * abduct_speed * SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionUpwardMovement.Evaluate(AbductionProgress);
			}
		}
		else if (AbductionProgress > 0f)
		{
			AbductionProgress -= Time.deltaTime / SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionDownwardTime;
			AbductionProgress = Mathf.Clamp(AbductionProgress, 0f, 0.6f);
			float t = 1.0f - AbductionProgress;
			transform.localPosition = Vector3.up * abduct_speed * SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionDownwardMovement.Evaluate(t);
			float horizontal = SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionDownwardScaleHorizontal.Evaluate(t) * DefaultScale.x;
			float vertical = SingletonConfig<Globals>.Instance.codeAnimationHelpers.abductionDownwardScaleVertical.Evaluate(t) * DefaultScale.y;
			transform.localScale = new Vector3(horizontal, vertical, horizontal);
			if (AbductionProgress <= 0f)
			{
				transform.localScale = DefaultScale;
				transform.localPosition = Vector3.zero;
			}
		}

	}

	private void UpdateTowardEnemyTeamMarker()
	{
		Transform marker = GetAttachment (AttachmentPoint.TowardEnemyTeamCentre);

		if (marker)
		{
			Transform tgt = GetAttachment (AttachmentPoint.EnemyTeamCentre);
			if (tgt && this.Combatant)
			{
				Vector3 avg = Vector3.zero;
				int added = 0;

				List<Combatant> Enemies = Game.Instance.GetEnemies(this.Combatant.Faction);
				for (int i = 0; i < Enemies.Count; ++i)
				{
					HealthComponent hp = Enemies[i].GetComponent<HealthComponent>();
					if (hp && hp.IsAlive())
					{
						avg += Enemies[i].Performer.transform.position;
						++added;
					}
				}
				
				if (added > 0)
				{
					avg /= added;
					marker.LookAt (avg, Vector3.up);
				}
			}
		}
	}

	public bool IsMissing { get; set;}

	private void UpdateTextPos()
	{
		if (!Disappearing && AttachmentPoints[(int)AttachmentPoint.Hip])
		{
			Transform root = AttachmentPoints[(int)AttachmentPoint.Hip];
			Vector3 RootPos = root.position;

            Transform TextRootTransform = GetAttachment(AttachmentPoint.TextRoot);
            if (TextRootTransform)
            {
                
                TextRootTransform.localPosition = new Vector3(textPosition.x * DefaultScale.x, textPosition.y * DefaultScale.y, textPosition.z * DefaultScale.z);
                Vector3 offset = TextRootTransform.position - transform.position;

                Vector3 TextAdjustPos = TextRootTransform.position;
                TextAdjustPos.x = RootPos.x + offset.x;
                if (AdjustTextHeightBasedOn != AttachmentPoint.None && AttachmentPoints[(int)AdjustTextHeightBasedOn])
                {
                    float amt = Mathf.Clamp01(AttachmentPoints[(int)AdjustTextHeightBasedOn].position.y / (DefaultTextAdjusterHeight + 0.001f));
                    TextAdjustPos.y *= amt;
                }
                TextAdjustPos.z = RootPos.z + offset.z;
                TextRootTransform.position = TextAdjustPos;
            }
		}
	}

	public bool IsPerformingAction()
	{
		return CurrentAction != null;
	}

	public bool IsPerformingAction(ActionBase action)
	{
		return CurrentAction == action;
	}

	public bool IsPreparingToPerformAction()
	{
		// Relies on the State enum order: any state up to and including PerformingAction counts as
		// preparing.
		if (CurrentAction != null && CurrentAction.CurrentState <= ActionBase.State.PerformingAction)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Rejects a second action while one is current. It sets "Charging" to 1 and chooses a cast
	/// direction, picks the weapon, initialises the action with its targets, and applies or clears
	/// the arena theme override. Game.Instance and the action's Card with its weapon reference are
	/// required.
	/// </summary>
	public void BeginChargingAction(ActionBase action, List<Performer> targets)
	{
		if (CurrentAction != null)
		{
			Debug.LogError("Trying to perform two actions at once.");
			return;
		}


		RotationBlendOutPoint = 1.0f;
		CurrentAction = action;

		if (CurrentAction)
		{
			if (animator)
			{
				animator.SetFloat("Charging", 1);

				if (HasDirectionalBuffs)
				{
					if (targets.Count > 0)
					{
						// For Buff and Defense cards, CastDir compares positions in the allies
						// list. If this performer comes before the first target, CastDir is −1;
						// after it, 1; same index or self, 0. Example: this performer at index 2
						// targeting index 0 gets 1.
						if (CurrentAction.Card.CardType == Card.ECardType.Buff || CurrentAction.Card.CardType == Card.ECardType.Defense)
						{
							int me_pos = 0;
							int target_pos = 0;
							List<Combatant> allies = Game.Instance.GetAllies(this.Combatant.Faction);
							for (int i = 0; i < allies.Count; ++i)
							{
								if (allies[i] == targets[0].Combatant)
								{
									target_pos = i;
								}
								if (allies[i] == this.Combatant)
								{
									me_pos = i;
								}
							}

							if (me_pos < target_pos)
							{
								animator.SetFloat("CastDir",-1);
							} else if (me_pos > target_pos)
							{
								animator.SetFloat("CastDir",1);
							}
							else
							{
								animator.SetFloat("CastDir",0);
							}
						}
						else
						{
							animator.SetFloat("CastDir",0);
						}
					}
					else
					{
						animator.SetFloat("CastDir",0);
					}
				}

			}

			


			if (_ActiveWeapon)
			{
				Debug.LogError("Starting an action but already have an active weapon");
			}
			else
			{
				GameObject inst = this.Combatant.GetWeapon(CurrentAction.Card.onDemandWeaponPrefab.GetReference());

				if (inst)
				{
					WeaponAttacher wa = inst.GetComponent<WeaponAttacher>();
					// A non-offensive shield is only queued; the "DrawShield" event activates it
					// later. Characters outside the allies faction also drop the charging pose.
					// Any other weapon becomes active at once.
					if (wa 
					    && wa.WeaponType == WeaponClass.Shield 
					    && !wa.OffensiveShield)
					{
						if (this.Combatant.Faction != Game.FactionAllies)
						{
							animator.SetFloat("Charging",0);
						}
						QueuedShield = wa;
					}
					else
					{
						SetActiveWeapon(inst);
					}
				}
            }

			CurrentAction.Init(this, targets);

			if (Game.Instance.Arena)
			{
				if (CurrentAction.EnvironmentTheme)
				{
					EnvironmentTheme ev = CurrentAction.EnvironmentTheme.GetComponent<EnvironmentTheme>();
					Game.Instance.Arena.SetThemeOverride(ev);
				}
				else
				{
					Game.Instance.Arena.SetThemeOverride(null);
				}
			}
		}


	}

	public void PerformCurrentAction()
	{
		if (CurrentAction)
		{
			CurrentAction.CurrentState = ActionBase.State.WaitForParticipants;
		}
	}

	private void SetActiveWeapon(GameObject weapon_instance)
	{
		WeaponAttacher attacher = null;

		if (weapon_instance == null)
		{
			if (_ActiveWeapon)
			{
				HideAllButBestWeapon(_ActiveWeapon.WeaponType);
			}
			_ActiveWeapon = null;
		}
		else
		{
			attacher = weapon_instance.GetComponent<WeaponAttacher>();

			if (attacher.WeaponType == WeaponClass.Shield && !attacher.OffensiveShield)
			{
				ActiveShield = attacher;
			}
			else
			{
				_ActiveWeapon = attacher;
			}
		}

		if (attacher)
		{
			if (Weapons.ContainsKey(attacher.WeaponType))
			{
				List<WeaponAttacher> weapons_of_type = Weapons[attacher.WeaponType];
				foreach (WeaponAttacher weapon in weapons_of_type)
				{
					if (weapon.IsSheathed())
					{
						weapon.HideWeapon();
					}
				}

				if (!attacher.HideWhenSheathed)
				{
					attacher.ShowWeapon();
				}
			}
			else
			{
				Debug.LogError ("Activating a weapon but we dont have any attached weapons of that type - wtf?!");
			}
		}
	}

	private void HideAllButBestWeapon(WeaponClass weapon_class)
	{
		if (Weapons.ContainsKey(weapon_class))
		{
			List<WeaponAttacher> weapons_of_type = Weapons[weapon_class];

			GameObject active_inst = null;
			for (int weaponIndex = 0; weaponIndex < weapons_of_type.Count; ++weaponIndex)
			{
				if (! weapons_of_type[weaponIndex].IsSheathed())
				{
					active_inst = weapons_of_type[weaponIndex].gameObject;
				}
			}

			bool show_unsheathed = true;

			for (int weaponIndex = 0; weaponIndex < weapons_of_type.Count; ++weaponIndex)
			{
				if (active_inst)
				{
					if (active_inst == weapons_of_type[weaponIndex].gameObject)
					{
						weapons_of_type[weaponIndex].ShowWeapon();
					}
					else
					{
						weapons_of_type[weaponIndex].HideWeapon();
					}
				}
				else
				{
					if (show_unsheathed && ! weapons_of_type[weaponIndex].HideWhenSheathed)
					{
						weapons_of_type[weaponIndex].ShowWeapon();
						show_unsheathed = false;
					}
					else
					{
						weapons_of_type[weaponIndex].HideWeapon();
					}
				}
			}
		}
	}

	public void SetTargetForAction(Combatant target)
	{
		if (CurrentAction)
		{
			List<Performer>targetList = new List<Performer>();
			if (target)
			{
				targetList.Add(target.Performer);
			}
			CurrentAction.SetTargets(targetList);

		}
	}

	// This function will find an attachment bone in the character
	Dictionary<string, Transform> BoneDictionary;
	/// <summary>
	/// Results are cached by exact name, including null, so a missing bone is searched only once.
	/// The cache is never emptied, so bones added under this transform later are not found under a
	/// name that was already looked up.
	/// </summary>
	public Transform FindAttachment(string bone_name)
	{
		if (BoneDictionary == null)
		{
			BoneDictionary = new Dictionary<string, Transform>();
		}

		if (BoneDictionary.ContainsKey(bone_name))
		{
			return BoneDictionary[bone_name];
		}

		Transform found = FindAttachment(bone_name, transform);
		BoneDictionary.Add(bone_name, found);
		return found;
	}
	/// <summary>
	/// A depth-first search in child order, starting with current itself. Names are compared
	/// case-insensitively, and the first match wins.
	/// </summary>
	public Transform FindAttachment(string bone_name, Transform current)
	{
		if (current.name.ToLower() == bone_name.ToLower())
		{
			return current;
		}

		for (int i = 0; i < current.childCount; ++i)
		{
			Transform found_child = FindAttachment(bone_name, current.GetChild(i));
			if (found_child)
			{
				return found_child;
			}
		}
		return null;
	}

	public bool HasFinishedCurrentAction()
	{
		if (CurrentAction)
		{
			if (CurrentAction.CurrentState == ActionBase.State.Complete)
			{
				return IsIdle();
			}
			return false;
		}
		return IsIdle();
	}

	public bool IsIdle()
	{
		if (animator && animator.avatar)
		{
			if (CurrentAnimationStateID == IdleAnimationStateID && !animator.IsInTransition(CombatLayer))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	public bool IsAttacking()
	{
		if (animator && animator.avatar)
		{
			if (CurrentAnimationStateID == AttackStateID || CurrentAnimationStateID == AttackBlockedStateID)
			{
				if (!animator.IsInTransition(CombatLayer))
				{
					
					return true;
				}
			}
			return false;
		}
		return true;
	}

	public bool IsHitReacting()
	{
		if (animator && animator.avatar)
		{
			if (CurrentHitReactStateID == HitReactStateID || CurrentHitReactStateID == BreakShieldStateID)
			{
				return true;
			}
		}
		return false;
	}

	public bool IsFullyDead()
	{
		if (animator && animator.avatar)
		{
			if (CurrentHitReactStateID == HitReactDeadStateID)
			{
				if (animator.GetCurrentAnimatorStateInfo(HitReactLayer).normalizedTime >= 0.99f)
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool IsCharging()
	{
		if (CurrentAnimationStateID == ChargeID)
		{
			return true;
		}
		return false;
	}

	public bool IsCelebrating()
	{
		if (animator && animator.avatar)
		{
			if (CurrentHitReactStateID == CelebrateStateID)
			{
				return true;
			}
		}
		return false;

	}

	public void ReportResults()
	{
		Game.Instance.ReportRoundResults();
	}

	public bool IsReadyToFinishRound()
	{
		if (animator && animator.avatar)
		{
			if (Game.Instance.ShouldDoCelebration())
			{
				if (CurrentHitReactStateID == CelebrateStateID && !animator.IsInTransition(HitReactLayer))
				{
					AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(CombatLayer);
					float celebrate_time = this.Combatant.Faction == Game.FactionAllies ? 1.0f : 0.25f;
					if (info.normalizedTime > celebrate_time)
					{
						return true;
					}
				}
				return false;
			}
			
			return true;
		}
		return true;
	}

	public void ForceState(string name, float transition_time=0, int layer=-1)
	{
		if (animator == null)
		{
			animator = GetComponent<Animator>();
		}
		

		if (animator)
		{

			animator.CrossFade(name, transition_time, layer);
		}
	}

	public void ResetToIdle(float transition_time=0)
	{
		if (animator)
		{
			if (CombatLayer != -1)
			{
				ForceState("Idle", transition_time, CombatLayer);
			}

			if (RightArmLayer != -1)
			{
				ForceState("Idle", transition_time, RightArmLayer);
			}
		}
		SheatheAllWeapons(WeaponClass.Shield);
	}

	public void SetFloat(string name, float value)
	{
		if (animator && animator.avatar)
		{
			animator.SetFloat(name, value);
		}
	}

	public void SetBool(string name, bool value)
	{
		if (animator && animator.avatar)
		{
			animator.SetBool(name, value);
		}
	}
	
	List<Renderer>IntroHack;
	int IntroHackTimer = 0;
	public List<GameObject>particlesToDisableDuringIntro;

	public void SetTrigger(string name)
	{
		if (animator && animator.avatar && this.Combatant)
		{
			if (name == "HitReact")
			{
				DoHitReact(true, CurrentAction);
			}
			else
			{
				animator.SetTrigger(name);
			}
		}
	}

	public void PlayDeathAnimation()
	{
		if (! SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowDeath"))
		{
			animator.SetTrigger("HitReact");
			TriggerDeathCelebrationIfAppropriate();
		}
		else
		{
			animator.SetTrigger(Animator.StringToHash("LoopedFlinchStop"));
			if (IsHero)
			{
				SetArmMaskWeight(0.0f);
			}
			if (animator)
			{
				animator.SetTrigger ("Death");
				Destroy (collider);
				ForceAwake();
			}
			if (CurrentAction)
			{
				CurrentAction.CleanupProps();
			}

			SheatheAllWeapons(WeaponClass.Unarmed);
		}
	}

	public void DoHitReact(bool can_be_blocked, ActionBase action)
	{
		bool is_resurrect = false;
		bool is_dodging = false;
		if (this.Combatant != null)
		{
			HealthComponent health = this.Combatant.GetComponent<HealthComponent>();
			is_resurrect = health != null && health.Resurrecting;
			is_dodging = this.Combatant.Dodging;
		}

		if (!is_dodging && !is_resurrect)
		{
			if (!_HasShieldEffect)
			{
				FlashWhite ();
			}
			if (ShouldTriggerDeath())
			{
				PlayDeathAnimation();
			}
			else if (ActiveShield && !_HasShieldEffect)
			{
				ActiveShield.Impact();
				ParticleSystemAutoDestroy[] particleScripts = ActiveShield.GetComponentsInChildren<ParticleSystemAutoDestroy>();
				foreach (ParticleSystemAutoDestroy particleScript in particleScripts)
				{
					particleScript.ShutDown();
				}

				ActiveShield.Explode();
				ActiveShield.Sheathe();

				ActiveShield = null;
				
				animator.SetTrigger(Animator.StringToHash("ShieldBreak"));
				SetShieldEquipped(0.0f);
				SetArmMaskWeight(0.0f);

			}
			else
			{
				if (_HasShieldEffect && ActiveShield)
				{
					ActiveShield.Impact();
				}
				if (_HasShieldEffect && ActiveShield == null && can_be_blocked)
				{
					// You get to keep the shield effect. Do nothing
				}
				else
				{
					if (HasHitReactDir)
					{
						if (action)
						{
							animator.SetFloat("HitReactDir", (float)action.HitReactDir);
						}
						else
						{
							animator.SetFloat("HitReactDir", 0);
						}
					}
					if (HasHitReactStrength)
					{
						if (action)
						{
							animator.SetFloat("HitReactStrength", (float)action.HitReactStrength);
						}
						else
						{
							animator.SetFloat("HitReactStrength", 0);
						}
					}
					animator.SetTrigger(Animator.StringToHash("HitReact"));

					if (ActiveWeapon != null)
					{
						ActiveWeapon.DoHitReact();
					}
				}
			}
		}
	}

	public void SetPartnerTrigger(string name)
	{
		bool do_hit_react = name == "HitReact" || name.Contains("Flinch");
		if (CurrentAction)
		{
			foreach (Performer performer in CurrentAction.TargetList)
			{
				if (performer)
				{
					if (do_hit_react)
					{
						if (performer.Combatant.Faction != this.Combatant.Faction)
						{
							if (name == "HitReact")
							{
								bool can_be_blocked = true;
								if (CurrentAction)
								{
									can_be_blocked = CurrentAction.CanBeBlocked;
								}

								performer.DoHitReact(can_be_blocked, CurrentAction);
							}
							else
							{
								performer.SetTrigger(name);
							}
						}
					}
					else
					{
						performer.SetTrigger(name);
					}
				}
			}
		}
	}

	public void Event(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			if (evt.stringParameter == "HitReact")
			{
				if (CurrentAction)
				{
					if (CurrentAction.ProjectileAction)
					{
						return;
					}
				}
			}


			QueueEvent(evt.stringParameter);
		}
	}

	private List<string> EventQueue = new List<string>();
	public void QueueEvent(string name)
	{
		EventQueue.Add(name);
	}

	public void DoEvent(string name)
	{
		if (name.StartsWith("SuckSoul"))
		{
			SuckSoul();
		}
		else if (name.StartsWith("SetPartnerTrigger "))
		{
			SetPartnerTrigger(name.Substring("SetPartnerTrigger ".Length));
		}
		else if (name.StartsWith("EnableProp "))
		{
			DoEnableProp(name.Substring("EnableProp ".Length));
		}
		else if (name.StartsWith("DisableProp "))
		{
			DoDisableProp(name.Substring("DisableProp ".Length));
		}
		else if (name.StartsWith("EnableCharacterProp "))
		{
			DoEnableCharacterProp(name.Substring("EnableCharacterProp ".Length));
		}
		else if (name.StartsWith("DisableCharacterProp "))
		{
			DoDisableCharacterProp(name.Substring("DisableCharacterProp ".Length));
		}
		else if (name.StartsWith("ShutdownCharacterParticles "))
		{
			DoShutdownCharacterParticles(name.Substring("ShutdownCharacterParticles ".Length));
		}
		else if (name.StartsWith("PlayPropAnimation "))
		{
			DoPlayPropAnimation(name.Substring("PlayPropAnimation ".Length));
		}
		else if (name.StartsWith("PlayWeaponAnimation "))
		{
			DoPlayWeaponAnimation(name.Substring("PlayWeaponAnimation ".Length));
		}
		else if (name.StartsWith("ShutdownParticles "))
		{
			DoShutdownParticles(name.Substring("ShutdownParticles ".Length));
		}
		else if (name.StartsWith("BlendOutRotation"))
		{
			// Records how far into the attack this event fired. Update then blends facing back to
			// forward over the rest of the clip.
			if (CurrentAnimationStateID == AttackStateID)
			{
				AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(CombatLayer);
				RotationBlendOutPoint = info.normalizedTime;
			}
		}
		
		if (CurrentAction)
		{
			bool should_propagate_action = true;
			if (name == "HitReact" || name == "Flinch")
			{
				if (!CurrentAction.IsReadyToHitReact())
				{
					should_propagate_action = false;
				}
			}

			if (should_propagate_action)
			{
				bool continue_propagating = CurrentAction.ActionEvent(name);
				if (!continue_propagating)
				{
					return;
				}
			}

		}

		if (CurrentAction && CurrentAction.IsReadyToHitReact())
		{
			if (name == "HitReact" || name == "Flinch")
			{
				SetPartnerTrigger(name);
				Game.Instance.GameManager.LookAtTarget = null;
			}
		}

		if (name == "ShowWeapon")
		{
			if (ActiveWeapon)
			{
				ActiveWeapon.ShowWeapon();
			}
		} else if (name == "ReleaseWeapon")
		{
			Transform weapon = GetAttachment (AttachmentPoint.Weapon);
			if (weapon != null)
			{
				// Detaches the weapon while keeping its world pose, so it can fly free. A second
				// release while one is already out is refused with an error.
				if (ReleasedWeapon == null)
				{
					ReleasedWeapon = new ReleasedWeaponInfo(weapon);
					weapon.transform.SetParent(null,true);
				}
				else
				{
					Debug.LogError ("Releasing a weapon but one has already been released: "+name,this);
				}
			}
		} else if (name == "ReleaseCharacterWeapon")
		{
			// Releases the first non-null prop listed under the "Weapon" prop name.
			if (ReleasedWeapon == null)
			{
				if(InstantiatedProps.ContainsKey("Weapon"))
				{
				 	List<Transform> props = InstantiatedProps["Weapon"];
					for (int iProp = 0; iProp < props.Count; ++iProp)
					{
						if (props[iProp] != null)
						{
							ReleasedWeapon = new ReleasedWeaponInfo(props[iProp]);
							props[iProp].SetParent(null, true);
							break;
						}
					}
				}
			}
			else
			{
				Debug.LogError("Releasing a weapon but one has already been released: " + name, this);
			}
		} else if (name == "UnreleaseWeapon")
		{
			if (ReleasedWeapon != null)
			{
				ReleasedWeapon.Unrelease();
				ReleasedWeapon = null;
			}
			else
			{
				Debug.LogError("Unreleasing a weapon but no weapon has been released: " + name,this);
			}
		}
		else if (name == "DeathCelebration")
		{
			TriggerDeathCelebrationIfAppropriate();
		}


		// Drawing a queued shield makes it the ActiveShield, puts it in hand and sets the
		// EquippedShield parameter to 1. The block below then handles DrawShield and SheatheShield
		// for the active shield.
		if (QueuedShield && name == "DrawShield")
		{
			SetActiveWeapon(QueuedShield.gameObject);
			ActiveShield.Hold();
			SetShieldEquipped(1.0f);
			QueuedShield = null;
		}
		if (ActiveShield)
		{
			if (name == "DrawShield")
			{
				ActiveShield.Hold();
				SetShieldEquipped(1.0f);
			}
			if (name == "SheatheShield")
			{
				ActiveShield.Sheathe();
				SetShieldEquipped(0.0f);
			}
		}
	}

	public void TriggerDeathCelebrationIfAppropriate()
	{
		if (Game.Instance != null)
		{
			if (Game.Instance.ShouldDoCelebration() && Game.Instance.HasFactionLost(this.Combatant.Faction))
			{
				Game.Instance.EndOfRoundCleanup();

				Invoke("ReportResults",SingletonConfig<Globals>.Instance.ReportResultsDelay);
				GameCamera.DestroyCustomCameras();
				string anim_name = "HeroCelebrate";
				if (this.Combatant.Faction == Game.FactionAllies)
				{
					anim_name = "MonsterCelebrate";
				}
				PlayCameraAnim(anim_name);
				
				List<Combatant> Enemies = Game.Instance.GetEnemies(this.Combatant.Faction);
				foreach (Combatant c in Enemies)
				{
					c.Performer.SheatheAllWeapons(WeaponClass.Unarmed);
					c.Performer.TerminateAction();
					c.Performer.SetTrigger(c.Performer.CelebrationTrigger);
					c.Performer.ForceAwake();
				}
			}
		}
	}

	private void ForceAwake()
	{
		if (animator)
		{
			animator.SetBool("Asleep",false);
		}
	}

	public void PlayCameraAnim(string anim_name)
	{
		if (Game.Instance && Game.Instance.CameraAnimator)
		{
			Game.Instance.CameraAnimator.Play(anim_name);
		}
	}

	public float GetAnimatorFloat(string name)
	{
		if (animator)
		{
			return animator.GetFloat(name);
		}
		return 0.0f;
	}


	// Generic child prop
	public void EnableCharacterProp(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoEnableCharacterProp (evt.stringParameter);
		}
	}
	public void DoEnableCharacterProp(string name)
	{
		if (InstantiatedProps.ContainsKey(name))
		{
			for(int i = 0; i < InstantiatedProps[name].Count; i++)
			{
				InstantiatedProps[name][i].gameObject.SetActive(true);
			}

		}
		else
		{
			Debug.LogError(string.Format("Character {0} does not have a prop called {1}", this, name), this);
		}
	}
	public void DisableCharacterProp(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoDisableCharacterProp (evt.stringParameter);
		}
	}
	public void DoDisableCharacterProp(string name)
	{
		if (InstantiatedProps.ContainsKey(name))
		{
			for(int i = 0; i <InstantiatedProps[name].Count; i++)
			{
				InstantiatedProps[name][i].gameObject.SetActive(false);
			}

		}
		else
		{
			Debug.LogError(string.Format("Character {0} does not have a prop called {1}", this, name), this);
		}
	}
	public void ShutdownCharacterParticles(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoShutdownCharacterParticles(evt.stringParameter);
		}
	}
	public void DoShutdownCharacterParticles(string name)
	{
		if (InstantiatedProps.ContainsKey(name))
		{
			for(int i = 0; i < InstantiatedProps[name].Count; i++)
			{
				Transform prop = InstantiatedProps[name][i];
				if (prop)
				{
					ParticleSystemAutoDestroy psad = prop.GetComponent<ParticleSystemAutoDestroy>();
					if (psad)
					{
						psad.ShutDown();
					}
					else
					{
						Debug.LogError(string.Format("Prop {0} in {1} doesnt have a ParticleSystemAutoDestroy to shutdown", name, this), this);
					}
				}
			}
		}
		else
		{
			Debug.LogError(string.Format("Character {0} does not have a prop called {1}", this, name), this);
		}
	}

	public void EnableProp(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoEnableProp (evt.stringParameter);
		}
	}
	public void DoEnableProp(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.SetPropEnabled(name, true);
		}
	}

	public void DisableProp(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoDisableProp (evt.stringParameter);
		}
	}
	public void DoDisableProp(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.SetPropEnabled(name, false);
		}
	}



	public void PlayPropAnimation(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoPlayPropAnimation (evt.stringParameter);
		}
	}
	public void DoPlayPropAnimation(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.PlayPropAnimation(name);
		}
	}

	public void PlayWeaponAnimation(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoPlayWeaponAnimation (evt.stringParameter);
		}
	}
	public void DoPlayWeaponAnimation(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.PlayWeaponAnimation(name);
		}
	}

	public void PlaySound(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			AudioClip clip = evt.objectReferenceParameter as AudioClip;
			if (clip)
			{
				DoPlaySound(clip);
			}
		}
	}
	public void DoPlaySound(AudioClip sound)
	{
		if (sound)
		{
			PlaySound(sound, transform.position);
		}
	}
	public void PlayCharacterSound(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			for (int sound_id = 0; sound_id < CharacterSounds.Length; ++sound_id)
			{
				if (evt.stringParameter == ((ECharacterSounds)sound_id).ToString())
				{
					PlayCharacterSound((ECharacterSounds)sound_id);
				}
			}
		}
	}
	public void PlayCharacterSound(ECharacterSounds sound_type)
	{
		if (CharacterSounds.Length > (int)sound_type)
		{
			List<AudioClip> sounds = CharacterSounds[(int)sound_type].Sounds;
			if (sounds.Count > 0)
			{
				Transform head = GetAttachment(AttachmentPoint.Head);
				if (head == null)
				{
					head = transform;
				}
				PlaySound(sounds[UnityEngine.Random.Range (0, sounds.Count)], head.position);
			}
		}
	}
	/// <summary>
	/// Creates a one-shot object holding a fully 3D AudioSource with linear rolloff out to 1000
	/// units. Pitch is uniform in 1 ± pitch_variation; 0.4 gives 0.6–1.4. The object is destroyed
	/// 0.2 seconds after the clip's length, and the MusicManager singleton supplies the mixer
	/// group.
	/// </summary>
	public static AudioSource PlaySound(AudioClip sound, Vector3 pos, float pitch_variation = 0.0f)
    {
        if (sound)
        {
            GameObject obj = new GameObject("SFX: " + sound.name);
            obj.transform.position = pos;
            AudioSource source = obj.AddComponent<AudioSource>();
            source.clip = sound;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.maxDistance = 1000;
			source.spatialBlend = 1.0f;
			source.pitch = 1.0f + Mathf.Lerp (-pitch_variation,pitch_variation, UnityEngine.Random.value); 
            source.outputAudioMixerGroup = Singleton<MusicManager>.Instance.FXGroup;
            source.Play();
            Destroy(obj, sound.length + 0.2f);
			return source;
        }
		return null;
    }


	public void CreateEffect(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoCreateProp (evt.objectReferenceParameter as GameObject);
		}
	}
	public void CreateProp(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoCreateProp (evt.objectReferenceParameter as GameObject);
		}
	}
	public void DoCreateProp(GameObject prefab)
	{
		if (prefab)
		{
			GameObject newProp = Instantiate(prefab) as GameObject;
			Transform parentTransform = this.transform;
			if (parentTransform)
			{
				newProp.transform.SetParent(parentTransform, true);
				newProp.transform.localScale = Vector3.one;
				newProp.transform.localRotation = Quaternion.identity;
			}

			newProp.transform.position = this.transform.position;
		}
	}
	public void ShutdownParticles(AnimationEvent evt)
	{
		if (evt.animatorClipInfo.weight > 0)
		{
			DoShutdownParticles (evt.stringParameter);
		}
	}
	public void DoShutdownParticles(string name)
	{
		if (CurrentAction)
		{
			CurrentAction.ShutdownParticles(name);
		}
	}

	private void OnAnimationStateChanged(int prev_state, int new_state)
	{
		if (CurrentAction)
		{
			CurrentAction.OnAnimationStateChanged(prev_state,new_state);
		}
	}

	public void SetEquippedWeapon(int attack_type)
	{
		if (UsingHeroController)
		{
			if (animator)
			{
				animator.SetFloat(EquippedWeaponParameter,(float)attack_type);
			}
		}
		else
		{
			SetAttackType(attack_type);
		}
	}

	public void SetTransitionWeapon(int attack_type)
	{
		if (UsingHeroController)
		{
			if (animator)
			{
				animator.SetFloat(TransitionWeaponParameter, (float)attack_type);
			}
		}
	}

	public void SetAttackType(int attack_type)
	{
		if (animator)
		{
			animator.SetFloat(AttackTypeParameter,(float)attack_type);
		}
	}

	public void SetShieldEquipped(float value)
	{
		EquippedShieldParameterValue = value;
		if (animator)
		{
			animator.SetFloat(EquippedShieldParameter,EquippedShieldParameterValue);
		}
	}

	public void Set_HasShieldEffect(bool has_shield)
	{
		_HasShieldEffect = has_shield;
	}

	public bool HasPhysicalShield()
	{
		return _HasShieldEffect && ActiveShield != null;
	}

	public bool IsPlayingPhysicalShield()
	{
		return QueuedShield != null;
	}

	public void DestroyPhysicalShield(float blend_time=0.3f)
	{
		if (ActiveShield)
		{
			ParticleSystemAutoDestroy[] particleScripts = ActiveShield.GetComponentsInChildren<ParticleSystemAutoDestroy>();
			foreach (ParticleSystemAutoDestroy particleScript in particleScripts)
			{
				particleScript.ShutDown();
			}
			
			ActiveShield.Sheathe();

			if (QueuedShield == null)
			{
				if (blend_time > 0)
				{
					iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", blend_time, "onupdatetarget", gameObject, "onupdate", "SetShieldEquipped"));
					iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", blend_time, "onupdatetarget", gameObject, "onupdate", "SetArmMaskWeight"));
				}
				else
				{
					SetShieldEquipped(0.0f);
					SetArmMaskWeight(0.0f);
				}
			}

			ActiveShield = null;

		}


	}

	public void UpdateShieldStatus()
	{
		Shield[] shields = Combatant.GetComponents<Shield>();
		bool has_shield_effect = false;
		foreach (Shield shield in shields)
		{
			if (shield.CurrentHealth > 0)
			{
				has_shield_effect = true;
			}
		}
		Set_HasShieldEffect(has_shield_effect);
	}

	public void DoIntro()
	{
		IntroAction introAction = this.GetComponent<IntroAction>();
		if (introAction)
		{
			introAction.enabled = true;
			CurrentAction = introAction;
			CurrentAction.Init(this,new List<Performer>());

			IntroHack = new List<Renderer>();
			foreach (RendererWithTint rend in Renderers)
			{
				if (rend != null && rend.renderer)
				{
					if (rend.renderer.enabled)
					{
						rend.renderer.enabled = false;
						IntroHack.Add(rend.renderer);
					}
				}
			}
			
			IntroHackTimer = 1;
			foreach (GameObject g in particlesToDisableDuringIntro)
			{
				g.SetActive(false);
			}
		}
	}

	/// <summary>
	/// A manual death flag that ShouldTriggerDeath returns when health does not already report
	/// death.
	/// </summary>
	private bool TriggerDeath = false;
	public SoulSucker SoulSuckPrefab;
	float DeathTimer = 0.0f;
	public void ToggleTriggerDeath()
	{
		TriggerDeath = ! TriggerDeath;
	}

	public void SetTriggerDeath(bool enable)
	{
		if (animator)
		{
			TriggerDeath = enable;
		}
		else
		{	
			if (DeathEffect)
			{
				GameObject deathEffectInstance = (GameObject)Instantiate(DeathEffect);
				deathEffectInstance.transform.position = transform.parent.position;
			}
			Destroy(transform.parent.gameObject);
		}
	}

	public bool ShouldTriggerDeath()
	{
		if (this.Combatant != null)
		{
			HealthComponent hp = this.Combatant.gameObject.GetComponent<HealthComponent>();
			if (hp && ! hp.IsAlive())
			{
				return true;
			}
		}
		return TriggerDeath;
	}


	bool Flashing = false;
	[AdvancedInspector.InspectAttribute]
	public void FlashWhite()
	{
		if (! Flashing)
		{
			Flashing = true;
			StartCoroutine("DoFlashWhite", 0.02f / 0.6f);
			
		}
	}

	private IEnumerator DoFlashWhite(float flash_time)
	{
		if (SkinnedMesh && FlashMaterial)
		{
			SkinnedMesh.material = FlashMaterial;
			yield return new WaitForSeconds(flash_time);
			
			DestroyImmediate(SkinnedMesh.material);
			SkinnedMesh.material = MaterialToUse;
		}
		Flashing = false;
	}

	public void SheatheAllWeapons(WeaponClass ignore_type=WeaponClass.Unarmed)
	{
		if (Weapons != null)
		{
			foreach (KeyValuePair<WeaponClass, List<WeaponAttacher>> pair in Weapons)
			{
				if (ignore_type != WeaponClass.Unarmed && ignore_type == pair.Key)
				{
					continue;
				}
				List<WeaponAttacher> weapons = pair.Value;
				if (weapons != null)
				{
					foreach (WeaponAttacher weapon in weapons)
					{
						weapon.Sheathe();
					}
				}
			}
		}
	}

	public void SetArmMaskWeight(float weight)
	{
		if (animator && RightArmLayer != -1)
		{
			animator.SetLayerWeight(RightArmLayer, weight);
			if (weight == 0.0f)
			{
				animator.Play("RightArm.Idle");
			}
		}
	}

	private void DoDeathCleanup()
	{
		if (Game.Instance != null)
		{
			Game.Instance.OnPerformerDied(this);
		}
		Alive = false;

		ShutdownStatusEffects();
	}

	public void ShutdownStatusEffects()
	{
		ParticleSystemAutoDestroy[] particle_systems = null;
		if (Slot)
		{
			particle_systems = Slot.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
		}
		else
		{
			particle_systems = GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
		}

		foreach (ParticleSystemAutoDestroy ps in particle_systems)
		{
			ps.ShutDown();
		}
	}

	public void CleanUpCurrentAction()
	{
		if (animator)
		{
			animator.SetFloat("Charging",0);
			if (HasDirectionalBuffs)
			{
				animator.SetFloat("CastDir",0);
			}
		}

		if (CurrentAction as IntroAction != null)
		{
			foreach (GameObject obj in particlesToDisableDuringIntro)
			{
				obj.SetActive(true);
			}

		}

		SetActiveWeapon(null);

		RotationBlendOutPoint = 1.0f;
		CurrentAction = null;
		
		this.Combatant.TargetCombatant = null;
		
		// Force recovery of the weapon - hopefully the animation fallover will do this for us normally but if not - avoid losing weapons forever!
		
		if (ReleasedWeapon != null)
		{
			Debug.LogError("Released weapon was not unreleased: "+name,this);
			ReleasedWeapon.Unrelease();
			ReleasedWeapon = null;
		}
		
	}

	public void TerminateAction(float transition_to_idle_time=0)
	{
		if (CurrentAction)
		{
			if (ReleasedWeapon != null)
			{
				ReleasedWeapon.Unrelease();
				ReleasedWeapon = null;
			}

			CurrentAction.Terminate();

			CleanUpCurrentAction();

			ResetToIdle(transition_to_idle_time);

			Singleton<BattleArena>.Instance.SetThemeOverrideStrength(0);
		}

		RotationBlendOutPoint = 1.0f;
		CurrentAction = null;
	}

	public void CustomCameraBlendIn(CustomCameraBundle cam_bundle)
	{
		BlendInCameras.Add(cam_bundle);
	}

	private List<CustomCameraBundle> BlendInCameras = new List<CustomCameraBundle>();
	private void DoCustomCameraBlendIn(CustomCameraBundle cam_bundle)
	{
		GameObject cam = GameCamera.GetCameraFromPool(cam_bundle.CameraPrefab.gameObject);
		
		if (cam)
		{
			GameCamera gamecam = cam.GetComponent<GameCamera>();
			GameObject cam_marker = new GameObject("CameraCharacterMarker");
			if (gamecam)
			{
				gamecam.Root = cam_marker;
			}
			
			cam.transform.parent = cam_marker.transform;
			
			switch (cam_bundle.AttachTo)
			{
			case CustomCameraBundle.EAttachTo.Battle :
				break;
			case CustomCameraBundle.EAttachTo.Character:
				cam_marker.transform.position = transform.parent.parent.position;
				cam_marker.transform.rotation = transform.parent.parent.rotation;
				break;
			case CustomCameraBundle.EAttachTo.AllyTeam:
				Transform ally_target = this.Combatant.Faction == Game.FactionAllies ? Game.Instance.AlliesMarker : Game.Instance.EnemiesMarker;
				cam_marker.transform.position = ally_target.position;
				cam_marker.transform.rotation = ally_target.rotation;
				break;
			case CustomCameraBundle.EAttachTo.EnemyTeam:
				Transform enemy_target = this.Combatant.Faction == Game.FactionEnemies ? Game.Instance.AlliesMarker : Game.Instance.EnemiesMarker;
				cam_marker.transform.position = enemy_target.position;
				cam_marker.transform.rotation = enemy_target.rotation;
				break;
			}
			
			List<Performer> perf_to_hide = new List<Performer>();
			if (cam_bundle.HideTeam)
			{
				List<Combatant> combatants_to_hide = cam_bundle.TeamToHide == CustomCameraBundle.ETeam.Ally ? Game.Instance.GetAllies(this.Combatant.Faction) : Game.Instance.GetEnemies(this.Combatant.Faction);
				foreach (Combatant c in combatants_to_hide)
				{
					if (c.Performer != this)
					{
						perf_to_hide.Add(c.Performer);
					}
				}
			}
			
			gamecam.SetPerformersToHide(perf_to_hide);
			Animator anim = cam.GetComponent<Animator>();
			
			if (anim)
			{
				anim.SetFloat("Blend", (float)cam_bundle.AnimSelector);
				anim.Play(cam_bundle.AnimState);
			}
			
			Animator cam_anim = cam.GetComponent<Animator>();
			if (cam_anim)
			{
				cam_anim.speed = animator.speed;
			}
			
			if (gamecam == null)
			{
				Debug.LogError("Custom camera doesnt have a GameCamera component");
			}
			else
			{
				gamecam.SetBlendValues(cam_bundle.BlendIn, cam_bundle.BlendOut, this.Combatant);
			}
			
		}

	}

	public void CustomCameraBlendOut()
	{
		GameCamera.BlendOutCustomCameras();
	}

	public void OnTauntStateChange()
	{
		if (CurrentAction)
		{
			CurrentAction.OnTauntStateChanged();
		}
	}

	public bool IsCurrentActionPerked()
	{
		if (CurrentAction)
		{
			return CurrentAction.Perked;
		}
		return false;
	}

	public void SuckSoul()
	{
		if (SoulSuckPrefab)
		{
			Transform attachPoint = GetAttachment(SoulSuckPrefab.Attachment);
			if (attachPoint && CurrentAction)
			{
				List<Combatant> enemies = Game.Instance.GetEnemies(this.Combatant.Faction);
				for (int i = 0; i < CurrentAction.TargetList.Count; ++i)
				{
					if (CurrentAction.TargetList[i] == this)
					{
						continue;
					}
					GameObject soulSuck = UnityEngine.Object.Instantiate(SoulSuckPrefab.gameObject) as GameObject;
					SoulSucker ss = soulSuck.GetComponent<SoulSucker>();
					ss.transform.SetParent(attachPoint, false);
					ss.SuckTarget = CurrentAction.TargetList[i].gameObject;
					ss.Suck();
				}
			}
		}
	}

	public void DoMonoRailDeath()
	{
		if (Mathf.Abs(Slot.transform.localPosition.x) < 0.1f || this.Combatant.Archetype)
		{
			return;
		}
		CanPlayFootstepSounds = false;
		Vector3 sidewaysUnit = Slot.transform.localPosition.x < 0.0f ? Vector3.left : Vector3.right;
		Vector3 backwardsUnit = Vector3.forward;
		Transform hips = AttachmentPoints[(int)AttachmentPoint.Hip];
		Vector3 hipPos = hips.localPosition;
		hipPos += sidewaysUnit * SingletonConfig<Globals>.Instance.codeAnimationHelpers.monorailDeathSide.Evaluate(DeathTimer) + backwardsUnit * SingletonConfig<Globals>.Instance.codeAnimationHelpers.monorailDeathBack.Evaluate(DeathTimer) + Vector3.up * SingletonConfig<Globals>.Instance.codeAnimationHelpers.monorailDeathDown.Evaluate(DeathTimer);
		hips.localPosition = hipPos;
		DeathTimer += Time.deltaTime;
	}

	public void RefreshCustomIdle()
	{
		List<CardEffectBase> effects = this.Combatant.GetActiveEffectsOfType<CardEffectBase>(false);
		bool shouldSleep = false;
		AppliedCustomIdles.Clear();
		foreach (CardEffectBase effect in effects)
		{
			if (! shouldSleep)
			{
				PreventCharging preventCharging = effect as PreventCharging;
				if (preventCharging && preventCharging.StatusEffectType == Card.ECardEffect.Sleep)
				{
					shouldSleep = true;
				}
			}

			if (effect.UseCustomIdle)
			{
				if (SupportsCustomIdle(effect.CustomIdle))
				{
					AppliedCustomIdles.Add(effect.CustomIdle);
				}
			}

		}

		if (AppliedCustomIdles.Count > 0)
		{
			for (int customIdleIndex = 0; customIdleIndex < CustomIdles.Count; ++customIdleIndex)
			{
				if (AppliedCustomIdles.Contains(CustomIdles[customIdleIndex].Name))
				{
					animator.SetFloat("CustomIdle", CustomIdles[customIdleIndex].BlendValue);
					break;
				}
			}
		}
		else
		{
			SetInjuredIdle();
		}
		if (CanSleep)
		{
			animator.SetBool("Asleep", shouldSleep);
		}
	}

	public void SetInjuredIdle()
	{
		if (AppliedCustomIdles.Count == 0)
		{
			float idle_amt = 0;
			if (this.Combatant)
			{
				HealthComponent health = this.Combatant.GetComponent<HealthComponent>();
				if (health)
				{
					float hp_lerp = Mathf.Clamp01((float)health.CurrentHealth / (float)health.MaxHealth);
					if (hp_lerp < 0.1f)
					{
						idle_amt = 1;
					}
				}
			}
			animator.SetFloat("CustomIdle", idle_amt);
		}
	}

	public void RefreshCustomMaterial()
	{
		CustomMaterial = null;
		List<CardEffectBase> effects = this.Combatant.GetActiveEffectsOfType<CardEffectBase>(false);
		foreach (CardEffectBase effect in effects)
		{
			if (effect.CustomMaterial)
			{
				CustomMaterial = effect.CustomMaterial;
				break;
			}
		}

		if (SkinnedMesh)
		{
			SkinnedMesh.material = MaterialToUse;
		}
	}

	public void TransformUsing(Animator tween_prefab, Performer old_performer)
	{
		if (tween_prefab)
		{
			GameObject inst = GameObject.Instantiate(tween_prefab.gameObject) as GameObject;
			if (inst)
			{
				inst.transform.SetParent(transform, false);
				inst.transform.localPosition = Vector3.zero;
				inst.transform.localRotation = Quaternion.identity;

				if (old_performer.CurrentAction)
				{
					old_performer.CurrentAction.CleanUp();
				}

				CurrentAction = inst.GetComponent<TransformAction>();
				if (old_performer && old_performer.CurrentAction && old_performer.CurrentAction.Card)
				{
					CurrentAction.Card = old_performer.CurrentAction.Card;
				}
				CurrentAction.Init(this, new List<Performer>());
			}
		}
	}

	public bool IsTransforming()
	{
		return CurrentAction as TransformAction != null;
	}

	public void SetToDefaultCustomisationState()
	{
		if (InstantiatedProps == null)
		{
			InstantiatedProps = new Dictionary<string, List<Transform>>();
		}
		
		foreach (KeyValuePair<string, List<Transform> > keyValPair in InstantiatedProps)
		{
			for (int i = 0; i < keyValPair.Value.Count; ++i)
			{
				Transform t = keyValPair.Value[i];
				if (t != null && t.gameObject != null)
				{
					if (! Application.isPlaying)
					{
						DestroyImmediate(t.gameObject);
					}
					else
					{
						Destroy(t.gameObject);
					}
				}
			}
		}
		InstantiatedProps.Clear();

		if (Customisation.ContainsKey(ESkinType.Default))
		{
			SkinnedMeshRenderer[] SMRs = GetComponentsInChildren<SkinnedMeshRenderer>();

			bool only_apply_shared_materials = false;
			CustomisationEntry CharInfo = Customisation[ESkinType.Default];
			// Materials are applied only if the first entry is valid and there are at least as
			// many skinned renderers as entries; extra renderers keep their current materials.
			if (CharInfo.materialsPerSMR != null && CharInfo.materialsPerSMR.Count > 0 &&
			    CharInfo.materialsPerSMR[0] != null && CharInfo.materialsPerSMR[0].materials != null && CharInfo.materialsPerSMR[0].materials.Count > 0 && CharInfo.materialsPerSMR[0].materials[0] != null &&
			    SMRs.Length >= CharInfo.materialsPerSMR.Count)
			{
				DefaultMaterial = CharInfo.materialsPerSMR[0].materials[0];
				for (int i = 0; i < CharInfo.materialsPerSMR.Count; ++i)
				{
					if (only_apply_shared_materials)
					{
						SMRs[i].sharedMaterials = CharInfo.materialsPerSMR[i].materials.ToArray();
					}
					else
					{
						SMRs[i].materials = CharInfo.materialsPerSMR[i].materials.ToArray();
					}
				}
			}

			if (CharInfo.controller != null)
			{
				Animator anim = GetComponentInChildren<Animator>();
				if (anim)
				{
					anim.runtimeAnimatorController = CharInfo.controller;
				}
			}
		}
	}

	public void SetCustomisation(ESkinType key)
	{
		SetToDefaultCustomisationState();
		AddCustomisation(key);
	}

	private void SetAnimationSpeed(float speed)
	{
		float pct_variance = 0.05f;
		if (animator)
		{
			animator.speed = Mathf.Lerp(speed - speed * pct_variance, speed + speed * pct_variance, UnityEngine.Random.value);
		}
	}

	private void SetScale(float scale)
	{
		Transform t = transform.parent;
		if (t)
		{
			for (int i = 0; i < t.childCount; ++i)
			{
				Transform child = t.GetChild(i);
				child.transform.localScale = Vector3.one * scale;
			}
		}

		DefaultScale = Vector3.one * scale;

		bool found_adjust = false;
		for (int adjustIndex = 0; adjustIndex < ScaleAdjusters.Count; ++adjustIndex)
		{
			if (ScaleAdjusters[adjustIndex].Bone == AttachmentPoint.Hip)
			{
				ScaleAdjusters[adjustIndex].AdjustmentScale = 1 / scale;
				found_adjust = true;
			}
		}
		if (!found_adjust)
		{
			ScaleAdjuster adjust = new ScaleAdjuster();
			adjust.Bone = AttachmentPoint.Hip;
			adjust.AdjustmentScale = 1 / scale;
			ScaleAdjusters.Add(adjust);
		}
	}

	public void AddCustomisation(ESkinType key)
	{
		if (InstantiatedProps == null)
		{
			InstantiatedProps = new Dictionary<string, List<Transform>>();
		}
		
		SkinnedMeshRenderer[] SMRs = GetComponentsInChildren<SkinnedMeshRenderer>();

		bool only_apply_shared_materials = false;
		if (Customisation.ContainsKey(key))
		{
			CustomisationEntry CharInfo = Customisation[key];
			if (CharInfo.materialsPerSMR != null && CharInfo.materialsPerSMR.Count > 0 && 
			    CharInfo.materialsPerSMR[0] != null && CharInfo.materialsPerSMR[0].materials != null && CharInfo.materialsPerSMR[0].materials.Count > 0 && CharInfo.materialsPerSMR[0].materials[0] != null &&
			    SMRs.Length >= CharInfo.materialsPerSMR.Count)
			{
				for (int i = 0; i < CharInfo.materialsPerSMR.Count; ++i)
				{
					if (only_apply_shared_materials)
					{
						SMRs[i].sharedMaterials = CharInfo.materialsPerSMR[i].materials.ToArray();
					}
					else
					{
						DefaultMaterial = CharInfo.materialsPerSMR[i].materials[0];
						SMRs[i].materials = CharInfo.materialsPerSMR[i].materials.ToArray();
					}
				}
			}
		
			SetScale(CharInfo.scale);
			SetAnimationSpeed(CharInfo.speed);

			if (CharInfo.controller != null)
			{
				Animator anim = GetComponentInChildren<Animator>();
				if (anim)
				{
					anim.runtimeAnimatorController = CharInfo.controller;
				}
			
			}

			for (int propIndex = 0; propIndex < CharInfo.props.Count; ++propIndex)
			{
				CustomisationProp prop = CharInfo.props[propIndex];
				if (prop.loadedPropPrefab != null)
				{
					Transform attachPoint = FindAttachment(prop.boneName);
					if (attachPoint != null)
					{
						string keyName = prop.name == string.Empty || prop.name == null ? "NONE" : prop.name;

						GameObject inst = UnityEngine.Object.Instantiate(prop.loadedPropPrefab);
						inst.transform.SetParent(attachPoint, false);
						inst.transform.localPosition = prop.pos;
						inst.transform.localScale = prop.scale;
						inst.transform.localRotation = prop.rotation;

						if (InstantiatedProps.ContainsKey(keyName))
						{
							InstantiatedProps[keyName].Add(inst.transform);
						}
						else
						{
							InstantiatedProps.Add(keyName, new List<Transform>(){inst.transform});
						}

					}
				}
			}


		}
		else
		{
			Debug.LogError("No customisation entry called: " + key);
		}

	}

	public void ApplyCustomisation()
	{
		if (this.Combatant)
		{
			List<ESkinType> skins = this.Combatant.GetSkins();
			if (skins.Count > 0)
			{
				string skinName = "[";
				for (int i = 0; i < skins.Count; ++i)
				{
					if (i == 0)
					{
						skinName += skins[i].ToString();
						SetCustomisation(skins[i]);
					}
					else
					{
						skinName = skinName + skins[i].ToString() + ", ";
						AddCustomisation(skins[i]);
					}
				}
				skinName += "]";
			
				if (transform.parent != null)
				{
					transform.parent.name = transform.parent.name.Replace("(Clone)", skinName);
				}
			}
			else if (Customisation.ContainsKey(ESkinType.Default))
			{
				SetCustomisation(ESkinType.Default);
			}
		}
		else if (Customisation.ContainsKey(ESkinType.Default))
		{
			SetCustomisation(ESkinType.Default);
		}

		if (animator)
		{
			InitialiseAnimatorParams();


		}
	}

	public void DestroyProps()
	{
		if (CurrentAction)
		{
			CurrentAction.DestroyProps();
		}
	}

	public void RecreateProps()
	{
		if (CurrentAction)
		{
			CurrentAction.RecreateProps();
		}
	}

}
