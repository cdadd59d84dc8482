using UnityEngine;

/// <summary>
/// The Pit, the ranked player-versus-player event: current and player's events, rank and opponent.
/// </summary>
public class Pit : SingletonConfig<Pit>
{
	public PitOpponentUI opponentPrefab;

	public PitEvent CurrentEvent { get; set; }
	public PitEvent PlayerEvent { get; set; }
	public Matchmaking.Opponent Opponent { get; set; }
	public int Rank { get; set; } = -1;

	public string RankString
	{
		get { return Rank < 0 ? "ARENA_UNRANKED".Localise() : (Rank + 1).ToString(); }
	}

	public int SecondsToCurrentEventEnd
	{
		get { return CurrentEvent == null ? 0 : (int)(CurrentEvent.end / 1000 - SingletonConfig<Shop>.Instance.ServerTimeSeconds); }
	}

	public MilestoneRewardsController milestoneRewardsController
	{
		get { return GetComponent<MilestoneRewardsController>(); }
	}
}
