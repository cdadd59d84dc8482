/*
 * A popup describing an arena chest. Setting Type localises the chest name from a key built from
 * the enum. Setting Chest adds one preview per item, showing its min-max quantity and reward icon.
 * Both buttons destroy the popup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaChestInfoUI : MonoBehaviour
{
	public TextMeshProUGUI chestType;
	public GameObject rewardsList;
	public Button backButton;
	public Button dismissButton;

	public GameObject rewardPreviewPrefab;

	ArenaChest.ChestType type;

	public ArenaChest.ChestType Type
	{
		get
		{
			return type;
		}
		set
		{
			type = value;
			// A type named X gives the key "ARENA_X_CHEST_NAME".
			chestType.text = string.Format("ARENA_{0}_CHEST_NAME", type.ToString().ToUpper()).Localise();
		}
	}

	ArenaChest chest;

	public ArenaChest Chest
	{
		get
		{
			return chest;
		}
		set
		{
			chest = value;

			// Previews are appended to rewardsList without removing existing children.
			foreach (ArenaChestItem item in chest.chestItems)
			{
				GameObject preview = GameObject.Instantiate(rewardPreviewPrefab);
				preview.transform.SetParent(rewardsList.transform, false);
				ChestRewardPreview preview_ui = preview.GetComponent<ChestRewardPreview>();
				// The quantity shows as a range, for example "2-5".
				preview_ui.quantity.text = string.Format("{0}-{1}", item.minQuantity, item.maxQuantity);


				GameObject reward_go = item.item.CreateRewardGO(false, false);
				if (reward_go)
				{
					reward_go.transform.SetParent(preview_ui.iconLocation, false);
					reward_go.transform.localPosition = Vector3.zero;
					RewardUI reward_ui = reward_go.GetComponent<RewardUI>();
					// Without a RewardUI the reward object is destroyed, but the preview row with
					// its quantity stays.
					if (!reward_ui)
					{
						Destroy(reward_go);
						continue;
					}
					reward_ui.BG.gameObject.SetActive(false);
					reward_ui.SetQuantityActive(false);
				}
			}
		}
	}

	void Start()
	{
		// Listeners added at runtime are cleared first, so repeated Start calls do not stack
		// handlers.
		dismissButton.onClick.RemoveAllListeners();
		dismissButton.onClick.AddListener(() => { Destroy(gameObject); });
		backButton.onClick.RemoveAllListeners();
		backButton.onClick.AddListener(() => { Destroy(gameObject); });
	}
}
