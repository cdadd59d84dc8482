/*
 * Describes one gauntlet event as a config resource: its floors and its rooms, and the set of
 * enemy elements the event covers. GetElements collects each floor's elements, removes repeats and
 * sorts them with SortElement. The result is cached on first read of GauntletElements, and
 * GauntletNumElements counts that cached array. SortElement is shared with the floors so that both
 * lists use the same order.
 */
using System.Collections.Generic ;
using Newtonsoft.Json ;
using UnityEngine;

public class GauntletEvent : ConfigResource
{
	[JsonProperty] public List<GauntletFloor> floors ;
	[JsonProperty] public string eventName ;
	public int GauntletNumElements { get { return GauntletElements.Length ; } }
	public Card.ECardElement[] GauntletElements
	{
		get
		{
			// The cache is filled once and not cleared, so later changes to floors do not show up
			// here.
			if( cachedElements == null )
			{
				cachedElements = GetElements( ) ;
			}
			return cachedElements ;
		}
	}
	[JsonProperty][ExportOnly] string recurrenceAvailability ;
	[JsonProperty] public List<Card.ECardElement> elements ;
	Card.ECardElement[] cachedElements = null ;

	public override void OnBeforeExportConfig( )
	{
		base.OnBeforeExportConfig( ) ;
	}

	/// <summary>
	/// Searches every room on every floor in order and returns the first room whose Id matches, or
	/// null when none does.
	/// </summary>
	public DungeonBase GetRoom( string id )
	{
		foreach( GauntletFloor floor in floors )
		{
			foreach( DungeonBase dungeonBase in floor.rooms )
			{
				if( dungeonBase.Id == id )
				{
					return dungeonBase ;
				}
			}
		}
		return null ;
	}

	Card.ECardElement[] GetElements( )
	{
		List<Card.ECardElement> elements = new List<Card.ECardElement>( ) ;
		for( int i = floors.Count - 1 ; i >= 0 ; i -- )
		{
			Card.ECardElement[] floorElements = floors[ i ].GetFloorElements( ) ;
			for( int j = floorElements.Length - 1 ; j >= 0 ; j -- )
			{
				if( elements.Contains( floorElements[ j ] ) )
				{
					continue ;
				}
				elements.Add( floorElements[ j ] ) ;
			}
		}

		elements.Sort( SortElement ) ;
		return elements.ToArray( ) ;
	}

	private static readonly List<Card.ECardElement> elementSortOrder =
		new List<Card.ECardElement>
	{
		Card.ECardElement.Fire, Card.ECardElement.Earth, Card.ECardElement.Air, Card.ECardElement.Spirit,
		Card.ECardElement.Water
	} ;

	/// <summary>
	/// Orders by position in elementSortOrder, so Air sorts before Water (2 against 4). Any element
	/// not in that list gets an index of -1 and sorts ahead of all listed ones.
	/// </summary>
	public static int SortElement( Card.ECardElement a, Card.ECardElement b )
	{
		if( a == b )
		{
			return 0 ;
		}

		return elementSortOrder.IndexOf( a ).CompareTo( elementSortOrder.IndexOf( b ) ) ;
	}
}
