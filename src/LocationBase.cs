/*
 * Base behaviour for a location object on the map: it asks the subclass for a lock state, hides
 * effects and greys the label while locked, and restores them once the state turns to Unlocked.
 * Awake takes the first state and, when it is locked, calls SetLocked, which fills the
 * LockedGameObjects list that SetUnlocked later re-enables and clears. Update polls GetLockState
 * every frame and, when it differs and no progress event is showing, schedules
 * UpdateLockAppearance 0.25 seconds later. Assigning UI binds a label to the sibling canvas and
 * sets up its text and lock visuals. Mouse release routes taps to the subclass OnClick, and the
 * Zoom helpers drive the world map touch camera.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;


public abstract class LocationBase : MonoBehaviour
{
    /// <summary>
    /// Particle objects deactivated by SetLocked, so that SetUnlocked can switch those same objects
    /// back on.
    /// </summary>
    List<GameObject> LockedGameObjects;
    /// <summary>
    /// Materials per renderer, which SetUnlocked writes back to each renderer before clearing the
    /// dictionary.
    /// </summary>
    Dictionary<MeshRenderer, List<Material>> CachedMaterials;
    	
	public Animator Animator;
	/// <summary>
	/// Rotator on this same object, or null. It decides whether spinner particles are handled.
	/// </summary>
	SimpleRotate Spinner;
	
	public enum ELockState
	{
		Unlocked,				// Unlocked
		Locked,					// Locked
		OnboardingLocked,		// Locked by start/onboarding
		LockedNextToUnlock,		// Locked but can be opened next
		LockedByStars,			// Locked (by end of chapter 1 only at present)
	}
	/// <summary>
	/// Last lock state applied to the visuals. Update and UpdateLockAppearance compare it against
	/// GetLockState to detect a change. Until Awake runs it holds the enum default, Unlocked.
	/// </summary>
	protected ELockState LockState;

	
	
    /// <summary>
    /// The caches are created before the lock is applied so that SetLocked has a list to fill. A
    /// subclass that overrides Awake must call this one, or the caches stay null.
    /// </summary>
    public virtual void Awake()
    {         
		Spinner = GetComponent< SimpleRotate >();
		
        LockedGameObjects = new List< GameObject >();
        CachedMaterials = new Dictionary< MeshRenderer, List<Material> >();
        LockState = GetLockState();

        // Every state other than Unlocked takes the locked path, including OnboardingLocked and
        // LockedByStars.
        if( LockState != ELockState.Unlocked )
        {
            SetLocked( gameObject, ref LockedGameObjects, ref CachedMaterials );
        }
    }
    

    /// <summary>
    /// Called every frame by Update, and again by UpdateLockAppearance and the mouse handlers.
    /// </summary>
    protected abstract ELockState GetLockState();

    public abstract void OnClick( bool zoom_in = true );
    /// <summary>
    /// Localisation key for the label. The UI setter shows it localised as label text and passes
    /// the raw key to TextTag.
    /// </summary>
    protected abstract string GetTextTag();
    
	protected GameObject _UI;
	/// <summary>
	/// Setting this points the label at the sibling named LocationCanvas and refreshes its text and
	/// lock visuals from the current LockState. The value must be non-null, because
	/// _UI.GetComponent is called without a check.
	/// </summary>
	public GameObject UI
    {
		get{ 
			return _UI;
		}
		set{
            _UI = value;

            // Get LocationCanvas object in world hierachy and assign to UIMatchObjectPosition
            Transform parent = Spinner != null ? Spinner.transform.parent : transform.parent;
			foreach( Transform child in parent )
			{
				// Every sibling named LocationCanvas is matched, so with duplicates the last one
				// becomes the target. The matcher is added once and reused on later assignments.
				if( child.gameObject.name == "LocationCanvas" )
				{
                    UIMatchObjectPosition matcher = value.GetComponent<UIMatchObjectPosition>();
                    if( matcher == null )
                        matcher = value.gameObject.AddComponent<UIMatchObjectPosition>();

					matcher.target = child.gameObject;
				}
			}
            
            // A campaign label takes the localised text and the lock state in one Init call. Other
            // label types are set up piece by piece below.
            CampaignMapLocationLabel campaign_label = _UI.GetComponent<CampaignMapLocationLabel>();
            if( campaign_label )
            {
                campaign_label.Init( GetTextTag().Localise(), LockState );
            }
            else
            {
                TMPro.TextMeshProUGUI label = (TMPro.TextMeshProUGUI)_UI.GetComponentInChildren(typeof(TMPro.TextMeshProUGUI));
                if( label )
                    label.text = GetTextTag().Localise();
                
                TextTag tag = (TextTag)_UI.GetComponentInChildren(typeof(TextTag));
                if( tag )
                    tag.Tag = GetTextTag();
                
                // Unlocked hides the lock and clears desaturation. Every other state shows the
                // lock and desaturates fully. A MapLabel handles its lock icon itself. Without
                // one, every Image child named Lock is toggled, including inactive ones.
                if( LockState == ELockState.Unlocked )
                {
                    MapLabel map_label = _UI.GetComponent<MapLabel>();
                    if( map_label )
                    {
                        map_label.Locked = false;
                        map_label.ShowAlertBadge( false );
                    }
                    else
                    {
                        Image[] images = _UI.GetComponentsInChildren<Image>( true );
                        foreach ( Image image in images )
                        {
                            if ( image.gameObject.name.Equals( "Lock" ) )
                            {
                                image.gameObject.SetActive( false );
                            }
                        }
                    }

                    // Hack to reveal altar logo in small map if opened
                    UIDesaturate desaturate = _UI.GetComponent<UIDesaturate>();
                    // The component is added on demand so the saturation level is set even on
                    // labels that lack it.
                    if( desaturate )
                        desaturate.SetDesaturation(0);
                    else
                    {
                        desaturate = _UI.AddComponent<UIDesaturate>();
                        desaturate.SetDesaturation(0);
                    }
                }
                else
                {
                    MapLabel map_label = _UI.GetComponent<MapLabel>();
                    if( map_label )
                    {
                        map_label.Locked = true;
                        map_label.ShowAlertBadge( false );
                    }
                    else
                    {
                        Image[] images = _UI.GetComponentsInChildren<Image>( true );
                        foreach ( Image image in images )
                        {
                            if ( image.gameObject.name.Equals( "Lock" ) )
                            {
                                image.gameObject.SetActive( true );
                            }
                        }
                    }
                    
                    // Hack to de-reveal altar logo in small map if not opened
                    UIDesaturate desaturate = _UI.GetComponent<UIDesaturate>();
                    if( desaturate )
                        desaturate.SetDesaturation(1);
                    else
                    {
                        desaturate = _UI.AddComponent<UIDesaturate>();
                        desaturate.SetDesaturation(1);
                    }
                }
            }
		}
	}

    public GameObject AlertPosition;
    protected GameObject AlertUI;
	public Color LocationLabelColor;
    /// <summary>
    /// Does nothing when AlertPosition is unset. The instance is parented to the front end's world
    /// HUD, keeping its world position, and the matcher makes it follow AlertPosition.
    /// </summary>
    public void CreateLocationAlert( Canvas canvas, GameObject prefab )
    {
        if  ( AlertPosition )
        {
            AlertUI = Instantiate(prefab);
            UIMatchObjectPosition matcher = AlertUI.AddComponent<UIMatchObjectPosition>();
            matcher.target = AlertPosition;
            AlertUI.transform.SetParent(Singleton<FrontEnd>.Instance.worldHUD.transform, true);
        }
    }

    /// <summary>
    /// Applies a changed lock state. Only the change to Unlocked has visual work, so a change
    /// between two locked states just updates LockState.
    /// </summary>
    [AdvancedInspector.Inspect]
    public void UpdateLockAppearance()
    {
        if( LockState != GetLockState() )
        {
            LockState = GetLockState();

            if( LockState == ELockState.Unlocked )
            {
                SetUnlocked( gameObject, ref LockedGameObjects, ref CachedMaterials );
            }
        }
    }
    
    /// <summary>
    /// Reverses SetLocked. Particles, the animator object and cached materials are handled only
    /// when this is a DungeonSequenceLocation. The label part runs for every location that has a
    /// UI.
    /// </summary>
    protected void SetUnlocked( GameObject location_object, ref List< GameObject > locked_objects, ref Dictionary< MeshRenderer, List< Material > > cached_materials )
    {
        DungeonSequenceLocation dungeonLocation = this as DungeonSequenceLocation;

        if( dungeonLocation != null )
        {
            if( Spinner )
                Spinner.enabled = true;
			
			if( dungeonLocation != null && dungeonLocation.Animator != null )
				dungeonLocation.Animator.gameObject.SetActive( true );
			
            // Re-enable all particle emitters
            foreach( GameObject g in locked_objects )
            {
                g.SetActive( true );
            }
        }
        
        // Desaturation is reset to 0, but the component stays in place.
        if( UI )
        {
            UIDesaturate desaturate = UI.GetComponent< UIDesaturate >();
            if( desaturate )
                desaturate.SetDesaturation( 0 );
        
            CampaignMapLocationLabel campaign_label = UI.GetComponent<CampaignMapLocationLabel>();
            // Campaign labels on dungeon locations show the lock state and star progress. Other
            // labels fall back to plain lock icon handling.
            if( campaign_label && dungeonLocation)
            {
                campaign_label.SetLocked( LockState );
                
                if( SingletonConfig<DungeonManager>.Instance && dungeonLocation.dungeonSequence )
                {
                    int max_stars = 0;
                    // The call returns the earned count and writes the maximum into max_stars
                    // through the ref argument.
                    int earned_stars = SingletonConfig<DungeonManager>.Instance.GetDungeonSequenceStars( dungeonLocation.dungeonSequence, ref max_stars );
                    campaign_label.SetStars( earned_stars, max_stars );
                    
                    // When stepClose is set, the stars are hidden after being filled in.
                    if( dungeonLocation.dungeonSequence.stepClose )
                        campaign_label.HideStars();
                }
            }
            else
            {
                MapLabel map_label = UI.GetComponent<MapLabel>();
                if( map_label )
                {
                    map_label.Locked = false;
                }
                else
                {
                    Image[] images = UI.GetComponentsInChildren<Image>( true );
                    foreach ( Image image in images )
                    {
                        if ( image.gameObject.name == "Lock" )
                        {
                            image.gameObject.SetActive( false );
                        }
                    }
                }
            }
        }
        if( dungeonLocation != null )
        {
            // Restore cached materials
            foreach( MeshRenderer mesh_renderer in cached_materials.Keys )
            {
                // ToArray gives each renderer a new array built from the cached list.
                mesh_renderer.materials = cached_materials[ mesh_renderer ].ToArray();
            }
            
            // Clear Caches
            locked_objects.Clear();
            // The caches are emptied so that a later SetLocked starts fresh and no stale object is
            // re-enabled twice.
            cached_materials.Clear();
        }
    }
    
    /// <summary>
    /// Puts the location into its locked look. A DungeonSequenceLocation on location_object decides
    /// whether effects are hidden. The label is greyed whenever UI is set.
    /// </summary>
    protected void SetLocked( GameObject location_object, ref List< GameObject > locked_objects, ref Dictionary< MeshRenderer, List< Material > > cached_materials )
    {
        DungeonSequenceLocation dungeonLocation = location_object.GetComponent< DungeonSequenceLocation >();
        
        if( dungeonLocation != null )
        {
            if( Spinner )
                Spinner.enabled = false;
            
            // remove particle emitters
            if( dungeonLocation != null && dungeonLocation.Spinner != null && Spinner != null )
            {
				ParticleSystem[] particleSystems = dungeonLocation.Spinner.GetComponentsInChildren<ParticleSystem>();
                
                foreach( ParticleSystem particleSystem in particleSystems )
                {
                    locked_objects.Add( particleSystem.gameObject );
                    particleSystem.gameObject.SetActive( false );
                }
                
            }

			// When the location is onboarding-locked, the animated object stays visible.
			if( dungeonLocation != null && dungeonLocation.Animator != null && GetLockState() != ELockState.OnboardingLocked )      // Keep the animated object visible while locked by onboarding
				dungeonLocation.Animator.gameObject.SetActive( false );
        }
        
        // Light grey tint at full alpha, used as the desaturated colour.
        Color desaturation_color = new Color( 0.75f, 0.75f, 0.75f, 1 );

        if( UI )
        {
            // A new UIDesaturate is added on each call and set to the grey tint and full
            // desaturation.
            UIDesaturate desaturate = UI.AddComponent< UIDesaturate >();
            desaturate.DesaturatedTint = desaturation_color;
            desaturate.SetDesaturation( 1 );
            
            MapLabel map_label = UI.GetComponent<MapLabel>();
            if( map_label )
            {
                map_label.Locked = true;
            }
            else
            {
                Image[] images = UI.GetComponentsInChildren<Image>( true );
                foreach ( Image image in images )
                {
                    if ( image.gameObject.name == "Lock" )
                    {
                        image.gameObject.SetActive( true );
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// SetColor multiplies its colour by 1 - Darken. A value of 0.25 turns white (1,1,1,1) into
    /// (0.75,0.75,0.75,0.75), so alpha is scaled as well.
    /// </summary>
    public float Darken { get; set; }
    /// <summary>
    /// For a dungeon location while a world map exists, an unlocked location multiplies c by its
    /// element tint. A locked location replaces c with the locked colour, so the argument is
    /// ignored there. Darken then applies in every case.
    /// </summary>
    public void SetColor( Color c )
    {
		// Show colours based on element for buildings on the campaign map
		DungeonSequenceLocation location = this as DungeonSequenceLocation;
		if( location && Singleton<WorldMap>.Instance )
		{
			if( LockState == ELockState.Unlocked && location.dungeonSequence )
			{
				// The element enum value indexes buildingElementTints directly, so the array needs
				// an entry for every element value.
				Color element_col = Singleton<WorldMap>.Instance.buildingElementTints[ (int)location.dungeonSequence.element ];
				c *= element_col;
			}
			else
			{
				c = Singleton<WorldMap>.Instance.buildingLockedColour;
			}
		}
		
		c *= 1 - Darken;
		
        // Inactive children are included. A renderer is skipped when its name contains SHADOW in
        // any case, or when it is the dungeon ring.
        MeshRenderer[] mesh_renderers = gameObject.GetComponentsInChildren<MeshRenderer>( true );
        foreach( MeshRenderer mesh_renderer in mesh_renderers )
        {
            if( mesh_renderer.name.ToUpper().Contains( "SHADOW" ) ) continue;
			
			// Skip ring mesh from tint
			if( location != null && mesh_renderer.gameObject == location.Ring ) continue;
			
			DontTintMaterials dont_tint_materials = mesh_renderer.GetComponent< DontTintMaterials >();
			
			// Material slots listed in DontTintMaterials get white, scaled only by Darken. Every
			// other slot gets the computed colour.
			for( int i = 0; i < mesh_renderer.materials.Length; ++i )
			{
				if( dont_tint_materials && dont_tint_materials.dontTintMaterialsInSlots != null && dont_tint_materials.dontTintMaterialsInSlots.Contains( i ) )
					mesh_renderer.materials[ i ].SetColor( "_Color", Color.white * (1 - Darken) );
				else
					mesh_renderer.materials[ i ].SetColor( "_Color", c );
			}
		}
    }
    
    /// <summary>
    /// Pressing an unlocked location tints it light grey as feedback. The press is ignored while a
    /// touch is over the GUI or before the InteractWithMap onboarding step is complete.
    /// </summary>
    void OnMouseDown()
    {
        if ( UnityEngine.EventSystems.EventSystem.current && UnityEngine.EventSystems.EventSystem.current != null && Input.touchCount > 0 && TouchCamera.IsTouchOverGUI( 0 ) )
        {
            return;
        }
        if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("InteractWithMap"))
            return;
        
        if( GetLockState() == ELockState.Unlocked )
        {
            SetColor( new Color( 0.75f, 0.75f, 0.75f, 1.0f ) );
        }
    }
    
    /// <summary>
    /// The press tint is cleared before any checks, so it goes away even when the click is
    /// rejected. The click goes through only when an event system exists, no touch is over the GUI,
    /// onboarding is done, and the touch camera is neither zooming nor blocking selection.
    /// </summary>
    void OnMouseUp()
    {
        if( GetLockState() == ELockState.Unlocked )
        {
            SetColor( Color.white );
        }
        
        if( UnityEngine.EventSystems.EventSystem.current )
        {
            if ( UnityEngine.EventSystems.EventSystem.current != null && Input.touchCount > 0 && TouchCamera.IsTouchOverGUI( 0 ) )
            {
                return;
            }
            if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("InteractWithMap"))
                return;
            
            if( Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera )
            {
                if( Singleton<WorldMap>.Instance.TouchCamera.Zooming ||
                Singleton<WorldMap>.Instance.TouchCamera.PreventSelection )
                {
                    return;
                }
            }
            
            // The button sound plays before OnClick, whatever the subclass then does.
            Singleton< SoundManager >.Instance.PlaySound( SoundManager.ESound.BUTTON_GENERIC );
            OnClick( true );
        }
    }
    
	/// <summary>
	/// Fires the Select trigger and eases the touch camera into the named override around this
	/// object. Nothing happens without a touch camera.
	/// </summary>
	protected void ZoomIn( string cam_override )
	{
		if( Singleton<WorldMap>.Instance.TouchCamera )
		{
			if( Animator )
			{
				Animator.SetTrigger( "Select" );
			}
			
	        Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride( cam_override, gameObject, iTween.EaseType.easeOutCubic );
		}
	}
	
	/// <summary>
	/// Jumps straight to the override, with no animator trigger and no easing.
	/// </summary>
	protected void ZoomInInstant( string cam_override )
	{
		if( Singleton<WorldMap>.Instance.TouchCamera )
		{
	        Singleton<WorldMap>.Instance.TouchCamera.ApplyOverrideInstant( cam_override, gameObject );
		}
	}
	
	protected void ZoomOut( string cam_override )
	{
		if( Singleton<WorldMap>.Instance.TouchCamera )
		{
			if( Animator )
			{
				Animator.SetTrigger( "Unselect" );
			}
			
			Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride( cam_override, gameObject, iTween.EaseType.easeOutCubic );
		}
	}
	
	/// <summary>
	/// The camera is placed at the cam_override_in position first, then eased out to
	/// cam_override_out, so this zoom-out always starts from the zoomed-in framing.
	/// </summary>
	protected void ZoomOut( string cam_override_out, string cam_override_in )
	{
		if( Singleton<WorldMap>.Instance.TouchCamera )
		{
			if( Animator )
			{
				Animator.SetTrigger( "Unselect" );
			}
			
			Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition( cam_override_in, gameObject );
			Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride( cam_override_out, gameObject, iTween.EaseType.easeOutCubic );
		}
	}
	
	public abstract void ZoomIn();
	public abstract void ZoomOut( bool force_in = false );
	
	/// <summary>
	/// Returns false while a progress event is showing, which holds back lock changes until it
	/// closes.
	/// </summary>
	public bool CanShowUnlock()
	{
		if(Singleton<ProgressEvents >.Instance.IsShowing())
		{
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// While the state differs, every frame queues another Invoke within the 0.25 seconds. Only the
	/// first call acts, because LockState matches after it. Overrides must call this method.
	/// </summary>
	public virtual void Update()
	{
		if( LockState != GetLockState() && CanShowUnlock() )
        {
			Invoke( "UpdateLockAppearance", 0.25f );
		}		
	}

	
	/// <summary>
	/// Plays the state on layer 0. Hidden also stops and clears the spinner particles and hides the
	/// path of an IPathedLocation. Showing shows that path from 0.
	/// </summary>
	public virtual void SetAnimState( string state )
	{
		if( Animator )
		{
			Animator.Play( state, 0 );
			
			if( state == "Hidden" )
			{
				if( Spinner != null )
				{
					ParticleSystem[] particle_systems = Spinner.GetComponentsInChildren< ParticleSystem >();
					foreach( ParticleSystem particle_system in particle_systems )
					{
						particle_system.Stop();
						particle_system.Clear();
					}
				}
				
				IPathedLocation this_location = this as IPathedLocation;
				if( this_location != null )
				{
					this_location.HidePath();
				}
			}
			else if( state == "Showing" )
			{
				IPathedLocation this_location = this as IPathedLocation;
				if( this_location != null )
				{
					this_location.ShowPath( 0 );
				}
			}
		}
	}
	
	/// <summary>
	/// Disappear reaches the animator as the trigger Dissapear. Appear clears the pending disappear
	/// trigger and restarts spinner particles. Disappear clears Appear, stops and clears the
	/// particles and hides the path. Any other trigger passes through unchanged.
	/// </summary>
	public virtual void SetTrigger( string trigger )
	{
		if( Animator )
		{
			if( trigger == "Disappear" )
				Animator.SetTrigger( "Dissapear" );
			else
				Animator.SetTrigger( trigger );
				
			if( trigger == "Appear" )
			{
				Animator.ResetTrigger( "Dissapear" );
				
				if( Spinner != null )
				{
					ParticleSystem[] particle_systems = Spinner.GetComponentsInChildren< ParticleSystem >();
					foreach( ParticleSystem particle_system in particle_systems )
					{
						particle_system.Play();
					}
				}
			}
			else if( trigger == "Disappear" || trigger == "Disappear" )
			{
				Animator.ResetTrigger( "Appear" );
				
				if( Spinner != null )
				{
					ParticleSystem[] particle_systems = Spinner.GetComponentsInChildren< ParticleSystem >();
					foreach( ParticleSystem particle_system in particle_systems )
					{
						particle_system.Stop();
						particle_system.Clear();
					}
				}
				
				IPathedLocation this_location = this as IPathedLocation;
				if( this_location != null )
				{
					this_location.HidePath();
				}
			}
		}
	}
}
