/*
 * Pairs a list of per-room rewards with a single failure reward set, each read through a config
 * resource converter.
 */
using System.Collections.Generic ;
using UnityEngine;
using Newtonsoft.Json ;

[ System.Serializable ]
public class GauntletFloorRewards
{
	[ JsonProperty( "roomRewards" ) ][ JsonConverter( typeof( ConfigResourceListConverter ) ) ]
	public List< GauntletRoomRewards > roomRewards ;

	[ JsonProperty( "failureRewards" ) ][ JsonConverter( typeof( ConfigResourceConverter ) ) ]
	public GauntletRoomRewards failureRewards ;
}
