/*
 * Gives crafting materials rolled from weighted drop rates. For each material it updates the local
 * player, records the reward, notifies quests, queues a server command and logs analytics. It also
 * works out a preview icon from the highest rarity and the elements found among the drop entries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Rewards are always given to a session player instance
public class CraftingMaterialReward : DropRateBasedReward<CraftingMaterial> 
{
    [JsonProperty]
    public bool dontShowIndividualMaterials;
    /// <summary>
    /// Starts at Common and keeps the largest rarity among entries that are not null, so a list
    /// with no usable entries yields Common.
    /// </summary>
    private Card.ECardRarity HighestRarity
    {
        get
        {
            Card.ECardRarity highestRarity = Card.ECardRarity.Common;
            foreach (DropRate rate in dropRates)
            {
                if (rate.reward != null && rate.reward.rarity > highestRarity)
                {
                    highestRarity = rate.reward.rarity;
                }
            }

            return highestRarity;
        }
    }

    /// <summary>
    /// Lists each distinct element in first-seen order and skips null rewards. For example, Fire,
    /// Water, Fire gives [Fire, Water].
    /// </summary>
    private List<Card.ECardElement> Elements
    {
        get
        {
            List<Card.ECardElement> elements = new List<Card.ECardElement>();
            foreach (DropRate rate in dropRates)
            {
                if (rate.reward != null && !elements.Contains(rate.reward.element))
                {
                    elements.Add(rate.reward.element);
                }
            }
            return elements;
        }
    }

    /// <summary>
    /// With exactly one element, the icon is picked by rarity and then by element. With zero
    /// elements or several elements, the generic icon for that rarity is used.
    /// </summary>
    public Sprite SmallSprite
    {
        get
        {
            if (Elements.Count == 1)
            {
                return SingletonConfig<Globals>.Instance.previewableElementSpecificEvoMaterialIcons[(int)HighestRarity].icons[(int)Elements[0]];
            }
            return SingletonConfig<Globals>.Instance.previewableEvoMaterialIcons[(int)HighestRarity];
        }
    }

    /// <summary>
    /// Each material is applied locally first and then queued as an "add_crafting_materials"
    /// command that carries its id and quantity. The validator accepts any response.
    /// </summary>
    protected override void GiveReward(string giver, Dictionary<CraftingMaterial, int> rewards)
    {
        foreach (CraftingMaterial material in rewards.Keys)
        {
            Session.Instance.Player.AddCraftingMaterials(material, rewards[material]);
            ReceivedRewardsManager.Instance.AddCraftingMaterialReward(giver, material, rewards[material]);
            QuestManager.Instance.OnCollectCraftingMaterial(material, rewards[material]);
            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "add_crafting_materials";
            command.args.Add("material", material.Id);
            command.args.Add("quantity", rewards[material]);
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (response) => { return true;  };
            CommandManager.Instance.AddPacket(packet);
            Analytics.OnGiveMaterialReward(material, rewards[material], giver);
        }
    }
}
