/*
 * Holds the card evolution costs as a config singleton. Each cost table is stored as a list
 * indexed by an enum value, and its JSON converters map these lists to enum-keyed objects. Gold
 * and material requirements are looked up by current evolution level and rarity, and materials by
 * level and element. PlayerHasEnoughMaterialsToEvolve compares the player's neutral and elemental
 * material stocks with those requirements. Evolve spends gold, then sends an "evolve_card" command
 * whose response deducts the materials the server reports.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AdvancedInspector;

public class Evolution : SingletonConfig<Evolution>
{
    [System.Serializable]
    public class EvolutionRequirements
    {
        public int neutralMaterials;
        public int elementalMaterials;
        public int gold;
    }

    /// <summary>
    /// The list is read by (int)Card.ECardRarity, so its order must follow that enum.
    /// </summary>
    [System.Serializable, JsonConverter(typeof(FlattenConverter<EvoLevelRequirements, List<EvolutionRequirements>>), new object[] {"requirements"})]
    public class EvoLevelRequirements
    {
        [Collection(typeof(Card.ECardRarity)), JsonConverter(typeof(ListToDictionaryConverter<Card.ECardRarity, EvolutionRequirements>))]
        public List<EvolutionRequirements> requirements = new List<EvolutionRequirements>();
    }

    /// <summary>
    /// One entry per ELevelsForEvolution value, indexed by the card's current level.
    /// </summary>
    [JsonProperty, Collection(typeof(ELevelsForEvolution)), JsonConverter(typeof(ListToDictionaryConverter<ELevelsForEvolution, EvoLevelRequirements>))]
    public List<EvoLevelRequirements> evoLevelRequirements = new List<EvoLevelRequirements>();

    /// <summary>
    /// Four levels, E0 to E3, match the guard rejecting EvolutionLevel 4 or higher.
    /// </summary>
    public enum ELevelsForEvolution
    {
        E0,
        E1,
        E2,
        E3
    }

    [System.Serializable, JsonConverter(typeof(FlattenConverter<ElementalMaterials, List<CraftingMaterial>>), new object[] { "materials" })]
    public class ElementalMaterials
    {
        [Collection(typeof(Card.ECardElement)), JsonConverter(typeof(ListToDictionaryConverter<Card.ECardElement, CraftingMaterial>))]
        public List<CraftingMaterial> materials = new List<CraftingMaterial>();
    }

    [JsonProperty, Collection(typeof(ELevelsForEvolution)), JsonConverter(typeof(ListToDictionaryConverter<ELevelsForEvolution, ElementalMaterials>)), ExportOnlyAttribute]
    public List<ElementalMaterials> materialsForEvolution = new List<ElementalMaterials>();

    public EvolutionRequirements GetEvolutionRequirements(ELevelsForEvolution currentLevel, Card.ECardRarity rarity)
    {
        // A table shorter than the enum index makes the List indexer throw
        // ArgumentOutOfRangeException.
        return evoLevelRequirements[(int)currentLevel].requirements[(int)rarity];
    }

    public CraftingMaterial GetMaterialForEvolution(ELevelsForEvolution currentLevel, Card.ECardElement element)
    {
        return materialsForEvolution[(int)currentLevel].materials[(int)element];
    }

    /// <summary>
    /// Checks materials only; gold is not compared here.
    /// </summary>
    public bool PlayerHasEnoughMaterialsToEvolve(Card card)
    {
        if (card.EvolutionLevel >= 4)
        {
            Debug.LogError("Trying to evolve a card that can't be evolved any more. Current evo level: " + card.EvolutionLevel);
            return false;
        }

        var evo_requirements = GetEvolutionRequirements((ELevelsForEvolution)card.EvolutionLevel, card.CardRarity);
        // The neutral material needed at this level is compared with the neutralMaterials count.
        var material = GetMaterialForEvolution((ELevelsForEvolution)card.EvolutionLevel, Card.ECardElement.Neutral);
        if (Singleton<Session>.Instance.Player.GetCraftingMaterial(material) < evo_requirements.neutralMaterials)
        {
            return false;
        }
        // The card's own element picks the second material; for a Neutral card both checks read
        // the same stock, each amount separately.
        material = GetMaterialForEvolution((ELevelsForEvolution)card.EvolutionLevel, card.CardElement);
        if (Singleton<Session>.Instance.Player.GetCraftingMaterial(material) < evo_requirements.elementalMaterials)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// goldCost comes from the caller rather than from the requirements table, and a non-null
    /// action also turns on the connecting indicator.
    /// </summary>
    public void Evolve(Card card, int goldCost, Action action = null)
    {
        // This Push is matched by the Pop in the response handler, and both happen only when
        // action is given.
        if (action != null)
        {
            Singleton<ConnectingUI>.Instance.Push();
        }

        // The command is built and queued inside the SpendGold callback, so nothing is sent unless
        // that callback runs.
        Singleton<Session>.Instance.Player.SpendGold(goldCost, () =>
        {
            var cmd = new CommandManager.Command { cmd = "evolve_card" };
            cmd.args.Add("card", card.GetPersistentData().id);
            var packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            packet.validate = (response) =>
            {
                if (action != null)
                {
                    Singleton<ConnectingUI>.Instance.Pop();
                }

                Debug.Log("Server  response: " + response);
                // The response is expected to be an array whose first element's "resp" holds a
                // "materials" map of name to count, and each count is subtracted by adding its
                // negative.
                JArray resp = response as JArray;
                JObject data = resp[0]["resp"] as JObject;
                var materials = JsonConvert.DeserializeObject<Dictionary<string, int>>(data["materials"].ToString());
                foreach (var m in materials)
                {
                    Singleton<Session>.Instance.Player.AddCraftingMaterials(m.Key, -m.Value);
                }

                // The caller's action runs only after the materials have been deducted, followed
                // by the quest notification.
                if (action != null)
                {
                    action();
                }


                SingletonConfig<QuestManager>.Instance.OnEvolveCard(card);
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        });
    }
}
