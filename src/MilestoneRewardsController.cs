using UnityEngine;

// Milestone rewards screen of a ranked mode (Pit, Gauntlet): the milestone list, and over it the rewards-received popup.
public class MilestoneRewardsController : MonoBehaviour
{
	public GameObject uiPrefab;
	public GameObject rewardsReceivedUIPrefab;

	public GameObject UI { get; private set; }
	public GameObject RewardsReceivedUI { get; private set; }

	public void Activate(Transform parent)
	{
		if (UI == null)
		{
			UI = Instantiate(uiPrefab);
			UI.transform.SetParent(parent, false);
		}
	}

	public void ShowRewardsReceived(string client)
	{
		CloseUI();
		RewardsReceivedUI = Instantiate(rewardsReceivedUIPrefab);
		RewardsReceivedUI.transform.SetParent(UI != null ? UI.transform : transform, false);
		RewardsReceivedUI ui = RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
		ui.GenerateUI(client);
		Singleton<ReceivedRewardsManager>.Instance.Clear(client);
		if (ui.tapToContinue)
		{
			ui.tapToContinue.onClick.AddListener(CloseUI);
		}
	}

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
