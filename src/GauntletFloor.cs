/*
 * Describes one gauntlet floor: its rooms (serialized as room ids through the list converter),
 * entry requirements, party size and scene. It also works out the sorted enemy elements across its
 * rooms.
 */
using System.Collections.Generic ;
using AdvancedInspector;
using Newtonsoft.Json ;
using UnityEngine;

[ System.Serializable ]
public class GauntletFloor
{
	[ JsonProperty( "roomIds" ) ][ JsonConverter( typeof( ConfigResourceListConverter ) ) ]
	public List< DungeonBase > rooms ;
	public string name ;
	public int fameLevelRequired ;
	public int gemCost ;
	public int partySize ;

	[ Restrict( "Restrict" ) ]
	public string sceneName ;
	List< string > Restrict( )
	{
		return DungeonScenesEnum.SceneNames ;
	}

	Card.ECardElement[] cachedElements = null ;
	public Card.ECardElement[] GetFloorElements( )
	{
		// The cache is only used in play mode. In the editor the array is rebuilt on every call,
		// so edits to rooms show up.
		if( Application.isPlaying && cachedElements != null )
		{
			return cachedElements ;
		}
		List< Card.ECardElement > elements = new List< Card.ECardElement >( ) ;
		for( int i = rooms.Count - 1 ; i >= 0 ; i -- )
		{
			List< Card.ECardElement > roomElements = rooms[ i ].EnemyElements ;
			for( int j = roomElements.Count - 1 ; j >= 0 ; j -- )
			{
				if( elements.Contains( roomElements[ j ] ) )
				{
					continue ;
				}
				elements.Add( roomElements[ j ] ) ;
			}
		}
		
		// Neutral is dropped so only true elements are shown. The Contains check before Add means
		// there is at most one copy to remove.
		if( elements.Contains( Card.ECardElement.Neutral ) )
		{
			elements.Remove( Card.ECardElement.Neutral ) ;
		}
		
		elements.Sort( GauntletEvent.SortElement ) ;
		cachedElements = elements.ToArray( ) ;
		return cachedElements ;
	}
}
