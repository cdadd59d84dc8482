/*
 * Sells a store item through a real-money in-app purchase with Unity Purchasing. CostString looks
 * up the localised price for this item's product id in the store controller. InitiatePurchase
 * shows the connecting UI, starts an analytics purchase event and opens the platform purchase
 * dialog. IAPManager later calls OnPurchaseConfirmed with the receipt payload, which sends the
 * receipt to the server. Depending on the reply, the purchase is rejected, closed as a duplicate,
 * left pending for a retry, or granted and confirmed.
 */
using AdvancedInspector;
using UnityEngine;
using Newtonsoft.Json.Linq;
using UnityEngine.Purchasing;
using System.Collections.Generic;

public class IAP : StorePurchase
{
    // Public interface
    public string ProductId
    {
        get { return GetComponent<StoreItem>().GetPurchaseData(StorePurchaseType.IAP).productId; }
    }

    // StorePurchase implementation.
    public override string CostString
    {
        get
        {
            // This is a linear search over all store products. It returns an empty string when no
            // product has this id.
            foreach (var product in IAPManager.Controller.products.all)
            {
                if (product.definition.id == ProductId)
                {
                    return product.metadata.localizedPriceString;
                }
            }

            return string.Empty;
        }
    }

    public override void InitiatePurchase(int amount, int extra)
    {
        // Show a connecting UI
        Singleton<ConnectingUI>.Instance.Push();

        Dictionary<string, object> eventData = new Dictionary<string, object>();
        // name is the Unity object's name, sent as the event type.
        eventData.Add("type", name);
        eventData.Add("discount_percent", 0);
        eventData.Add("context_of_offer", "storefront");

        KongregateAPI.GetAPI().Analytics.StartPurchase(ProductId, 1, eventData);

        // Open IAP dialog
        IAPManager.Controller.InitiatePurchase(ProductId);
    }
    
    /// <summary>
    /// The receipt is the Payload value IAPManager extracts from the store receipt. The store and
    /// publisher arguments are fixed strings.
    /// </summary>
    CommandManager.Command BuildCommand(object receipt)
    {
        CommandManager.Command command = GetComponent<StoreItem>().GetCommand();
        command.args.Add("type", StorePurchaseType.IAP.ToString());
        command.args.Add("receipt", receipt);
        command.args.Add("store", "google");
        command.args.Add("publisher", "kong");

        return command;
    }
    
    public void OnPurchaseConfirmed(Product product, object receipt)
    {
        CommandManager.Command command = BuildCommand(receipt);
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) => {
            // Server responds with an array.
            var array = response as JArray;
            // And the first object is the result.
            var result = array[0]["resp"] as JObject;

            // Valid?
            bool valid = (bool)result["valid"];
            // Duplicate?
            bool duplicateTransaction = (bool)result["duplicate_transaction"];
            // Checks run in order: invalid, then duplicate, then retry, then success. An invalid
            // receipt pops the connecting UI and confirms the pending purchase, so the store stops
            // delivering it again, and then tells the user.
            if (valid == false)
            {
                Singleton<ConnectingUI>.Instance.Pop();

                IAPManager.Controller.ConfirmPendingPurchase(product);

                // Let the user know.
                Singleton<MessageBoxManager>.Instance.Enqueue("SHOP_INVALID_RECEIPT".Localise(), false, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                });
                return true;
            }

            // A duplicate is closed out the same way but silently, with nothing granted here.
            if (duplicateTransaction == true)
            {
                Singleton<ConnectingUI>.Instance.Pop();
                IAPManager.Controller.ConfirmPendingPurchase(product);
                return true;
            }

            // The server might return retry = true to tell the user to call again.
            bool retry = (bool)result["retry"];
            // On retry, the purchase is neither granted nor confirmed, and the connecting UI is
            // left pushed, so the store keeps the purchase pending.
            if (retry == true)
            {
                return true;
            }

            // Inventory the items
            StartCoroutine(GetComponent<StoreItem>().OnPurchaseValidated(response));

            Dictionary<string, object> eventData = new Dictionary<string, object>();
            
            // Confirm the pending purchase with the Google IAP client.
            IAPManager.Controller.ConfirmPendingPurchase(product);
            
            // and log the successful purchase.
            KongregateAPI.GetAPI().Analytics.FinishPurchase("SUCCESS", product.transactionID, eventData);
            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }
}
