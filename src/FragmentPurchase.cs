/*
 * Buys a store item with fragments. InitiatePurchase compares the unit cost times amount with the
 * player's fragments and shows a message box when the player is short. Otherwise it sends the
 * item's command, tagged with type Fragments, immediately. The validate callback deducts the
 * fragments that the server reports, updates quests and analytics, and hands the response to the
 * store item.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

public class FragmentPurchase : StorePurchase
{
	public override string CostString
	{
		get
		{
			return Cost.ToString();
		}
	}

	public int Cost
	{
		get
		{
			return GetComponent<StoreItem>().GetPurchaseData(StorePurchaseType.Fragments).cost;
		}
	}

	public override void InitiatePurchase(int amount, int extra)
	{
		// For example, cost 50 at amount 3 needs 150 fragments; extra is not used in this method.
		if (Cost * amount > Singleton<Session>.Instance.Player.Fragments)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_FRAGMENTS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}
		Singleton<ConnectingUI>.Instance.Push();
		CommandManager.Packet packet = new CommandManager.Packet();
		CommandManager.Command command = GetComponent<StoreItem>().GetCommand();
		command.args.Add("type", StorePurchaseType.Fragments.ToString());
		packet.commands.Add(command);
		packet.validate = delegate(object response)
		{
			UnityEngine.Debug.Log("Server  response: " + response);
			JObject result = (response as JArray)[0]["resp"] as JObject;
			// The amount deducted comes from the server response rather than from the local cost.
			int num = (int)result["fragments"];
			Singleton<Session>.Instance.Player.Fragments -= num;
			Singleton<Session>.Instance.Player.TotalFragmentsSpent += num;
			StoreItem component = GetComponent<StoreItem>();
			if (component.Category == "cards")
			{
				SingletonConfig<QuestManager>.Instance.OnBuyCardPack();
			}
			StartCoroutine(component.OnPurchaseValidated(response));
			Analytics.OnPurchaseStoreItem(component, num);
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}
}
