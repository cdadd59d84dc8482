/*
 * Claims a free store item through a server command. InitiatePurchase asks the Shop whether the
 * item carries the Free state and whether its cooldown has ended; if either check fails, it queues
 * a message box and stops. Otherwise it shows the connecting UI and sends the item's command
 * tagged with type Free. The validate callback notifies the quest manager for card items, starts
 * the item's OnPurchaseValidated coroutine and logs analytics with a cost of 0.
 */
using AdvancedInspector;
using UnityEngine;
using System.Collections.Generic;

public class FreePurchase : StorePurchase
{
    // IAP implementation.
    public override string CostString
    {
        get { return "Free"; }
    }

    /// <summary>
    /// amount and extra are not used here; a claim always sends a single command.
    /// </summary>
    public override void InitiatePurchase(int amount, int extra)
    {
        Shop.StoreItemState itemState = SingletonConfig<Shop>.Instance.GetStoreItemState(GetComponent<StoreItem>().Id);
        
        // Free is tested as one bit of the item's state flags. Even when it is set, any positive
        // seconds-to-next-free still blocks the claim.
        if ((itemState & Shop.StoreItemState.Free) != Shop.StoreItemState.Free || SingletonConfig<Shop>.Instance.GetSecondsToNextFree(GetComponent<StoreItem>().Id) > 0)
        {
            // This pack is not available yet.
            Singleton<MessageBoxManager>.Instance.Enqueue("SHOP_FREE_PACK_NOT_AVAILABLE_YET".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            });

            return;
        }
        
        // Show connecting
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command command = GetComponent<StoreItem>().GetCommand();
        command.args.Add("type", StorePurchaseType.Free.ToString());
        packet.commands.Add(command);

        packet.validate = (object response) => {

            var item = GetComponent<StoreItem>();

            if (item.Category == "cards")
            {
                SingletonConfig<QuestManager>.Instance.OnFreePackOpened();
            }

            // The server response is passed on unread to the item's OnPurchaseValidated coroutine,
            // which runs on this component.
            StartCoroutine(GetComponent<StoreItem>().OnPurchaseValidated(response));
            Analytics.OnPurchaseStoreItem(item, 0);
            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }
}
