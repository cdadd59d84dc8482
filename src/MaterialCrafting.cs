/*
 * Holds per-rarity crafting requirement tables loaded as config and sends crafting requests to the
 * server. The public CraftMaterial and CraftWildcard methods reject null input and pass to one
 * private Craft routine. Craft picks the crafting type from whichever argument is non-null and
 * sends a single craft_material command. Its response callback credits the crafted items,
 * subtracts the consumed inputs, records a reward and deducts the reported cost from the player.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class MaterialCrafting : SingletonConfig<MaterialCrafting>
{
  public static string rewardCategory = "materialCrafting";
  public enum CraftingType
  {
    Material,
    Wildcard
  }

  [System.Serializable]
  public class CraftingRequirement
  {
    public Card.ECardRarity rarity;
    public int numMaterialsRequired;
    public Globals.ECurrency baseCurrency;
    public int baseCost;
  }

  [JsonProperty]
  public List<CraftingRequirement> materialCraftingRequirements;

  [JsonProperty]
  public List<CraftingRequirement> wildcardCraftingRequirements;

  public CraftingRequirement GetMaterialRequirement(Card.ECardRarity rarity)
  {
    // Returns the first entry with a matching rarity, or null when the list has none, so any
    // duplicate rarities after the first are ignored.
    int materialIndex = materialCraftingRequirements.FindIndex((x) => { return x.rarity == rarity; });
    if(materialIndex > -1)
      return materialCraftingRequirements[materialIndex];
    return null;
  }

  public CraftingRequirement GetWildcardRequirement(Card.ECardRarity rarity)
  {
    int wildcardIndex = wildcardCraftingRequirements.FindIndex((x) => { return x.rarity == rarity; });
    if (wildcardIndex > -1)
      return wildcardCraftingRequirements[wildcardIndex];
    return null;
  }

  void Craft(CraftingMaterial material, Wildcard wildcard, int amount, Action action = null)
  {
    // Callers must pass exactly one non-null item: material takes precedence, and passing both as
    // null would reach wildcard.Id through a null reference.
    CraftingType craftingType = material != null ? CraftingType.Material : CraftingType.Wildcard;
    string materialId = string.Empty;
    switch (craftingType)
    {
      case CraftingType.Material:
        materialId = material.Id;
        break;
      case CraftingType.Wildcard:
        materialId = wildcard.Id;
        break;
    }
    // Send a command to the server for the crafting, handle the response by
    // grabbing the generated materials or wildcards and adding it to player
    Singleton<ConnectingUI>.Instance.Push();
    CommandManager.Command c = new CommandManager.Command();
    c.cmd = "craft_material";
    c.args.Add("crafting_type", craftingType);
    c.args.Add("material_id", materialId);
    c.args.Add("amount", amount);

    CommandManager.Packet p = new CommandManager.Packet();
    p.commands.Add (c);
    p.validate = response => {
      Singleton<ConnectingUI>.Instance.Pop();

      Debug.Log ("Server  response: " + response);
      JArray responsea = response as JArray;
      // The reply is read as an array whose first element holds a resp object carrying materials,
      // cost and currency.
      JObject responseBody = responsea[0]["resp"] as JObject;

      // Combine the player's crafting materials with new crafting materials or add to wildcard
      switch (craftingType)
      {
        case CraftingType.Material:
          // The credited amount comes from the local request, not from the server response.
          Singleton<Session>.Instance.Player.AddCraftingMaterials(material, amount);
          break;
        case CraftingType.Wildcard:
          Singleton<Session>.Instance.Player.AddWildcard(wildcard, false, amount);
          break;
      }

      // Update the required crafting materials or wildcards
      var materials = JsonConvert.DeserializeObject<Dictionary<string, int>>(responseBody["materials"].ToString());
      foreach(var requiredMaterial in materials)
      {
        switch (craftingType)
        {
          case CraftingType.Material:
            Singleton<Session>.Instance.Player.AddCraftingMaterials(requiredMaterial.Key, -requiredMaterial.Value);
            break;
          case CraftingType.Wildcard:
            Singleton<Session>.Instance.Player.RemoveWildcards(requiredMaterial.Key, requiredMaterial.Value);
            break;
        }
      }

      // Save the crafting rewards until the end of the game
      switch (craftingType)
      {
        case CraftingType.Material:
          Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(rewardCategory, material, amount);
          break;
        case CraftingType.Wildcard:
          Singleton<ReceivedRewardsManager>.Instance.AddWildcardReward(rewardCategory, wildcard, amount);
          break;
      }

      int cost = (int)responseBody["cost"];
      // Read the cost and currency name and remove it from the player
      Globals.ECurrency currency = (Globals.ECurrency)Enum.Parse(typeof(Globals.ECurrency), responseBody["currency"].ToString(), true);
      switch (currency)
      {
        case Globals.ECurrency.Gold:
          Singleton<Session>.Instance.Player.Gold -= cost;
          break;
          
        case Globals.ECurrency.Gems:
          Singleton<Session>.Instance.Player.Gems -= cost;
          break;
      }

      // The optional callback runs only after all player state has been updated, so it sees the
      // new totals.
      if (action != null)
      {
        action();
      }
      
      return true;
    };
      
    Singleton<CommandManager>.Instance.SendImmediate(p);
  }
  
  public void CraftMaterial(CraftingMaterial material, int amount, System.Action action = null)
  {
    // A null material is logged and ignored, without contacting the server or invoking the
    // callback.
    if(material == null)
    {
      Debug.LogError("Can't craft null material");
      return;
    }

    Craft(material, null, amount, action);
  }

  public void CraftWildcard(Wildcard wildcard, int amount, System.Action action = null)
  {
    if(wildcard == null)
    {
      Debug.LogError("Can't craft null wildcard");
      return;
    }

    Craft(null, wildcard, amount, action);
  }
}
