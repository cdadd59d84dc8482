/*
 * Shows one active subscription's collection popup, with its title, reward amount and live
 * countdowns read from the Shop. Initialise must be called before the first Update because both
 * read the stored subscription. Pressing either button, or the subscription running out, sends a
 * collect_subscription command to the server. When the server responds, the reward is granted and
 * a rewards-received panel is shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SubscriptionCollectionUI : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI ends;
    [SerializeField] TextMeshProUGUI next;
    [SerializeField] Button collect;
    [SerializeField] Button background;
    [SerializeField] TextMeshProUGUI amount;
    [SerializeField] TextMeshProUGUI title;

    Subscription subscription;
    Shop.ServerSubscription serverSubscription;
    
    /// <summary>
    /// Both the collect button and the background collect, so a click anywhere on the popup
    /// collects. Existing listeners are cleared first so a handler is never added twice.
    /// </summary>
    void Start()
    {
        collect.onClick.RemoveAllListeners();
        collect.onClick.AddListener(Collect);

        background.onClick.RemoveAllListeners();
        background.onClick.AddListener(Collect);
    }

    public void Initialise(Shop.ServerSubscription server_s, Subscription s, int seconds_to_next, int seconds_to_end)
    {
        subscription = s;
        serverSubscription = server_s;

        amount.text = subscription.CollectionReward.basicReward.GetReward().ToString();
        title.text = subscription.GetComponent<StoreItem>().itemName.Localise();
    }
    
    /// <summary>
    /// Both countdowns are read from the Shop every frame instead of being stored, so they follow
    /// the server-driven timers.
    /// </summary>
    void Update()
    {
        ends.text = string.Format("Ends in {0}", TimeSpan.FromSeconds(SingletonConfig<Shop>.Instance.GetSubscriptionSecondsLeft(subscription.Id)).ToPrettyString());
        next.text = string.Format("Next collection in {0}", TimeSpan.FromSeconds(SingletonConfig<Shop>.Instance.GetSubscriptionSecondsToNextCollection(subscription.Id)).ToPrettyString());

        // When the subscription has run out, the popup collects automatically instead of waiting
        // for a click.
        if (SingletonConfig<Shop>.Instance.GetSubscriptionSecondsLeft(subscription.Id) <= 0)
        {
            Collect();
        }
    }

    void Collect()
    {
        // Unity destroys the object at the end of the frame, so the rest of this method still
        // runs.
        Destroy(gameObject);

        // The connecting overlay stays up until the server response callback pops it.
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "collect_subscription";
        cmd.args.Add("id", subscription.Id);
        packet.commands.Add(cmd);
        // The server response grants the reward under the "subscription" tag, which the rewards
        // panel and the final Clear both use.
        packet.validate = delegate (System.Object response)
        {
            Singleton<ConnectingUI>.Instance.Pop();

            subscription.CollectionReward.GiveReward("subscription");

            GameObject rewards_ui_go = Instantiate(SingletonConfig<Globals>.Instance.specialOfferRewardsUIPrefab);
            RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
            if (rewards_ui)
            {
                rewards_ui.transform.SetParent(Singleton<FrontEnd>.Instance.ShopUILayer, false);
                rewards_ui.GenerateUI(new List<string> { "subscription" });
                rewards_ui.SetupDismissButtons(delegate 
                {
                    // Clearing the collect flag once the panel is dismissed marks this
                    // subscription as collected.
                    serverSubscription.collect = false;
                    Destroy(rewards_ui_go);
                });
            }
            
            Singleton<ReceivedRewardsManager>.Instance.Clear("subscription");

            return true;
        };
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }
}
