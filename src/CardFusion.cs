/*
 * Holds card fusion and recycling tables, indexed by rarity, then by perk slot or element, and
 * sends fuse and recycle commands to the server. FuseCard and RecycleDuplicateCard build
 * one-command packets through CommandManager. Their validate callbacks read the first response
 * entry's "resp" object and apply the result to the session player. The perk chance methods share
 * one curve: the chance grows with the log of the number of cards fused. It reaches the slot's
 * maximum at the card count in numCardsRequiredToMaxPerks. GetNumCardsUsedToUpgradePerk inverts
 * that curve from a perk's current probability.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

public class CardFusion : SingletonConfig<CardFusion> {

	[JsonProperty]
	public int numWildcardsRequiredForFusion;

	/// <summary>
	/// Indexed by perk slot and kept in percent: the curve methods divide it by 100, while
	/// PerkMaxedOut compares it directly with the perk's CurrentProbability.
	/// </summary>
	[Collection (typeof (Card.ECardPerkSlot))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardPerkSlot, float>))]
	public List<float> maxPerkChanceToTrigger = new List<float> ();

	/// <summary>
	/// Indexed by rarity and read only through GetPCTTIncreaseForRarity, which returns 0 for a
	/// rarity past the end of the list.
	/// </summary>
	[Collection (typeof (Card.ECardRarity))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardRarity, float>))]
	public List<float> perkChanceToTriggerIncrease = new List<float> ();

	/// <summary>
	/// Indexed first by rarity, then by perk slot through maxNumCards; this is the card count at
	/// which GetPCTT reaches the slot's maximum.
	/// </summary>
	[Collection (typeof (Card.ECardRarity))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardRarity, MaxNumCardsPerSlot>))]
	public List<MaxNumCardsPerSlot> numCardsRequiredToMaxPerks = new List<MaxNumCardsPerSlot> ();

	[System.Serializable]
	[JsonConverter (typeof(FlattenConverter<MaxNumCardsPerSlot, List<int>>), "maxNumCards")]
	public class MaxNumCardsPerSlot {
		[Collection (typeof (Card.ECardPerkSlot))]
		[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardPerkSlot, int>))]
		public List<int> maxNumCards = new List<int> ();
	}

	/// <summary>
	/// Indexed by rarity; the amounts are used only to label the preview objects built in
	/// GetRecycleRewards, while the amounts actually granted come from the server response.
	/// </summary>
	[Collection (typeof (Card.ECardRarity))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardRarity, RecyclingRewards>))]
	public List<RecyclingRewards> recyclingRewards = new List<RecyclingRewards> ();

	/// <summary>
	/// Category passed to every GiveReward call made while handing out recycling rewards.
	/// </summary>
	public string RewardsCategory{ get{ return "recycling";} }

	[System.Serializable]
	public class RecyclingRewards {
		public int neutralMaterials;
		public int elementalMaterials;
		public int elementalFeederCards;
		public int gold;
	}

	/// <summary>
	/// Indexed by rarity, then by element; GetRecycleRewards treats element index 0 as the neutral
	/// material.
	/// </summary>
	[Collection (typeof (Card.ECardRarity))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardRarity, ElementalMaterials>))]
	[ExportOnly]
	public List<ElementalMaterials> materialsForRecycling = new List<ElementalMaterials>();

	[System.Serializable]
	[JsonConverter (typeof(FlattenConverter<ElementalMaterials, List<CraftingMaterial>>), "materials")]
	public class ElementalMaterials {
		[Collection (typeof (Card.ECardElement))]
		[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardElement, CraftingMaterial>))]
		public List<CraftingMaterial> materials = new List<CraftingMaterial> ();
	}

	/// <summary>
	/// Indexed by rarity, then by element, the same way as materialsForRecycling.
	/// </summary>
	[Collection (typeof (Card.ECardRarity))]
	[JsonProperty]
	[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardRarity, ElementalFeederCards>))]
	[ExportOnly]
	public List<ElementalFeederCards> feederCardsForRecycling = new List<ElementalFeederCards>();

	[System.Serializable]
	[JsonConverter (typeof(FlattenConverter<ElementalFeederCards, List<FeederCard>>), "feederCards")]
	public class ElementalFeederCards {
		[Collection (typeof (Card.ECardElement))]
		[JsonConverter (typeof(ListToDictionaryConverter<Card.ECardElement, FeederCard>))]
		public List<FeederCard> feederCards = new List<FeederCard> ();
	}


	/// <summary>
	/// Either duplicate or wildcard must be non-null; when both are given, the duplicate is used
	/// and the wildcard is ignored.
	/// </summary>
	public void FuseCard(Card card, Card duplicate, Wildcard wildcard, string perk_id, Action action = null){
		if(duplicate == null && wildcard == null){
			Debug.LogError ("Can't fuse using a null duplicate/wildcard");
			return;
		}

		// The connecting overlay is pushed only when a callback is supplied, and the validate
		// handler pops it under the same condition, so the two calls stay paired.
		if(action != null)
			ConnectingUI.Instance.Push ();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "fuse_duplicate_card";
		command.args.Add("card_id", card.PersistenceId);
		// The server gets a card persistence id or a wildcard id in the same argument, and
		// using_duplicate tells it which kind was sent.
		command.args.Add("duplicate_id", duplicate != null ? duplicate.PersistenceId : wildcard.Id);
		command.args.Add("using_duplicate", duplicate != null ? true : false);
		command.args.Add("perk", perk_id);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) => {
			if(action != null)
				ConnectingUI.Instance.Pop ();

			Debug.Log ("Server  response: " + response);
			JArray responseArray = response as JArray;
			JObject resp = responseArray [0] ["resp"] as JObject;


			// The server returns the total number of cards fused into this perk so far, and this
			// becomes the perk's new probability increase.
			int totalCardsUsed = (int) resp["totalCardsUsed"];

			// The card is looked up again by Id in the player's collection, so the update reaches
			// the collection's own instance even when the card passed in is a different object.
			Card oldCard = Session.Instance.Player.Collection.Find (x => x.Id == card.Id);
			if( oldCard)
				oldCard.SetPerkProbabilityIncrease(perk_id, totalCardsUsed);
			else 
				Debug.LogError("Couldn't find the original card to be fused!!");

			// The consumed fusion material is removed locally only after the server has answered.
			if(duplicate != null)
				Session.Instance.Player.RemoveCard (duplicate);
			else
				Session.Instance.Player.RemoveWildcard (wildcard.Id);
			if(action != null)
				action (); 

			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Returns 0 for a slot past the end of the table instead of throwing, and so do the next two
	/// getters.
	/// </summary>
	public float GetMaxPCTTForSlot(Card.ECardPerkSlot slot){
		if (maxPerkChanceToTrigger.Count > (int)slot)
			return maxPerkChanceToTrigger [(int)slot];
		else
			return 0;
	}

	public float GetPCTTIncreaseForRarity(Card.ECardRarity rarity){
		if (perkChanceToTriggerIncrease.Count > (int)rarity)
			return perkChanceToTriggerIncrease [(int)rarity];
		else
			return 0;
	}

	public int GetNumCardsRequiredToMaxPerk(Card.ECardRarity rarity, Card.ECardPerkSlot slot){
		if (numCardsRequiredToMaxPerks.Count > (int)rarity
			&& numCardsRequiredToMaxPerks [(int)rarity].maxNumCards.Count > (int)slot)
			return numCardsRequiredToMaxPerks [(int)rarity].maxNumCards [(int)slot];
		else
			return 0;
	}

	/// <summary>
	/// Returns a fraction, not a percent. Example: max chance 30, 8 cards to max, 2 cards fused
	/// gives ln2/ln8 × 0.3 = 0.1. With 8 cards it gives 0.3, and with 1 card it gives 0. The result
	/// is rounded to three decimals.
	/// </summary>
	public float GetPCTT(Card.ECardRarity rarity, Card.ECardPerkSlot slot, int numCards){
		int numCardsMaxPerk = GetNumCardsRequiredToMaxPerk (rarity, slot);
		float maxPCTTForSlot = GetMaxPCTTForSlot (slot) / 100;
		return (float)Math.Round((Mathf.Log(numCards)/Mathf.Log(numCardsMaxPerk) * maxPCTTForSlot),3, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Inverts GetPCTT: cards = max^(current/maxChance). Example: current 10, max chance 30, 8
	/// cards to max gives 8^(1/3) = 2. The dividing by 100 on both values cancels out.
	/// </summary>
	public int GetNumCardsUsedToUpgradePerk(PerkActivator perk, Card.ECardRarity rarity, Card.ECardPerkSlot slot){
		int numCardsMaxPerk = GetNumCardsRequiredToMaxPerk (rarity, slot);
		float maxPCTTForSlot = GetMaxPCTTForSlot (slot) / 100;
		float currPCTT = perk.CurrentProbability / 100;
		return Mathf.RoundToInt (Mathf.Pow (numCardsMaxPerk, (currPCTT / maxPCTTForSlot)));
	}

	/// <summary>
	/// Fraction gained by fusing one more card. Example: current 10, max chance 30, 8 cards to max
	/// gives 2 cards fused. GetPCTT at 3 cards gives 0.158, and 0.158 − 0.1 = 0.058.
	/// </summary>
	public float GetNextPCTTIncrease(PerkActivator perk, Card.ECardRarity rarity, Card.ECardPerkSlot slot){
		int numCardsMaxPerk = GetNumCardsRequiredToMaxPerk (rarity, slot);
		int numCardsFused = GetNumCardsUsedToUpgradePerk (perk, rarity, slot);
		float nextPCTT = GetPCTT (rarity, slot, numCardsFused + 1);
		return (float)Math.Round((nextPCTT - (perk.CurrentProbability / 100)),3, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// The push and pop pairing of the overlay follows the same rule as in FuseCard.
	/// </summary>
	public void RecycleDuplicateCard(Card duplicate, Action action = null){
		if(action != null)
			ConnectingUI.Instance.Push ();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "recycle_duplicate_card";
		command.args.Add("duplicate", duplicate.PersistenceId);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) => {
			if(action != null)
				ConnectingUI.Instance.Pop ();
			
			Debug.Log ("Server  response: " + response);
			JArray responseArray = response as JArray;
			JObject resp = responseArray [0] ["resp"] as JObject;

			// Each reward section is read as a loose dictionary; the null check skips a section
			// that deserializes to null, so the other rewards are still granted.
			Dictionary< string, object > addedNeutralMaterials = JsonConvert.DeserializeObject< Dictionary< string, object > >(((object) resp["added_neutral_materials"]).ToString());
			if(addedNeutralMaterials != null){
				string neutralMaterialId = addedNeutralMaterials["material"].ToString();
				int neutralMaterialAmount = Convert.ToInt32(addedNeutralMaterials["amount"].ToString());
				GiveMaterialReward(neutralMaterialId, neutralMaterialAmount);
			}

			Dictionary< string, object > addedElementalMaterials = JsonConvert.DeserializeObject< Dictionary< string, object > >(((object) resp["added_elemental_materials"]).ToString());
			if(addedElementalMaterials != null){
				string elementalMaterialId = addedElementalMaterials["material"].ToString();
				int elementalMaterialAmount = Convert.ToInt32(addedElementalMaterials["amount"].ToString());
				GiveMaterialReward(elementalMaterialId, elementalMaterialAmount);
			}

			Dictionary< string, object > addedElementalFeederCards = JsonConvert.DeserializeObject< Dictionary< string, object > >(((object) resp["added_elemental_feeder_cards"]).ToString());
			if(addedElementalFeederCards != null){
				string feederCardId = addedElementalFeederCards["feeder_card"].ToString();
				int feederCardAmount = Convert.ToInt32(addedElementalFeederCards["amount"]);
				GiveFeederCardReward(feederCardId, feederCardAmount);
			}

			// Gold is read directly and granted in every case, unlike the three optional sections
			// above.
			int addedGold = (int) resp["added_gold"];
			GiveGoldReward (addedGold);

			// The duplicate is removed only after all rewards have been granted.
			Session.Instance.Player.RemoveCard (duplicate);
			if(action != null)
				action ();
			return true;
		};
		CommandManager.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// A temporary Reward component on the session object is configured, used to grant the reward
	/// once, and then destroyed; the server's amount is passed as baseAmountOffset.
	/// </summary>
	private void GiveMaterialReward(string material_id, int amount){
		Reward reward = Session.Instance.gameObject.AddComponent<Reward>();
		reward.rewardType = Reward.RewardType.CraftingMaterial;
		reward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial> (material_id);
		reward.baseAmountOffset = amount;
		reward.GiveReward (RewardsCategory, false, true);
		Destroy(reward);
	}

	/// <summary>
	/// Works the same way as GiveMaterialReward, but uses a RewardContainer sized by quantity.
	/// </summary>
	private void GiveFeederCardReward(string feeder_card_id, int amount){
		FeederCard feederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(feeder_card_id);
		RewardContainer reward = Session.Instance.gameObject.AddComponent<RewardContainer>();
		reward.type = RewardContainerType.FeederCard;
		reward.feederCard = feederCard;
		reward.quantity = amount;
		reward.GiveReward (RewardsCategory, false, null, null, -1);
		Destroy(reward);
	}

	private void GiveGoldReward(int gold){
		Reward reward = Session.Instance.gameObject.AddComponent<Reward>();
		reward.rewardType = Reward.RewardType.Gold;
		reward.baseAmountOffset = gold;
		reward.GiveReward (RewardsCategory, false, true);
		Destroy(reward);
	}

	/// <summary>
	/// Builds preview objects from local tables in a fixed order: neutral material, elemental
	/// material, feeder card, gold. Unlike the getters above, it indexes directly, so a short table
	/// throws instead of returning 0.
	/// </summary>
	public List<GameObject> GetRecycleRewards(Card duplicate){
		List<GameObject> rewardGameObjects = new List<GameObject> ();
		RecyclingRewards rewardAmounts = recyclingRewards [(int)duplicate.CardRarity];

		CraftingMaterial mat = materialsForRecycling [(int)duplicate.CardRarity].materials [0];
		GameObject neutralMat = RewardCollection.CreateMaterialGO (mat, true, true, rewardAmounts.neutralMaterials);
		rewardGameObjects.Add (neutralMat);

		mat = materialsForRecycling [(int)duplicate.CardRarity].materials [(int)duplicate.CardElement];
		GameObject elementMat = RewardCollection.CreateMaterialGO (mat, true, true, rewardAmounts.elementalMaterials);
		rewardGameObjects.Add (elementMat);

		FeederCard feeder = feederCardsForRecycling[(int)duplicate.CardRarity].feederCards [(int)duplicate.CardElement];
		// The feeder card preview always uses the Common rarity, whatever the rarity of the
		// duplicate.
		GameObject feederGO = RewardCollection.CreateFeederCardGO (feeder, true, true, rewardAmounts.elementalFeederCards, Card.ECardRarity.Common);
		rewardGameObjects.Add (feederGO);

		GameObject goldGO = RewardCollection.CreateGenericRewardGO (Reward.RewardType.Gold, true, true, rewardAmounts.gold);
		rewardGameObjects.Add (goldGO);

		return rewardGameObjects;
	}

	public CraftingMaterial GetMaterial(Card.ECardRarity rarity, Card.ECardElement element){
		return materialsForRecycling [(int)rarity].materials [(int)element];
	}


	/// <summary>
	/// Compares percent with percent, with no division by 100. The table is read through the
	/// singleton Instance rather than this object.
	/// </summary>
	public bool PerkMaxedOut(PerkActivator perk, Card.ECardPerkSlot slot){
		float maxPCTTForSlot = SingletonConfig<CardFusion>.Instance.GetMaxPCTTForSlot (slot);
		if(perk.CurrentProbability >= maxPCTTForSlot)
			return true;
		
		return false;
	}

	/// <summary>
	/// A null slot list counts as not maxed. An empty list returns true because the loop never
	/// runs. Each list index is taken as that perk's slot.
	/// </summary>
	public bool CardPerksMaxedOut(Card card){
		if(card.perkSlots == null)
			return false;

		for(int i = 0; i < card.perkSlots.Count; i++){
			if(!PerkMaxedOut(card.perkSlots[i],(Card.ECardPerkSlot)i))
				return false;
		}
		return true;
	}
}
