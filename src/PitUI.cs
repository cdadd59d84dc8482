using System.Collections.Generic;

/// <summary>
/// The Pit screen, driven by its state machine ("Inactive" when closed); holds the leaderboard
/// reply types.
/// </summary>
public class PitUI : Singleton<PitUI>
{
	/// <summary>
	/// One player's row in the leaderboard.
	/// </summary>
	public class LeaderBoardEntry
	{
		public string id;
		public string name;
		public int rank;
		public int score;
		public int fameLevel;
	}

	/// <summary>
	/// The leaderboard as the server sends it, with the player's own rank and score.
	/// </summary>
	public class LeaderboardEntries
	{
		public List<LeaderBoardEntry> players;
		public int rootPlayerRank;
		public int rootPlayerScore;
	}

	public bool showLeaderboard;

	public StateMachine SM { get; private set; }

	protected override bool Persistent { get { return false; } }

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
	}

	public static bool IsActive()
	{
		return Instance != null && Instance.SM != null && Instance.SM.CurrentState != "Inactive";
	}
}
