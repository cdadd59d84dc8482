/*
 * Plain holder for a player's gauntlet state. Only completedFloors and floorRewards start as empty
 * lists; the two dictionaries stay null until they are assigned.
 */
using System.Collections.Generic ;
using Newtonsoft.Json ;
using Newtonsoft.Json.Linq ;
using UnityEngine ;

public class GauntletPersistence
{
	public int attemptsLeft ;
	public Dictionary< string, AttemptDataPersistence > eventAttempts ;
	public int secondsToMoreAttempts ;
	public List< int > completedFloors = new List< int >( ) ;
	public Dictionary<int, int> maxScores ;
	public List< GauntletFloorRewards > floorRewards = new List< GauntletFloorRewards >( ) ;
	public int secondsToCooldown ;
	public int totalGauntetRoomsEntered ;
	public int totalGauntletRoomsWon ;
	public string currentEvent ;
}
