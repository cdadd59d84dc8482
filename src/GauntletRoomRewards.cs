/*
 * Config resource that pairs a room's fixed rewards with sets of random rewards, both handled by
 * the list converter. Its export step only defers to the base class.
 */
using System.Collections.Generic ;
using Newtonsoft.Json ;
using UnityEngine;

public class GauntletRoomRewards : ConfigResource
{
	[ JsonProperty( "fixedRewards" ) ][ JsonConverter( typeof( ConfigResourceListConverter ) ) ][ SerializeField ]
	public List< Reward > fixedRewards ;
	
	[ JsonProperty( "randomRewards" ) ][ JsonConverter( typeof( ConfigResourceListConverter ) ) ][ SerializeField ]
	public List< RandomRewardSet > randomRewards ;

	public override void OnBeforeExportConfig( )
	{
		base.OnBeforeExportConfig( ) ;
	}
}
