/*
 * Location for a front-end building, identified by a FrontEnd.MapLocation value. Its lock state
 * comes from front-end availability first and onboarding second. A tap either shows an onboarding
 * message or passes the location to the front end. After the base lock polling, each frame toggles
 * this building's alert from guild, arena, hire, bounty and progress-event checks. Zooming uses
 * the map camera overrides, zooming out to DungeonZoomOut when the world map is in campaign or
 * tavern mode.
 */
using UnityEngine;
using System.Collections.Generic;


public class MapLocation : LocationBase
{
    public FrontEnd.MapLocation location;
	public string LocationTag;
	
    protected override string GetTextTag()
    {
        return LocationTag;
    }
    
    /// <summary>
    /// Availability is checked before onboarding, so a location that is both unavailable and
    /// onboarding-locked reports Locked.
    /// </summary>
    protected override ELockState GetLockState()
    {
		if( FrontEnd.IsLocationAvailable( location ) == false )
		{
			return ELockState.Locked;
		}
		
        if( SingletonConfig<Onboarding.OnboardingManager>.Instance.IsMapLocationLocked( location ) == true )
        {
            return ELockState.OnboardingLocked;
        }
        
		return ELockState.Unlocked;
    }
    
    /// <summary>
    /// Reads the cached LockState. Only OnboardingLocked shows the message. Other locked states
    /// still pass the tap on, sending the enum to the front end as an int.
    /// </summary>
    public override void OnClick( bool zoom_in = true )
    {
        if( LockState == ELockState.OnboardingLocked )
        {
            Singleton< MessageBoxManager >.Instance.Enqueue( "ONBOARDING_BUILDING_LOCKED".Localise(), true, new List< MessageBox.ButtonData >() {
                new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic ),
            } );
        }
        else if( Singleton<FrontEnd>.Instance )
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped( (int)location );
        }
    }
    
    public void OnClickFromCode( bool zoom_in = true )
    {
        if( LockState == ELockState.OnboardingLocked )
        {
            Singleton< MessageBoxManager >.Instance.Enqueue( "ONBOARDING_BUILDING_LOCKED".Localise(), true, new List< MessageBox.ButtonData >() {
                new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic ),
            } );
        }
        else if( Singleton<FrontEnd>.Instance )
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped( (int)location );
        }
    }

    /// <summary>
    /// Most alerts are hidden first and shown again only when their condition holds, so they follow
    /// the game state every frame.
    /// </summary>
    public override void Update()
    {
        base.Update();
        
        switch ( location )
		{
		case FrontEnd.MapLocation.Guild:
			if ( AlertUI )
			{
			    AlertUI.SetActive(false);

			    if ( !Singleton<ProgressEvents>.Instance.IsShowing() && SingletonConfig<GuildController>.Instance && SingletonConfig<GuildController>.Instance.IsUnlocked() && SingletonConfig<GuildController>.Instance.ShouldShowMapAlert() )
			    {
			        AlertUI.SetActive(true);
			    }
			}
			break;
        // KingsArena uses the MapLabel badge instead of AlertUI. The badge shows when the arena
        // exists and is unlocked, the OpenArena step is not done, and the arena UI is absent or
        // closed.
        case FrontEnd.MapLocation.KingsArena:
            if (UI != null && UI.GetComponent<MapLabel>() != null)
            {
                MapLabel mapLabel = UI.GetComponent<MapLabel>();
                mapLabel.ShowAlertBadge(SingletonConfig<Arena>.Instance != null
                ?SingletonConfig<Arena>.Instance.IsUnlocked()
                    && !SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("OpenArena")
                    && (Singleton< ArenaUI >.Instance == null || !Singleton<ArenaUI>.Instance.IsOpen())
                    :
                    false
                );
                if (AlertUI)
                {
                    AlertUI.SetActive(false);
                }
            }
            break;
		case FrontEnd.MapLocation.Tavern:
			if ( AlertUI )
			{
			    bool hireAlert = false;
			    bool bountyAlert = false;

			    // The player's archetype count indexes the fame level needed for the next hire.
			    // With 2 archetypes and requirements [1,3,5], the alert shows at fame level 5 or
			    // above. The Count check keeps the index inside the list once every archetype is
			    // hired.
			    if ( !Singleton<ProgressEvents>.Instance.IsShowing() && SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
			         SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel )
			    {
			        hireAlert = true;
			    }
			    if ( !Singleton<ProgressEvents>.Instance.IsShowing() && SingletonConfig<BountyManager>.Instance.ShouldShowAlert() )
			    {
			        bountyAlert = true;
			    }
			    // Combines the hire and bounty alerts, and hides them while the world map is in
			    // tavern mode.
			    AlertUI.SetActive((hireAlert || bountyAlert) && Singleton<WorldMap>.Instance.Tavern == false);
			}
			break;
		case FrontEnd.MapLocation.HeroHire:
			if ( AlertUI )
			{
			    AlertUI.SetActive(false);
			    if ( !Singleton<ProgressEvents>.Instance.IsShowing() && SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
				     SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel )
			    {
			        AlertUI.SetActive(true);
			    }
			}
			break;
		case FrontEnd.MapLocation.Bounty:
			if ( AlertUI )
			{
			    AlertUI.SetActive(false);

			    if ( !Singleton<ProgressEvents>.Instance.IsShowing() && SingletonConfig<BountyManager>.Instance.ShouldShowAlert() )
			    {
			        AlertUI.SetActive(true);
			    }
			}
			break;
		default:
			break;
		}

    }

    public override void ZoomIn()
    {
		ZoomIn( "MapZoomIn" ); 
    }
    
	/// <summary>
	/// With force_in, the zoom-out starts from the MapZoomIn framing.
	/// </summary>
	public override void ZoomOut( bool force_in = false )
	{
		string out_camera_override = Singleton< WorldMap >.Instance.Campaign || Singleton< WorldMap >.Instance.Tavern ? "DungeonZoomOut" : "MapZoomOut";
		if( force_in )
		{
			ZoomOut( out_camera_override, "MapZoomIn" ); 
		}
		else
		{
			ZoomOut( out_camera_override ); 
		}
	}
}
