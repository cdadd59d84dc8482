using UnityEngine;

/// <summary>
/// Milestone rewards screen of a ranked mode (Pit, Gauntlet) and the rewards-received popup over
/// it; closes them.
/// </summary>
public class MilestoneRewardsController : MonoBehaviour
{
	public GameObject UI { get; private set; }
	public GameObject RewardsReceivedUI { get; private set; }

	public void CloseUI()
	{
		if (RewardsReceivedUI != null)
		{
			Destroy(RewardsReceivedUI);
			RewardsReceivedUI = null;
		}
	}

	public void Deactivate()
	{
		CloseUI();
		if (UI != null)
		{
			Destroy(UI);
			UI = null;
		}
	}
}
