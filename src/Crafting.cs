/*
 * Holds per-rarity crafting requirements loaded as config and sends a craft_wildcard command to
 * the server. Only in the response handler does the client remove the spent cards and wildcards,
 * add the new wildcard, record the reward, charge the rarity's costs and report analytics. A
 * connecting indicator is pushed before sending and popped first thing in the handler.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class Crafting : SingletonConfig<Crafting> {

    [Serializable]
    public class RarityRequirement {
        public Card.ECardRarity rarity;
        public int numCardsRequired;
        public Globals.ECurrency baseCurrency;
        public int baseCost;
        public Globals.ECurrency extraCurrency;
        public int extraCost;
    }

    [JsonProperty]
    public List<RarityRequirement> craftingRequirements;

    public string rewardCategory = "crafting";

    /// <summary>
    /// Returns the first entry matching the rarity, or null when none does.
    /// </summary>
    public RarityRequirement GetRequirement(Card.ECardRarity rarity) {
        int index = craftingRequirements.FindIndex(x => x.rarity == rarity);
        if (index > -1) {
            return craftingRequirements[index];
        }
        return null;
    }

    public void CraftWildcard(Wildcard wildcard, List<Card> used_cards, List<Wildcard> used_wc, Action action = null) {
        Singleton<ConnectingUI>.Instance.Push();
        var card_data = new List<Card.CardPersistence>();
        // Spent cards are sent as their persistent data, and spent wildcards only by Id.
        foreach (Card c in used_cards) {
            card_data.Add(c.GetPersistentData());
        }

        var wildcard_ids = new List<string>();
        foreach (Wildcard wc in used_wc) {
            wildcard_ids.Add(wc.Id);
        }
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "craft_wildcard";
        command.args.Add("wildcard_id", wildcard.Id);
        command.args.Add("used_cards", card_data);
        command.args.Add("used_wc", wildcard_ids);
        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(command);
        p.validate = delegate (object response) {
            Singleton<ConnectingUI>.Instance.Pop();
            Debug.Log("Server  response: " + response);
            #region Validate
            var commands = response as Newtonsoft.Json.Linq.JArray;
            var server_determined_winner = commands[0]["resp"] as JObject;
            #endregion
            foreach (Card c in used_cards) {
                Session.Instance.Player.RemoveCard(c);
            }
            foreach (Wildcard wc in used_wc) {
                Session.Instance.Player.RemoveWildcard(wc);
            }
            Singleton<CardManagement>.Instance.OnRemoveCards(used_cards);

            Singleton<Session>.Instance.Player.AddWildcard(wildcard);
            ReceivedRewardsManager.Instance.AddWildcardReward(rewardCategory, wildcard);

            // Looked up at response time from the crafted wildcard's rarity and used without a
            // null check, so each craftable rarity needs an entry.
            RarityRequirement requirement = GetRequirement(wildcard.rarity);

            int costGold = 0;
            int costGems = 0;
            // Currencies other than Gold and Gems are not charged or counted. For example, a base
            // of 100 Gold plus 20 extra Gold gives costGold 120, while a base of 100 Gold plus 5
            // extra Gems gives 100 and 5.
            switch (requirement.baseCurrency) {
                case Globals.ECurrency.Gold:
                    Singleton<Session>.Instance.Player.Gold -= requirement.baseCost;
                    costGold = requirement.baseCost;
                    break;
                case Globals.ECurrency.Gems:
                    Singleton<Session>.Instance.Player.Gems -= requirement.baseCost;
                    costGems = requirement.baseCost;
                    break;
            }

            if (requirement.extraCost > 0) {
                switch (requirement.extraCurrency) {
                    case Globals.ECurrency.Gold:
                        Singleton<Session>.Instance.Player.Gold -= requirement.extraCost;
                        costGold += requirement.extraCost;
                        break;
                    case Globals.ECurrency.Gems:
                        Singleton<Session>.Instance.Player.Gems -= requirement.extraCost;
                        costGems += requirement.extraCost;
                        break;
                }
            }
            Analytics.OnCraftingWildcard(wildcard, costGold, costGems, used_cards, used_wc);

            // The caller's callback runs last, after inventory and currencies have been updated.
            if (action != null) {
                action.Invoke();
            }

            return true;
        };
        Singleton<CommandManager>.Instance.SendImmediate(p);
    }
}
