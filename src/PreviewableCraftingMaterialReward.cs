/*
 * Describes a chance-based crafting material reward read from config. GiveReward first rolls
 * against probability. It then narrows all loaded crafting materials by type, rarity and element,
 * and picks quantity units at random from what is left. Each distinct material is granted once
 * with its total count: to the player, the received-rewards record, quests, a server command
 * packet and analytics. SmallSprite chooses the preview icon from the same settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using AdvancedInspector;

/// <summary>
/// A crafting material reward that can be shown in previews and given to the player,
/// picking random materials of a given type, rarity and element.
/// </summary>
public class PreviewableCraftingMaterialReward : ConfigResource
{
    [JsonProperty]
    public int quantity;

    /// <summary>
    /// A percentage: 25 means a one-in-four chance, and 0 never grants anything.
    /// </summary>
    [JsonProperty]
    [Help(HelpType.Info, "Probability of getting anything at all as a percentage")] 
    public float probability;
    

    [JsonProperty]
    public CraftingMaterial.MaterialType materialType;

    [JsonProperty]
    [Inspect("IsEvoMaterial")]
    public Card.ECardRarity rarity;

    [JsonProperty]
    [Inspect("IsNotHeroCrystal")]
    public bool specificElement;
    
    
    [JsonProperty]
    [Inspect("IsSpecificElement")]
    public Card.ECardElement element;

    bool IsSpecificElement()
    {
        return specificElement == true;
    }

    bool IsEvoMaterial()
    {
        return materialType == CraftingMaterial.MaterialType.EvolutionMaterial;
    }

    bool IsNotHeroCrystal()
    {
        return materialType != CraftingMaterial.MaterialType.HeroCrystal;
    }

    /// <summary>
    /// Enum values are used directly as array indices, so the Globals icon arrays must follow the
    /// enum order. Hero runes without a specific element use the first entry, and every type other
    /// than hero crystal and hero rune is looked up by rarity.
    /// </summary>
    public Sprite SmallSprite
    {
        get
        {
            if (materialType == CraftingMaterial.MaterialType.HeroCrystal)
            {
                return Globals.Instance.previewableHeroCrystalIcon;
            }

            if (materialType == CraftingMaterial.MaterialType.HeroRune)
            {
                if (specificElement)
                {
                    return Globals.Instance.previewableElementSpecificHeroRuneIcons[(int)element];
                }
                return Globals.Instance.previewableElementSpecificHeroRuneIcons[0];
            }

            if (specificElement)
            {
                return Globals.Instance.previewableElementSpecificEvoMaterialIcons[(int)rarity].icons[(int)element];
            }
            else
            {
                return Globals.Instance.previewableEvoMaterialIcons[(int)rarity];
            }
        }
    }

    public void GiveReward(string giver)
    {
        // Random.value lies between 0 and 1, so with probability 25 a roll of 0.3 returns early
        // and a roll of 0.1 continues.
        if(UnityEngine.Random.value >= (probability / 100f))
        {
            return;
        }

        List<CraftingMaterial> mats = ConfigResourceManager.Instance.GetResources<CraftingMaterial>();
        mats = mats.FindAll(x => x.materialType == materialType && x.AvailableInRandomRewards());

        // Rarity narrows the pool only for evolution materials; the element filter applies to any
        // type when specificElement is set.
        if(materialType == CraftingMaterial.MaterialType.EvolutionMaterial)
        {
            mats = mats.FindAll(x => x.rarity == rarity);
        }

        if(specificElement)
        {
            mats = mats.FindAll(x => x.element == element);
        }

        // An empty pool logs an error and grants nothing, even when the probability roll
        // succeeded.
        if(mats.Count == 0)
        {
            Debug.LogError("No materials found for given criteria: " + this.gameObject);
            return;
        }

        System.Random r = new System.Random();
        mats = mats.OrderBy(x => r.Next()).ToList(); //Shuffles the list

        Dictionary<CraftingMaterial, int> givenCrafingMaterials = new Dictionary<CraftingMaterial, int>();

        // Each unit is drawn independently with replacement, so a material can repeat: with
        // quantity 3, draws A, B, A give A a count of 2 and B a count of 1.
        for(int i = 0; i < quantity; i++)
        {
            CraftingMaterial thisMat = mats[Random.Range(0, mats.Count)];
            if(!givenCrafingMaterials.ContainsKey(thisMat))
            {
                givenCrafingMaterials[thisMat] = 0;
            }
            givenCrafingMaterials[thisMat]++;
            
        }

        //now we have the mats we will grant, so reward them.
        foreach (var item in givenCrafingMaterials.Keys)
        {
            int qty = givenCrafingMaterials[item];
            Session.Instance.Player.AddCraftingMaterials(item, qty);
            ReceivedRewardsManager.Instance.AddCraftingMaterialReward(giver, item, qty);
            QuestManager.Instance.OnCollectCraftingMaterial(item, qty);

            // One add_crafting_materials command for each distinct material carries its id and
            // total, and the validate callback accepts any response.
            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "add_crafting_materials";
            command.args.Add("material", item.Id);
            command.args.Add("quantity", qty);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                return true;
            };

            CommandManager.Instance.AddPacket(packet);

            Analytics.OnGiveMaterialReward(item, qty, giver);
        }
    }

    /// <summary>
    /// The output puts the probability first, then rarity, type, element (empty unless
    /// specificElement) and the quantity after "="; rarity is printed for every material type.
    /// </summary>
    public string GetInfoString() 
    {
        string element = string.Empty;
        if(specificElement) element += this.element.ToString();

        string outString = string.Format("{4}%: {0} {1} {2} = {3}", 
            this.rarity.ToString(),
            this.materialType.ToString(),
            element,
            this.quantity,
            this.probability
            );

        return outString;
    }
}
