/*
 * Holds one configured reward of one of six kinds, chosen by type, along with a quantity, and
 * turns it into player inventory, a UI object or a debug string. GiveReward switches on type and
 * hands items to the session player, the received-rewards list and analytics. A random reward set
 * is resolved by building a temporary RewardContainer of a concrete kind from randomRewardId,
 * giving that reward through it, then destroying it. GiveRandomReward does the same in a coroutine
 * so that an on-demand card can load first. LoadConfig and OnBeforeExportConfig convert between
 * rewardId and the object reference for the current type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Newtonsoft.Json;

[Serializable]
public class RewardContainer : ConfigResource
{
	[JsonProperty]
	public RewardContainerType type;

	[JsonProperty]
	public int quantity;

	[JsonProperty]
	public   int weight;

	[JsonProperty]
	public bool maxedOut;

	/// <summary>
	/// Holds the id of the referenced reward object; it is kept in step with the typed reference
	/// fields by OnBeforeExportConfig and LoadConfig.
	/// </summary>
	[JsonProperty]
	string rewardId;

	/// <summary>
	/// Each reference field is tied to the type predicate named in its Inspect attribute, and only
	/// the field that matches type is used by the methods below.
	/// </summary>
	[Inspect("IsBasicReward")]
	public Reward basicReward;
	[Inspect("IsCard")]
	public Card card;
	[Inspect("IsOnDemandCard")]
	public OnDemandCard onDemandCard;
	[Inspect("IsFeederCard")]
	public FeederCard feederCard;
	[Inspect("IsRandomRewardSet")]
	public RandomRewardSet randomRewardSet;
	[Inspect("IsWildcard")]
	public Wildcard wildcard;

	#region Properties

	public bool IsBasicReward()
	{
		return type == RewardContainerType.Reward;
	}
	
	public bool IsCard()
	{
		return type == RewardContainerType.Card;
	}

	public bool IsOnDemandCard()
	{
		return type == RewardContainerType.OnDemandCard;
	}

	public bool IsFeederCard()
	{
		return type == RewardContainerType.FeederCard;
	}

	/// <summary>
	/// MemberwiseClone copies field values, so the copy shares the same Reward, Card and other
	/// referenced objects as the original.
	/// </summary>
	public RewardContainer ShallowCopy()
	{
		return (RewardContainer)MemberwiseClone();
	}

	public bool IsRandomRewardSet()
	{
		return type == RewardContainerType.RandomRewardSet;
	}

	public bool IsWildcard()
	{
		return type == RewardContainerType.Wildcard;
	}

	/// <summary>
	/// Builds a debug string for the current type and writes ??? when the matching reference is
	/// missing.
	/// </summary>
	public override string ToString()
	{
		switch (type)
		{
			case RewardContainerType.Reward:
				if (basicReward)
				{
					if (basicReward.rewardType == Reward.RewardType.CraftingMaterial)
					{
						return string.Format("Basic reward: {0} x {1} {2}", quantity, basicReward.GetReward(), basicReward.craftingMaterial.ToString());
					}
					else
					{
						return string.Format("Basic reward: {0} x {1} {2}", quantity, basicReward.GetReward(), basicReward.ToString());
					}
				}
				else
				{
					return "Basic reward: ???";
				}
			case RewardContainerType.Card:
				if (card)
				{
					return string.Format("Card: {0} {1} {2}", quantity, card.ToString(), maxedOut ? "Maxed out" : string.Empty);
				}
				else
				{
					return string.Format("Card: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
				}
			case RewardContainerType.OnDemandCard:
				if (onDemandCard != null)
				{
					if (onDemandCard.Reference != null)
					{
						return string.Format("OnDemandCard: {0} {1} {2}", quantity, onDemandCard.Reference.ToString(), maxedOut ? "Maxed out" : string.Empty);
					}
					else
					{
						return string.Format("OnDemandCard: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
					}
				}
				else
				{
					return string.Format("OnDemandCard: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
				}
			case RewardContainerType.FeederCard:
				if (feederCard)
				{
					return string.Format("Feeder card: {0} {1}", quantity, feederCard.ToString());
				}
				else
				{
					return string.Format("Feeder card: {0} ???", quantity);
				}
			case RewardContainerType.Wildcard:
				if (wildcard)
				{
					return string.Format("Wildcard: {0} {1}", quantity, wildcard.ToString());
				}
				else
				{
					return string.Format("Wildcard: {0} ???", quantity);
				}
			case RewardContainerType.RandomRewardSet:
				if (randomRewardSet)
				{
					// The amount shown is the container quantity times the set's own Quantity, for
					// example 2 × 3 = 6.
					return string.Format("RandomRewardSet: {0} {1} {2}", quantity * randomRewardSet.Quantity, randomRewardSet.RewardSet.ToString(), randomRewardSet.Rarity.ToString());
				}
				else
				{
					return string.Format("RandomRewardSet: {0} ???", quantity);
				}
			default:
				return this.ToString();
		}
	}

	#endregion

	/// <summary>
	/// Gives this reward to the session player according to type. added_cards must be non-null for
	/// the Card and OnDemandCard paths, because GiveRewardCard searches it.
	/// </summary>
	public void GiveReward(string giver, bool is_purchase = false, List<Card.CardPersistence> added_cards = null, string randomRewardId = null, int quantity_from_server = -1)
	{
		// quantity_from_server as a parameter is to ensure that when multiple objects are added to inventory at once,
		// it doesn't mess up the calculation with the other item loot not existing yet
		int sanitized_quantity = quantity_from_server != -1 ? quantity_from_server : quantity;
		switch (type)
		{
			case RewardContainerType.Reward:
				// With a server count, a single call passes the whole amount. Without one, the
				// reward is given once per unit, so quantity 3 gives three calls.
				if (quantity_from_server != -1)
				{
					basicReward.GiveRewardWithoutNotifyingServer(giver, is_purchase, true, quantity_from_server);
				}
				else
				{
					for (int i = 0; i < quantity; i++)
					{
						basicReward.GiveRewardWithoutNotifyingServer(giver, is_purchase, true);
					}
				}
				break;
			case RewardContainerType.Card:
				GiveRewardCard(card, giver, sanitized_quantity, added_cards);
				break;
			case RewardContainerType.OnDemandCard:
				// An OnDemandCard must already be loaded, because its Card component comes from
				// the loaded reference; otherwise nothing is given.
				if (!onDemandCard.IsLoaded)
				{
					Debug.LogError("OnDemandCard hasn't been loaded - aborting!");
					return;
				}

				var card_ref = onDemandCard.GetReference().GetComponent<Card>();
					GiveRewardCard(card_ref, giver, sanitized_quantity, added_cards);
				break;
			case RewardContainerType.FeederCard:
				Singleton<Session>.Instance.Player.AddFeederCard(feederCard, false, sanitized_quantity);
				Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward(giver, feederCard, sanitized_quantity);
				Analytics.OnGiveFeederCardReward(feederCard, sanitized_quantity, giver);
				break;
			case RewardContainerType.Wildcard:
				Singleton<Session>.Instance.Player.AddWildcard(wildcard, false, sanitized_quantity);
				Singleton<ReceivedRewardsManager>.Instance.AddWildcardReward(giver, wildcard, sanitized_quantity);
				Analytics.OnGiveWildcardReward(wildcard, sanitized_quantity, giver);
				break;
			case RewardContainerType.RandomRewardSet:
				RandomRewardSet.RewardSetType reward_type = randomRewardSet.RewardSet;

				// The temporary Reward and RewardContainer components are added to the Session
				// GameObject and tracked here so they can be destroyed after the reward is given.
				List<MonoBehaviour> cleanup = new List<MonoBehaviour>();

				RewardContainer reward_container = Singleton<Session>.Instance.gameObject.AddComponent<RewardContainer>();
				cleanup.Add(reward_container);

				switch (reward_type)
				{
					case RandomRewardSet.RewardSetType.HeroRune:
					case RandomRewardSet.RewardSetType.HeroCrystal:
					case RandomRewardSet.RewardSetType.EvolutionMaterial:
						Reward reward = Singleton<Session>.Instance.gameObject.AddComponent<Reward>();
						cleanup.Add(reward);
						reward.rewardType = Reward.RewardType.CraftingMaterial;
						reward.craftingMaterial = SingletonConfig<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(randomRewardId);
						// The crafting-material amount per unit comes from the set's Quantity
						// through baseAmountOffset, while the unit count stays sanitized_quantity.
						reward.baseAmountOffset = randomRewardSet.Quantity;
						reward_container.type = RewardContainerType.Reward;
						reward_container.basicReward = reward;
						reward_container.quantity = sanitized_quantity;
						break;
					case RandomRewardSet.RewardSetType.BoosterCard:
						FeederCard booster_card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<FeederCard>(randomRewardId);
						reward_container.type = RewardContainerType.FeederCard;
						reward_container.feederCard = booster_card;
						// Booster cards are given as feeder cards: set Quantity 5 with
						// sanitized_quantity 2 gives a quantity of 10.
						reward_container.quantity = (randomRewardSet.Quantity) * sanitized_quantity;
						break;
					case RandomRewardSet.RewardSetType.BattleCard:
						// On-demand resources are tried first and plain Card resources second; the
						// on-demand record is only initialised here and is not loaded.
						OnDemandConfigResource ocr = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(randomRewardId);
						if (ocr != null)
						{
							OnDemandCard record = new OnDemandCard();
							record.Initialise(ocr.Name, ocr.AssetBundleName, ocr.GUID, ocr.Id, ocr.Type);
							reward_container.type = RewardContainerType.OnDemandCard;
							reward_container.onDemandCard = record;
						}
						else
						{
							Card card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Card>(randomRewardId);
							reward_container.type = RewardContainerType.Card;
							reward_container.card = card;
						}
						reward_container.quantity = (randomRewardSet.Quantity) * sanitized_quantity;
						break;
				}

				// The nested call receives sanitized_quantity as its server count, so inside that
				// call it takes precedence over the quantity set above.
				reward_container.GiveReward(giver, is_purchase, added_cards, randomRewardId, sanitized_quantity);

				// Unity's Destroy takes effect at the end of the frame, after the nested
				// GiveReward has already run.
				cleanup.ForEach(x => Destroy(x));
				break;
		}
	}

	/// <summary>
	/// Adds one copy per unit. For each copy it finds a server-side persistence record whose
	/// configId matches the card and removes it from added_cards, so two copies use up two matching
	/// records. If no record is left, that copy logs an error and is skipped. Analytics still
	/// reports the full quantity.
	/// </summary>
	public static void GiveRewardCard(Card card, string giver, int quantity, List<Card.CardPersistence> added_cards)
	{
		for (int i = 0; i < quantity; i++)
		{

			Card.CardPersistence card_persistence = added_cards.Find(x => x.configId == card.Id);

			if (card_persistence != null)
			{
				Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, card_persistence);
				Singleton<ReceivedRewardsManager>.Instance.AddCardReward(giver, card);
				added_cards.Remove(card_persistence);
			}
			else
			{
				Debug.LogError("Card hasn't been added server side - aborting!");
			}
		}
		Analytics.OnGiveCardReward(card, quantity, giver);
	}

	/// <summary>
	/// Adds a single card only when added_cards holds a matching persistence record, and removes
	/// that record. It does not add to the received-rewards list or report to analytics.
	/// </summary>
	public static void GiveSRCard(Card card, List<Card.CardPersistence> added_cards)
	{
		Card.CardPersistence card_persistence = added_cards.Find(x => x.configId == card.Id);

		if (card_persistence != null)
		{
			Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, card_persistence);
			added_cards.Remove(card_persistence);
		}
		else
		{
			Debug.LogError("Card hasn't been added server side - aborting!");
			return;
		}
	}

	/// <summary>
	/// Works like the RandomRewardSet branch of GiveReward but runs as a coroutine, so an on-demand
	/// battle card can be loaded before it is given. Must be started as a coroutine, because it
	/// yields.
	/// </summary>
	public IEnumerator GiveRandomReward(string giver, bool is_purchase = false, List<Card.CardPersistence> added_cards = null, string randomRewardId = null, int quantity_from_server = -1)
	{
		// quantity_from_server as a parameter is to ensure that when multiple objects are added to inventory at once,
		// it doesn't mess up the calculation with the other item loot not existing yet
		int sanitized_quantity = quantity_from_server != -1 ? quantity_from_server : quantity;
		// Stops before any temporary component is created, so there is nothing to clean up.
		if (!IsRandomRewardSet())
		{
			Debug.LogError("Trying to give a random reward but this is a " + type + " reward");
			yield break;
		}

		bool giveReward = true;

		RandomRewardSet.RewardSetType reward_type = randomRewardSet.RewardSet;

		List<MonoBehaviour> cleanup = new List<MonoBehaviour>();

		RewardContainer reward_container = Singleton<Session>.Instance.gameObject.AddComponent<RewardContainer>();
		cleanup.Add(reward_container);

		switch (reward_type)
		{
			case RandomRewardSet.RewardSetType.HeroRune:
			case RandomRewardSet.RewardSetType.HeroCrystal:
			case RandomRewardSet.RewardSetType.EvolutionMaterial:
				Reward reward = Singleton<Session>.Instance.gameObject.AddComponent<Reward>();
				cleanup.Add(reward);
				reward.rewardType = Reward.RewardType.CraftingMaterial;
				reward.craftingMaterial = SingletonConfig<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(randomRewardId);
				reward.baseAmountOffset = randomRewardSet.Quantity;
				reward_container.type = RewardContainerType.Reward;
				reward_container.basicReward = reward;
				reward_container.quantity = sanitized_quantity;
				break;
			case RandomRewardSet.RewardSetType.BoosterCard:
				FeederCard booster_card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<FeederCard>(randomRewardId);
				reward_container.type = RewardContainerType.FeederCard;
				reward_container.feederCard = booster_card;
				reward_container.quantity  = randomRewardSet.Quantity * sanitized_quantity;
				break;
			case RandomRewardSet.RewardSetType.BattleCard:
				// A plain Card resource is tried first; the on-demand lookup and its load run only
				// when no plain Card is found.
				Card card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Card>(randomRewardId);
				if (card != null)
				{
					reward_container.type = RewardContainerType.Card;
					reward_container.card = card;
				}
				else
				{
					OnDemandConfigResource ocr = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(randomRewardId);
					if (ocr != null)
					{
						OnDemandCard record = new OnDemandCard();
						record.Initialise(ocr.Name, ocr.AssetBundleName, ocr.GUID, ocr.Id, ocr.Type);
						reward_container.type = RewardContainerType.OnDemandCard;
						reward_container.onDemandCard = record;
						// Waits for the on-demand card to load, so that GiveReward's IsLoaded
						// check passes.
						yield return reward_container.onDemandCard.Load(this);
					}
					else
					{
						// When neither lookup finds the card, nothing is given, but the temporary
						// components are still destroyed.
						giveReward = false;
					}
				}
				reward_container.quantity = randomRewardSet.Quantity * sanitized_quantity;
				break;
		}

		if (giveReward)
			reward_container.GiveReward(giver, is_purchase, added_cards, randomRewardId);

		cleanup.ForEach(x => Destroy(x));
	}

	/// <summary>
	/// Builds the UI object for this reward, or returns null when the referenced object is missing
	/// or an on-demand card is not loaded. disable_on_click makes the result non-interactive: it
	/// disables the preview button, removes the EventTrigger and, for feeder cards, clears button
	/// click listeners.
	/// </summary>
	public GameObject CreateRewardGO(bool disable_on_click = false, bool large = false)
	{
		GameObject ret = null;
		switch (type)
		{
			case RewardContainerType.Reward:
				Reward rewardReference = basicReward;
				if (rewardReference == null)
				{
					return null;
				}
				if (rewardReference.rewardType == Reward.RewardType.CraftingMaterial)
				{
					// The amount shown is quantity times baseAmountOffset, for example 2 × 50 =
					// 100.
					ret = RewardCollection.CreateMaterialGO(rewardReference.craftingMaterial, large, true, quantity * rewardReference.baseAmountOffset);
				}
				else if (rewardReference.rewardType == Reward.RewardType.VIPTime)
				{
					ret = RewardCollection.CreateVIPTimeItemGO(large, true, quantity * rewardReference.baseAmountOffset);
				}
				else
				{
					ret = RewardCollection.CreateGenericRewardGO(rewardReference.rewardType, large, true, quantity * rewardReference.baseAmountOffset);
				}
			
				if (ret && disable_on_click)
				{
					PreviewableRewardUI previewableReward = ret.GetComponent<PreviewableRewardUI>();
					if (previewableReward && previewableReward.button)
					{
						previewableReward.button.enabled = false;
					}
				}
				break;
			case RewardContainerType.Card:
				ret = RewardCollection.CreateCardGO(card, card.CardRarity, large, true, quantity);
				if (ret && disable_on_click)
				{
					Destroy(ret.GetComponent<EventTrigger>());
				}
				break;
			case RewardContainerType.OnDemandCard:
				if (!onDemandCard.IsLoaded)
				{
					Debug.LogError("OnDemandCard hasn't been loaded - aborting!");
					return null;
				}

				var card_ref = onDemandCard.GetReference().GetComponent<Card>();
				if (card_ref == null)
				{
					return null;
				}

				ret = RewardCollection.CreateCardGO(card_ref, card_ref.CardRarity, large, true, quantity);
				if (ret && disable_on_click)
				{
					Destroy(ret.GetComponent<EventTrigger>());
				}
				break;
			case RewardContainerType.FeederCard:
				FeederCard feeder_card = feederCard;
				if (feeder_card == null)
				{
					return null;
				}
				ret = RewardCollection.CreateFeederCardGO(feeder_card, large, true, quantity);
				if (ret && disable_on_click)
				{
					Destroy(ret.GetComponent<EventTrigger>());
					Button button = ret.GetComponentInChildren<Button>();
					if (button)
					{
						button.onClick.RemoveAllListeners();
					}
				}
				break;
			case RewardContainerType.Wildcard:
				Wildcard wildcard_ref = wildcard;
				if (wildcard_ref == null)
				{
					return null;
				}
				ret = RewardCollection.CreateWildcardGO(wildcard_ref, large, true, quantity);
				if (ret && disable_on_click)
				{
					Destroy(ret.GetComponent<EventTrigger>());
				}
				break;
			case RewardContainerType.RandomRewardSet:
				RandomRewardSet.RewardSetType reward_type = randomRewardSet.RewardSet;
				switch (reward_type)
				{
					case RandomRewardSet.RewardSetType.HeroRune:
					case RandomRewardSet.RewardSetType.HeroCrystal:
					case RandomRewardSet.RewardSetType.EvolutionMaterial:
						// Random sets show a generic item with no concrete resource. The set type
						// is cast to CraftingMaterial.MaterialType by its numeric value, and the
						// count is quantity times the set's Quantity.
						ret = RewardCollection.CreateMaterialGO(null, quantity * randomRewardSet.Quantity, (CraftingMaterial.MaterialType)reward_type, randomRewardSet.name, true, large, true, randomRewardSet.Rarity, null);
						if (ret && disable_on_click)
						{
							PreviewableRewardUI previewableReward = ret.GetComponent<PreviewableRewardUI>();
							if (previewableReward && previewableReward.button)
							{
								previewableReward.button.enabled = false;
							}
						}
						break;
					case RandomRewardSet.RewardSetType.BoosterCard:
						ret = RewardCollection.CreateFeederCardGO(null, randomRewardSet.Rarity, large, true, randomRewardSet.Quantity * quantity);
						if (ret && disable_on_click)
						{
							Destroy(ret.GetComponent<EventTrigger>());
							Button button = ret.GetComponentInChildren<Button>();
							if (button)
							{
								button.onClick.RemoveAllListeners();
							}
						}
						break;
					case RandomRewardSet.RewardSetType.BattleCard:
						ret = RewardCollection.CreateCardGO(null, randomRewardSet.Rarity, large, true, randomRewardSet.Quantity * quantity);
						if (ret && disable_on_click)
						{
							Destroy(ret.GetComponent<EventTrigger>());
						}
						break;
				}
				break;
		}


		return ret;
	}

	#region Configuration
	/// <summary>
	/// Writes the current reference's Id into rewardId before base export, so that the exported
	/// rewardId matches the reference for the current type. A missing reference leaves rewardId
	/// unchanged and logs an error.
	/// </summary>
	public override void OnBeforeExportConfig()
	{
		switch (type)
		{
			case RewardContainerType.Reward:
				if (basicReward != null)
				{
					rewardId = basicReward.Id;
				}
				else
				{
					Debug.LogError("Reward container " + Id + " doesn't define a basic reward");
				}
				break;
			case RewardContainerType.Card:
				if (card != null)
				{
					rewardId = card.Id;
				}
				else
				{
					Debug.LogError("Reward container " + Id + " doesn't define a card");
				}
				break;
			case RewardContainerType.OnDemandCard:
				if (onDemandCard != null)
				{
					rewardId = onDemandCard.Id;
				}
				else
				{
					Debug.LogError("Reward container " + Id + " doesn't define an OnDemandCard");
				}
				break;
			case RewardContainerType.FeederCard:
				if (feederCard != null)
				{
					rewardId = feederCard.Id;
				}
				else
				{
					Debug.LogError("Reward container " + Id + " doesn't define a feeder card", this);
				}
				break;
			case RewardContainerType.RandomRewardSet:
				rewardId = randomRewardSet.Id;
				break;
			case RewardContainerType.Wildcard:
				rewardId = wildcard.Id;
				break;
		}
		base.OnBeforeExportConfig();
	}
	
	/// <summary>
	/// base.LoadConfig runs first so that the switch uses the loaded type and rewardId. For the
	/// current type, the matching reference is then resolved from rewardId, or an error is logged
	/// when the lookup fails.
	/// </summary>
	public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		switch (type)
		{
			case RewardContainerType.Reward:
				basicReward = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Reward>(rewardId);
				if (basicReward == null)
				{
					Debug.LogError("Failed to find Reward with ID " + rewardId);
				}
				break;
			case RewardContainerType.Card:
				card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Card>(rewardId);
				if (card == null)
				{
					Debug.LogError("Failed to find Card with ID " + rewardId);
				}
				break;
			case RewardContainerType.OnDemandCard:
				// Builds an unloaded OnDemandCard record from the on-demand resource metadata; it
				// must be loaded before GiveReward or CreateRewardGO can use it.
				OnDemandConfigResource rewardReference = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(rewardId);
				if (rewardReference != null)
				{
					onDemandCard = new OnDemandCard();
					onDemandCard.Initialise(rewardReference.Name, rewardReference.AssetBundleName, rewardReference.GUID, rewardReference.Id, rewardReference.Type);
				}
				else
				{
					Debug.LogError("Failed to find Card with ID " + rewardId);
				}
				break;
			case RewardContainerType.FeederCard:
				feederCard = SingletonConfig<ConfigResourceManager>.Instance.GetResource<FeederCard>(rewardId);
				if (feederCard == null)
				{
					Debug.LogError("Failed to find FeederCard with ID " + rewardId);
				}
				break;
			case RewardContainerType.RandomRewardSet:
				randomRewardSet = SingletonConfig<ConfigResourceManager>.Instance.GetResource<RandomRewardSet>(rewardId);
				if (randomRewardSet == null)
				{
					Debug.LogError("Failed to find RandomRewardSet with ID " + rewardId);
				}
				break;
			case RewardContainerType.Wildcard:
				wildcard = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Wildcard>(rewardId);
				if (wildcard == null)
				{
					Debug.LogError("Failed to find Wildcard with ID " + rewardId);
				}
				break;
		}
	}
	#endregion
}
