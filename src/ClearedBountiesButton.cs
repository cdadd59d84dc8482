/*
 * Sets up a refresh-bounties button that shows the configured refresh cost and forwards clicks to
 * the bounty manager's refresh. Each frame it copies the countdown text already shown by the
 * bounties UI.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ClearedBountiesButton : MonoBehaviour {

	public TextMeshProUGUI RemainingTimeText;
	public Button RefreshBountiesButton;
	public TextMeshProUGUI RefreshBountiesCost;

	private long RemainingTime;
	private bool RemainingTimeIsDirty;


	public void Initialise(long remainingTime) {
		RemainingTime = remainingTime;
		if (RefreshBountiesButton != null) {
			// Clearing the listeners first means that calling Initialise again leaves exactly one
			// click handler instead of stacking duplicates.
			RefreshBountiesButton.onClick.RemoveAllListeners();
			RefreshBountiesButton.onClick.AddListener(HandleRefreshClicked);
		}
		RefreshBountiesCost.text = SingletonConfig<BountyLoot>.Instance.RefreshBountiesCost.ToString();
	}

	private void HandleRefreshClicked() {
		SingletonConfig<BountyManager>.Instance.RefreshBounties();
	}

	// concurrent remaining time with the UI that's already ticking
	public void Update() {
		RemainingTimeText.text = Singleton<BountiesUI>.Instance.NewBountiesTimerText.text;
	}

}
