/*
 * Buys a store item with gems. Cost uses the Discount component's price while the Shop reports the
 * item as Discounted, and the item's Gems purchase data otherwise. InitiatePurchase compares cost
 * times amount with the player's gem balance. When the balance is short, it offers to close the
 * item and switch the shop to its gem filter. Otherwise it shows the connecting UI and sends a
 * Gems-type command carrying amount and extra.
 */
using AdvancedInspector;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class GemPurchase : StorePurchase
{
    // StorePurchase implementation.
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
            Shop.StoreItemState state = SingletonConfig<Shop>.Instance.GetStoreItemState(GetComponent<StoreItem>().Id);

            // Discounted is one bit of the state flags. When it is set, this relies on a Discount
            // component on the same object.
            if ((state & Shop.StoreItemState.Discounted) == Shop.StoreItemState.Discounted)
            {
                return GetComponent<Discount>().discountedCost;
            }

            return GetComponent<StoreItem>().GetPurchaseData(StorePurchaseType.Gems).cost;
        }
    }

    public override void InitiatePurchase(int amount, int extra)
    {
        // For example, cost 50 and amount 3 need 150 gems; a balance of 149 shows the prompt and
        // sends nothing.
        if (Cost * amount > Singleton<Session>.Instance.Player.Gems)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), (data) => {
                    // Close up first
                    GetComponent<StoreItem>().CloseContentUI();

                    // Filter for gems
                    Singleton<ShopUI>.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
                    Singleton<ShopUI>.Instance.Refresh();
                }, MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
            });

            return;
        }

        // Show connecting
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command command = GetComponent<StoreItem>().GetCommand();
        command.args.Add("amount", amount);
        command.args.Add("extra", extra);
        command.args.Add("type", StorePurchaseType.Gems.ToString());
        packet.commands.Add(command);

        packet.validate = (object response) =>
        {
            Debug.Log("Server  response: " + response);

            // Work out how many gems we just spent
            JArray array = response as JArray;

            // First command, result object
            JObject resultObject = array[0]["resp"] as JObject;

            // The local balance is reduced by the gem count the server reports in the first
            // command's result, not by the client-side Cost. A response with "gems": 120 subtracts
            // 120 and adds 120 to TotalGemsSpent.
            int gemsCost = (int)resultObject["gems"];

            Singleton<Session>.Instance.Player.Gems -= gemsCost;
            Singleton<Session>.Instance.Player.TotalGemsSpent += gemsCost;

            StoreItem item = GetComponent<StoreItem>();

            if (item.Category == "cards")
            {
                SingletonConfig<QuestManager>.Instance.OnBuyCardPack();
            }

            StartCoroutine(item.OnPurchaseValidated(response));
            // Analytics records the same server-reported gem amount.
            Analytics.OnPurchaseStoreItem(item, (int)resultObject["gems"]);
            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }
}
