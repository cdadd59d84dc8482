/*
 * Scene-bound singleton that drives the tower's look from the gauntlet's state. It refreshes on
 * wake, when the gauntlet pulls its event, and once the gauntlet unlocks. Each refresh toggles the
 * gauntlet objects and shows one day display and one night display for the current event's
 * elements. It also toggles the tower camera and sets path node locks.
 */
using Newtonsoft.Json ;
using UnityEngine ;

public class VillainTowerManager : Singleton<VillainTowerManager>
{
	protected override bool Persistent { get { return false ; } }
	
	public Camera villainTowerCamera ;
	
	[ SerializeField ] VillainTowerElementDisplay[ ] elementDisplays ;
	[ SerializeField ] VillainTowerElementDisplay[ ] elementNightDisplays ;
	[ SerializeField ] GameObject[ ] gauntletActiveObjects ;

	public Sprite[ ] elementSprites ;
	[ SerializeField ] private GauntletFloorPathNode[ ] pathNodes ;
	
	protected override void Awake( )
	{
		base.Awake( ) ;
		// The handler is removed in OnDestroy, so the event does not keep calling a destroyed
		// manager.
		Gauntlet.OnPulledEvent += RefreshVisual ;
		RefreshVisual( ) ;
	}

	private bool wasUnlocked = false ; // fix for a specific order of operations problem where this can start unlocked, then it gets locked and then unlocked again
	/// <summary>
	/// Polls only while the last refresh saw the gauntlet locked. When it reports unlocked,
	/// RefreshVisual sets wasUnlocked and the polling stops.
	/// </summary>
	void Update( )
	{
		if (!wasUnlocked && (SingletonConfig<Gauntlet>.Instance != null) && SingletonConfig<Gauntlet>.Instance.IsUnlocked())
		{
			RefreshVisual( ) ;
		}
	}

	protected override void OnDestroy( )
	{
		Gauntlet.OnPulledEvent -= RefreshVisual ;
		base.OnDestroy( ) ;
	}
	
	public void SetTowerCameraEnabled( bool isEnabled )
	{
		villainTowerCamera.gameObject.SetActive( isEnabled ) ;
	}

	void RefreshVisual( )
	{
		wasUnlocked = SingletonConfig<Gauntlet>.Instance != null && SingletonConfig<Gauntlet>.Instance.IsUnlocked() ;
		for( int i = 0 ; i < gauntletActiveObjects.Length ; i ++ )
		{
			gauntletActiveObjects[ i ].SetActive( wasUnlocked ) ;
		}

		for( int i = elementDisplays.Length - 1 ; i >= 0 ; i -- )
		{
			// All displays are hidden first, so at most one day display and one night display end
			// up active.
			elementDisplays[ i ].gameObject.SetActive( false ) ;
		}
		
		for( int i = elementNightDisplays.Length - 1 ; i >= 0 ; i -- )
		{
			elementNightDisplays[ i ].gameObject.SetActive( false ) ;
		}

		if( !wasUnlocked || SingletonConfig<Gauntlet>.Instance.CurrentEvent == null )
		{
			return ;
		}
		Card.ECardElement[ ] currentElements = SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements ;
		// Picks the display by element count. With 5 displays, 3 elements give index 2, 0 elements
		// give 0 and 7 elements give 4.
		int index = Mathf.Clamp( currentElements.Length - 1, 0, elementDisplays.Length - 1 ) ;
		elementDisplays[ index ].gameObject.SetActive( true ) ;
		elementDisplays[ index ].DisplayElements( currentElements ) ;
		
		// Night displays reuse the day index, clamped again in case there are fewer of them.
		index = Mathf.Clamp( index, 0, elementNightDisplays.Length - 1 ) ;
		elementNightDisplays[ index ].gameObject.SetActive( true ) ;
		elementNightDisplays[ index ].DisplayElements( currentElements ) ;
	}

	public void ResetPathDisplay( )
	{
		for( int i = pathNodes.Length - 1 ; i >=0 ; i -- )
		{
			pathNodes[ i ].SetLockedState( true ) ;
		}
	}

	public void SetPathNodeLocked( int num, bool isLocked )
	{
		// Indices at or past the node count are ignored.
		if( pathNodes.Length > num )
		{
			pathNodes[ num ].SetLockedState( isLocked ) ;
		}
	}
}
