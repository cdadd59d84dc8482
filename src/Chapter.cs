using Newtonsoft.Json;

/// <summary>
/// A run of regular quests (quests = how many); finishing its last quest gives the Reward
/// components beside it.
/// </summary>
public class Chapter : ConfigResource
{
	[JsonProperty]
	public int index;

	[JsonProperty]
	public int quests;

	public void OnComplete()
	{
		foreach (Reward reward in Reward.GetSortedRewards(gameObject))
		{
			reward.GiveReward("chapter", false, true);
		}
		Analytics.OnChapterComplete(this);
	}
}
