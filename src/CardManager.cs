/*
 * Holds the card configuration singleton: art, tint and VFX tables indexed by card enum values,
 * status-effect rule lists, resale and evolution numbers, and the lookups that read them. Several
 * per-enum lists go to and from JSON through a converter keyed by enum value. Awake builds the
 * status-effect immunity dictionary and loads the wildcards, so the immunity and wildcard queries
 * depend on it having run. Two level helpers convert between an evolution stage plus level and one
 * running level, using totalLevels. Deck changes are sent as queued server commands, and the
 * server response updates the archetype.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;
using static Card;

[AdvancedInspector]
public class CardManager : SingletonConfig<CardManager>
{
	/// <summary>
	/// Per-rarity colours and the element border sprite; CardGraphics keeps one of these per
	/// ECardRarity value.
	/// </summary>
	[System.Serializable]
	public class CardRarityStuff
	{
		public Sprite ElementBorder;
		public Color ElementBGTint;
		public Color BorderTint;
		public Color CardBorderTint;
		public Color StarBaseTint;
		public Color BaseTint;
		public Color BannerBGTint;
	}
	[System.Serializable]
	public class CardGraphics
	{
		/// <summary>
		/// One speed border sprite per Archetype.Class value.
		/// </summary>
		[Collection(typeof(Archetype.Class))]
		public Sprite[] SpeedBorder;
		public Sprite InfoBG;
		[Collection(typeof(ECardRarity))]
		public List<CardRarityStuff> RarityGraphics;
		public Sprite Banner;
		public Sprite Corner;
		public Sprite Tip;
		public Sprite SSRBorder;
	}
	[System.Serializable]
	public class ElementalSprites
	{
		public CardManager.CardGraphics CardGraphics;
		public Sprite ElementIcon;
		public Sprite CombatElementIcon;
		public Sprite SpeedPip;
		public Sprite ActionTitleBar;
		public Color dungeonInfoColor;
		public Color dungeonInfoColorDark;
		public Color feederBorderTint;
		public Color feederTitleTint;
		public Color feederRarityTint;
		public Color feederGlowTint;
		public Color cardBorderTint;
		public Color talentBGTint;
		public Color talentIconTint;
		public Material feederCardMaterial;
		public Sprite Banner;
		public Sprite SubBanner;
		public Sprite BragEmblem;
	}


	/// <summary>
	/// Number of levels in each evolution stage, indexed by ECardEvolutionLevels.
	/// GetComputedCardLevel and GetCorrectLevelsFromComputedLevel sum these entries to move between
	/// stage-plus-level and a running level.
	/// </summary>
	[Collection(typeof(ECardEvolutionLevels))]
	[JsonProperty][JsonConverter(typeof(ListToDictionaryConverter<ECardEvolutionLevels, int>))]
	public List<int> totalLevels;

	[Inspect][Group("Graphics")]
	public Sprite NoCardSpeedPip;
	
	/// <summary>
	/// Indexed by (int)ECardTypeIcon in GetCardTypeIcon, so the array must have an entry for each
	/// icon value. CardTypeBase, CardTypeTint and CardTypeTintAlt below are read the same way.
	/// </summary>
	[Inspect][Group("Graphics")][Collection(typeof(ECardTypeIcon))]
	public Sprite[] CardTypeGraphics;

	[Inspect][Group("Graphics")][Collection(typeof(ECardTypeIcon))]
	public Sprite[] CardTypeBase;

	[Inspect][Group("Graphics")][Collection(typeof(ECardTypeIcon))]
	public Color[] CardTypeTint;

	[Inspect][Group("Graphics")][Collection(typeof(ECardTypeIcon))]
	public Color[] CardTypeTintAlt;

	[Inspect][Group("Graphics")][Collection(typeof(ECardRarity))]
	public List<Sprite> rarityIcons;
	[Inspect][Group("Graphics")][Collection(typeof(ECardEvolutionLevels))]
	public List<Sprite> evolutionIcons;

	[Inspect]
	[Group("Graphics")]
	[Collection(typeof(ECardElement))]
	public List<BHHCardComponentInfo> BHHCardComponents;

	[Inspect][Group("Graphics")]
	public List<CardBorderComponents> CardRarityGraphics;

	[Inspect][Group("Graphics")][Collection(typeof(ECardRarity))]
	public Color[] RarityTextColors;

	[Inspect][Group("Status Effects")][Collection(typeof(ECardEffect))]
	public Sprite[] PerkIcons;

	[System.Serializable]
	public class PerkEffect
	{
		public List<ECardRarity> validRarities;
		public OnDemandGameObject standardEffect;
		[Collection(typeof(ECardElement))]
		public OnDemandGameObject[] elementalVariants;

		/// <summary>
		/// Builds an editor label in the form "[R1/R2] prefabName (ELEMENT/ELEMENT)". The rarity
		/// bracket is left out when the filter is empty. The element list names only the slots
		/// whose variant is set and resolves.
		/// </summary>
		public override string ToString()
		{
			string result = string.Empty;

			if (validRarities != null && validRarities.Count > 0)
			{
				result += "[";
				for (int i = 0; i < validRarities.Count; i++)
				{
					if (i > 0)
						result += "/";

					result += validRarities[i].ToString();
				}
				result += "] ";
			}

			if (standardEffect != null && standardEffect.Reference)
				result += standardEffect.Reference.name;

			if (elementalVariants != null)
			{
				result += " (";
				bool first = true;
				for (int i = 0; i < elementalVariants.Length; i++)
				{
					if (!elementalVariants[i].IsNull && elementalVariants[i].Reference)
					{
						if (!first)
							result += "/";
						first = false;
						// The slot index is cast back to ECardElement, so the order of
						// elementalVariants must follow the enum order.
						result += string.Format("{0}", (ECardElement)i).ToUpper();
					}
				}
				result += ")";
			}
			return result;
		}
	}
	[System.Serializable]
	public class PerkEffects
	{
		public List<PerkEffect> effects;

		public override string ToString()
		{
			string result = string.Empty;

			if (effects != null)
			{
				for (int i = 0; i < effects.Count; i++)
				{
					result += effects[i].ToString();
					result += " ";
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Indexed by (int)ECardEffect in GetStatusEffectPrefab. FormerlySerializedAs keeps data that
	/// Unity serialized under the name StatusEffects.
	/// </summary>
	[Inspect][Group("Status Effects")]
	[Collection(typeof(ECardEffect))]
	[FormerlySerializedAs("StatusEffects")]
	public PerkEffects[] StatusEffectVFX;

	/// <summary>
	/// Used by GetStatusEffectPrefab for HealBase effects that carry no status effect type.
	/// </summary>
	[Inspect][Group("Status Effects")]
	public PerkEffects HealVFX;

	[Inspect][Group("Graphics")][Collection(typeof(EBuffDirection))]
	public Sprite[] BuffDirectionIcons;

	[Inspect][Group("Graphics")][Collection(typeof(ECardElement))]
	public ElementalSprites[] ElementSprites;

	[Inspect][Group("Graphics")]
	public Sprite MultiTargetEnemyIcon;
	[Inspect][Group("Graphics")]
	public Sprite MultiTargetFriendlyIcon;
	[Inspect][Group("Graphics")]
	public Sprite RandomTargetEnemyIcon;
	[Inspect][Group("Graphics")]
	public Sprite RandomTargetFriendlyIcon;
	[Inspect][Group("Graphics")]
	public Sprite SingleTargetIcon;

	Dictionary<string, Sprite> HealthModifierIconsLookup = null;

	[System.Serializable]
	public class EvolutionStatIncrease
	{
		public string evolutionStatIncreaseCategory;
		public int minStatIncrease;
		public int maxStatIncrease;
	}

	[System.Serializable]
	public class StatusEffectImmunityList
	{
		public List<Card.ECardEffect> ImmuneTo;

		public override string ToString()
		{
			string immunities = string.Empty;
			foreach (var immunity in ImmuneTo)
			{
				if (immunities != string.Empty)
					immunities += ", ";
				immunities += immunity.ToString().ToUpper();
			}
			// An empty list prints as "Immune to: Nothing".
			if (immunities == string.Empty)
				immunities = "Nothing";
			return "Immune to: " + immunities;
		}
	}
	[Inspect][Group("Status Effects")][Collection(typeof(ECardElement))]
	public StatusEffectImmunityList[] ElementalImmunities;

	[System.Serializable]
	public class StatusEffectImmunityPair
	{
		public Card.ECardEffect ActiveEffect;
		public List<Card.ECardEffect> ImmuneTo;

		public StatusEffectImmunityPair()
		{
			ImmuneTo = new List<ECardEffect>();
		}

		public override string ToString()
		{
			string immunities = string.Empty;
			foreach (var immunity in ImmuneTo)
			{
				if (immunities != string.Empty)
					immunities += ", ";
				immunities += immunity.ToString().ToUpper();
			}
			return ActiveEffect.ToString().ToUpper() + " Immune to: " + immunities;
		}
	}
	[Inspect][Group("Status Effects")]
	public StatusEffectImmunityPair[] StatusEffectImmunities;
	/// <summary>
	/// Built in Awake from StatusEffectImmunities, keyed by ActiveEffect. Dictionary.Add throws if
	/// two pairs share the same ActiveEffect.
	/// </summary>
	Dictionary<Card.ECardEffect, List<Card.ECardEffect>> StatusEffectImmunitiesLookup;

	[System.Serializable]
	public class StatusEffectTerminateData
	{
		public ETriggerType TriggerType;
		/// <summary>
		/// The inspector shows each incoming field only when its predicate method, named in the
		/// Inspect attribute, matches TriggerType.
		/// </summary>
		[Inspect("IsElemental")] public Card.ECardElement IncomingElementalDamage;
		[Inspect("IsEffect")] public Card.ECardEffect IncomingEffect;
		[Inspect("IsEvent")] public CardEffectBase.EEffectEvent IncomingEvent;
		public List<Item> EffectsToTerminate;

		private bool IsElemental() => TriggerType == ETriggerType.ElementType;
		private bool IsEffect() => TriggerType == ETriggerType.EffectType;
		private bool IsEvent() => TriggerType == ETriggerType.EventType;

		[System.Serializable]
		public class Item
		{
			public Card.ECardEffect EffectType;
			public EStatusEffectDestroyMode DestroyMode;
			public string TextTag;
			public AudioClip SoundEffect;

			public override string ToString()
			{
				return string.Format("{0} ({1}) [{2}]", EffectType.ToString().ToUpper(), DestroyMode, TextTag);
			}
		}

		public enum ETriggerType
		{
			ElementType,
			EffectType,
			EventType
		}

		public StatusEffectTerminateData()
		{
			EffectsToTerminate = new List<Item>();
		}

		public override string ToString()
		{
			string effects = string.Empty;
			foreach (var item in EffectsToTerminate)
			{
				if (effects != string.Empty)
					effects += ", ";
				effects += item.ToString();
			}

			switch (TriggerType)
			{
				case ETriggerType.ElementType:
					return string.Format("{0} Damage Teminates: {1}", IncomingElementalDamage.ToString().ToUpper(), effects);

				case ETriggerType.EffectType:
					return string.Format("{0} Teminates: {1}", IncomingEffect.ToString().ToUpper(), effects);

				case ETriggerType.EventType:
					return string.Format("{0} Teminates: {1}", IncomingEvent.ToString().ToUpper(), effects);
			}

			// Reached only if TriggerType holds a value outside the three named cases.
			return string.Format("*UNKNOWN* Terminates: {0}", effects);
		}
	};
	[Inspect][Group("Status Effects")]
	public StatusEffectTerminateData[] StatusEffectTerminators;

	[Tooltip("Things that will be cured/resisted when type is set to All")]
	[JsonProperty("curableEffects")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> CurableEffects;
	[Tooltip("Things that will be cured/resisted when type is set to DoT")]
	[JsonProperty("damageOverTimeEffects")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> DamageOverTimeEffects;
	[Tooltip("Things that will be cured/resisted when type is set to DeBuff")]
	[JsonProperty("deBuffEffects")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> DeBuffEffects;
	[Tooltip("Things that will be cured/resisted when type is set to Weakening")]
	[JsonProperty("weakeningEffects")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> WeakeningEffects;

	/// <summary>
	/// The lists from here to HideActivationText are plain membership sets of effect types. IsDoT,
	/// IsDeBuff and IsWeakening check the cure category lists above.
	/// </summary>
	[JsonProperty("notBlockedByShields")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> NotBlockedByShields;

	[JsonProperty("dontTerminateSelf")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> DontTerminateSelf;

	[JsonProperty("hideActivationText")]
	[Inspect][Group("Status Effects")]
	public List<Card.ECardEffect> HideActivationText;

	[JsonProperty("standardWeaknessPercentage")]
	public float StandardWeaknessPercentage;

	[JsonProperty("standardResistancePercentage")]
	public float StandardResistancePercentage;

	[JsonProperty("standardCriticalPercentage")]
	public float StandardCriticalPercentage;

	[JsonProperty("standardShieldBreakPercentage")]
	public float StandardShieldBreakPercentage;

	[JsonProperty]
	[Inspect][Group("Resale")]
	public int minResaleMaterialsPercentage;
	[JsonProperty]
	[Inspect][Group("Resale")]
	public int maxResaleMaterialsPercentage;
	[JsonProperty]
	[Inspect][Group("Resale")]
	public int resaleXPCardPercentage;
	[JsonProperty]
	[Inspect][Group("Resale")]
	public int resaleEvoMaterialPercentage;
	/// <summary>
	/// One weight per ECardRarity value.
	/// </summary>
	[Collection(typeof(ECardRarity))]
	public List<float> evolutionMaterialStatIncreaseWeights;
	public List<EvolutionStatIncrease> evolutionStatIncreaseValues;
	[Collection(typeof(ECardRarity))]
	[JsonProperty]
	[JsonConverter(typeof(ListToDictionaryConverter<ECardRarity, int>))]
	[Inspect][Group("Resale")]
	public List<int> resaleGemAmount;
	[Collection(typeof(ECardRarity))]
	[JsonProperty]
	[JsonConverter(typeof(ListToDictionaryConverter<ECardRarity, int>))]
	[Inspect][Group("Resale")]
	public List<int> resaleFragmentAmount;
	[JsonProperty("matchingCardElementFeederScalar")]
	public float MatchingCardElementFeederScalar;

	[JsonProperty]
	public int archetypeLevelToEquipLegendary;

	//Num perk slots determined by card rarity
	[Collection(typeof(ECardRarity))]
	[JsonProperty]
	[JsonConverter(typeof(ListToDictionaryConverter<ECardRarity, int>))]
	public List<int> numPerkSlotsByRarity;

	/// <summary>
	/// Turns an evolution stage and a level within it into one running level. It sums the level
	/// counts of all earlier stages, then adds the level, capped at that stage's count minus one.
	/// Example with totalLevels [10, 20, …]: evoLevel 1, level 5 gives 10 + 5 = 15; level 25 gives
	/// 10 + 19 = 29. An evoLevel of -1 is logged and returns level unchanged. Without an instance
	/// or totalLevels, the raw level is also returned.
	/// </summary>
	public static int GetComputedCardLevel(int evoLevel, int level)
	{
		if (evoLevel == -1)
		{
			Debug.LogError("Computing card level with evo level of -1");
			return level;
		}
		List<int> EvoLevels = null;
		if (CardManager.Instance != null)
		{
			EvoLevels = CardManager.Instance.totalLevels;
		}
		// Result should be austere if we don't have levels
		if (EvoLevels == null)
		{
			return level;
		}

		// Our computed level is equal to the total fram all levels up until, but not including this level, added to this level
		int computedLevel = 0;
		for (int i = 0; i <= (evoLevel - 1); i++)
		{
			computedLevel += EvoLevels[i];
		}
		// evoLevel must be a valid index into totalLevels here; only -1 is guarded above.
		if (level >= EvoLevels[evoLevel])
		{
			computedLevel += (EvoLevels[evoLevel] - 1);
		}
		else
		{
			computedLevel += level;
		}
		return computedLevel;
	}

	/// <summary>
	/// Splits a running level back into stage and level. It adds stage counts until the sum reaches
	/// computedLevel, reading at most five entries. Example with [10, 20, 30, 40, 50]: 15 stops
	/// after two stages (sum 30, previous 10), giving evoLevel 1, level 15 - 10 - 1 = 4. 30 gives
	/// evoLevel 1, level 0, because it equals the sum. 0 gives 0 and 0. Anything above the
	/// five-stage sum also falls back to 0 and 0.
	/// </summary>
	public void GetCorrectLevelsFromComputedLevel(int computedLevel, ref int evoLevel, ref int level)
	{
		int totalLevel = 0;
		int lastTotalLevel = 0;
		int levelIndex = 0;
		while (totalLevel < computedLevel && levelIndex <= 4)
		{
			lastTotalLevel = totalLevel;
			totalLevel += this.totalLevels[levelIndex];
			++levelIndex;
		}

		if (computedLevel <= totalLevel)
		{
			evoLevel = levelIndex == 0 ? levelIndex : levelIndex - 1;
			level = computedLevel - lastTotalLevel;
			if (computedLevel == totalLevel)
			{
				level = 0;
			}
			else if (totalLevel > 0)
			{
				level = level - 1;
			}
		}
		else
		{
			evoLevel = 0;
			level = 0;
		}
	}

	/// <summary>
	/// Chooses the VFX prefab for an effect. Status effects use StatusEffectVFX at the effect's
	/// enum index; a HealBase with no status type uses HealVFX. Returns null when neither applies.
	/// </summary>
	public OnDemandGameObject GetStatusEffectPrefab(CardEffectBase effect)
	{
		List<PerkEffect> effectList = null;

		if (effect.StatusEffectType != ECardEffect.None)
			effectList = StatusEffectVFX[(int)effect.StatusEffectType].effects;
		else
		{
			HealBase healEffect = effect as HealBase;
			if (healEffect)
				effectList = HealVFX.effects;
		}

		if (effectList != null)
		{
			// Only an entry skipped by the rarity filter moves the loop on. The first entry that
			// is not skipped always returns, with its elemental variant if that is set, or else
			// its standard prefab.
			for (int i = 0; i < effectList.Count; i++)
			{
				// The card is looked up through the parent hierarchy first and falls back to
				// effect.Card. Without a card, the rarity filter and elemental lookup are skipped
				// and the first entry's standard prefab is returned.
				Card card = effect.GetComponentInParent<Card>();
				if (card == null)
				{
					card = effect.Card;
				}

				// See if the card is set up for this rarity (if it has validRarities)
				if (card != null)
				{
					if (effectList[i].validRarities != null && effectList[i].validRarities.Count > 0 && !effectList[i].validRarities.Contains(card.CardRarity))
						continue;

					// First see if there is an elemental variant
					for (int ele = 0; ele < effectList[i].elementalVariants.Length; ele++)
					{
						if (ele == (int)card.CardElement)
							if (!effectList[i].elementalVariants[ele].IsNull)
								return effectList[i].elementalVariants[ele];
					}
				}

				// Return the standard variant not the elemental one
				return effectList[i].standardEffect;
			}
		}
		return null;
	}

	/// <summary>
	/// Cached after the first successful Resources.Load. While the load returns null, every access
	/// tries again.
	/// </summary>
	static Material feederCardDesaturationMaterial = null;

	public static Material FeederCardDesaturationMaterial
	{
		get
		{
			if (feederCardDesaturationMaterial == null)
			{
				feederCardDesaturationMaterial = Resources.Load<Material>("ColourRamp_Desat");
			}
			return feederCardDesaturationMaterial;
		}

	}

	protected override void Awake()
	{
		base.Awake();

		// Must be built before HasStatusEffectImmunity is called. That method uses this dictionary
		// without a null check.
		StatusEffectImmunitiesLookup = new Dictionary<ECardEffect, List<ECardEffect>>();
		foreach (var pair in StatusEffectImmunities)
		{
			StatusEffectImmunitiesLookup.Add(pair.ActiveEffect, pair.ImmuneTo);
		}

		//Load all the wildcards
		if (ConfigResourceManager.Instance)
			Wildcards = ConfigResourceManager.Instance.GetResources<Wildcard>();
	}

	/// <summary>
	/// Null until ResetHeroDeckCards runs, so call that before AddHeroDeckCards or AddHeroDeckCard.
	/// </summary>
	public List<Card> HeroDeckCards { get; set; }

	public List<Wildcard> Wildcards { get; set; }

	public void ResetHeroDeckCards()
	{
		HeroDeckCards = new List<Card>();
	}

	public void AddHeroDeckCards(List<Card> cards)
	{
		HeroDeckCards.AddRange(cards);
	}

	public void AddHeroDeckCard(Card c)
	{
		HeroDeckCards.Add(c);
	}

	/// <summary>
	/// Returns the first wildcard with this rarity, or null if none matches.
	/// </summary>
	public Wildcard GetWildcard(ECardRarity rarity)
	{
		return Wildcards.Find(x => x.rarity == rarity);
	}

	public Wildcard GetWildcard(string id)
	{
		return Wildcards.Find(x => x.Id == id);
	}

	/// <summary>
	/// Get the number of levels for an evolution of the card
	/// </summary>
	public int GetTotalLevels(int evoLevel)
	{
		// Out-of-range stages, including negative ones, count as 0 levels instead of throwing.
		if (evoLevel >= 0 && evoLevel < totalLevels.Count)
			return totalLevels[evoLevel];

		return 0;
	}

	/// <summary>
	/// Get the main icon for the card type
	/// </summary>
	public Sprite GetCardTypeIcon(ECardTypeIcon icon_type)
	{
		return CardTypeGraphics[(int)icon_type];
	}

	/// <summary>
	/// Get the base sprite for the card type
	/// </summary>
	public Sprite GetCardTypeBase(ECardTypeIcon icon_type)
	{
		return CardTypeBase[(int)icon_type];
	}

	/// <summary>
	/// Get the tint for the card type's main icon
	/// </summary>
	public Color GetCardTypeTint(ECardTypeIcon icon_type)
	{
		return CardTypeTint[(int)icon_type];
	}

	/// <summary>
	/// Get the alternate tint for the card type's main icon
	/// </summary>
	public Color GetCardTypeTintAlt(ECardTypeIcon icon_type)
	{
		return CardTypeTintAlt[(int)icon_type];
	}

	/// <summary>
	/// Get the absolute elemental icon
	/// </summary>
	public Sprite GetElementIcon(ECardElement element)
	{
		return ElementSprites[(int)element].ElementIcon;
	}

	public Sprite GetCombatElementIcon(ECardElement element)
	{
		return ElementSprites[(int)element].CombatElementIcon;
	}

	/// <summary>
	/// Looks up the first entry whose category string matches exactly. An unknown category gives 0,
	/// as it also does in GetEvolutionMaxStatIncrease.
	/// </summary>
	public int GetEvolutionMinStatIncrease(string category)
	{
		var EvolutionIncreases = evolutionStatIncreaseValues.Find(x => x.evolutionStatIncreaseCategory == category);
		if (EvolutionIncreases == null)
		{
			return 0;
		}
		return EvolutionIncreases.minStatIncrease;
	}
	public int GetEvolutionMaxStatIncrease(string category)
	{
		var EvolutionIncreases = evolutionStatIncreaseValues.Find(x => x.evolutionStatIncreaseCategory == category);
		if (EvolutionIncreases == null)
		{
			return 0;
		}
		return EvolutionIncreases.maxStatIncrease;
	}

	public bool HasElementalImmunity(ECardElement character_element, ECardEffect effect_type)
	{
		// The element's value is used directly as an array index, with no bounds check.
		return ElementalImmunities[(int)character_element].ImmuneTo.Contains(effect_type);
	}

	public bool HasStatusEffectImmunity(ECardEffect active_effect, ECardEffect effect_type)
	{
		// An active effect with no configured pair grants no immunity.
		if (StatusEffectImmunitiesLookup.ContainsKey(active_effect))
			return StatusEffectImmunitiesLookup[active_effect].Contains(effect_type);

		return false;
	}

	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(ECardElement damage_element)
	{
		List<StatusEffectTerminateData.Item> items = new List<StatusEffectTerminateData.Item>();

		foreach (var data in StatusEffectTerminators)
		{
			if (data.TriggerType == StatusEffectTerminateData.ETriggerType.ElementType && data.IncomingElementalDamage == damage_element)
			{
				items.AddRange(data.EffectsToTerminate);
			}
		}

		return items;
	}

	/// <summary>
	/// After the configured rules, the incoming effect itself is added with Terminate mode unless
	/// it is listed in DontTerminateSelf. This lists an existing effect of the same type for
	/// termination.
	/// </summary>
	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(ECardEffect incomning_effect)
	{
		List<StatusEffectTerminateData.Item> items = new List<StatusEffectTerminateData.Item>();

		foreach (var data in StatusEffectTerminators)
		{
			if (data.TriggerType == StatusEffectTerminateData.ETriggerType.EffectType && data.IncomingEffect == incomning_effect)
			{
				items.AddRange(data.EffectsToTerminate);
			}
		}

		if (!DontTerminateSelf.Contains(incomning_effect))
		{
			var item = new StatusEffectTerminateData.Item();
			item.EffectType = incomning_effect;
			item.DestroyMode = EStatusEffectDestroyMode.Terminate;
			items.Add(item);
		}

		return items;
	}

	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(CardEffectBase.EEffectEvent incomning_event)
	{
		List<StatusEffectTerminateData.Item> items = new List<StatusEffectTerminateData.Item>();

		foreach (var data in StatusEffectTerminators)
		{
			if (data.TriggerType == StatusEffectTerminateData.ETriggerType.EventType && data.IncomingEvent == incomning_event)
			{
				items.AddRange(data.EffectsToTerminate);
			}
		}

		return items;
	}

	public bool IsDoT(CardEffectBase effect)
	{
		return DamageOverTimeEffects.Contains(effect.StatusEffectType);
	}

	public bool IsDeBuff(CardEffectBase effect)
	{
		return DeBuffEffects.Contains(effect.StatusEffectType);
	}

	public bool IsWeakening(CardEffectBase effect)
	{
		return WeakeningEffects.Contains(effect.StatusEffectType);
	}

	[System.Serializable]
	public class BHHCardComponentInfo
	{
		public Sprite Base;
	}

	[System.Serializable]
	public class CardBorderComponents
	{
		public Sprite Shadow;
		public Sprite Base;
		public Sprite CardBorder;
		public Sprite IconBorder;
	}

	/// <summary>
	/// Checks the deck index against the archetype's decks, then queues a set_deck command. A true
	/// result only means the packet was queued; the archetype's deck index changes later, inside
	/// the validate callback, and only if the server reports success. The error message shows the
	/// deck number counting from 1.
	/// </summary>
	bool SetDeck(Archetype archetype, int deck, bool attack_deck)
	{
		if (deck >= archetype.Decks.Count || deck < 0)
		{
			Debug.LogError("Archetype " + StringExtension.Localise(archetype.archetypeName) + " doesn't define deck number " + (deck + 1));
			return false;
		}

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "set_deck";
		command.args.Add("archetype", archetype.Id);
		command.args.Add("attack_deck", attack_deck);
		command.args.Add("new_deck_index", deck);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);

		packet.validate = (object response) =>
		{
			Newtonsoft.Json.Linq.JArray content = response as Newtonsoft.Json.Linq.JArray;
			// Reads the "resp" object of the first command result, matching the single command
			// added to this packet.
			Newtonsoft.Json.Linq.JObject resp = (Newtonsoft.Json.Linq.JObject)content[0]["resp"];

			bool success = (bool)resp["success"];

			if (success)
			{
				if (attack_deck)
					archetype.AttackDeckIndex = deck;
				else
					archetype.DefenceDeckIndex = deck;
			}

			// Returns true whether or not the server reported success, so a refused change leaves
			// the archetype as it was.
			return true;
		};

		CommandManager.Instance.AddPacket(packet);
		return true;
	}

	public bool SetAttackDeck(Archetype archetype, int deck)
	{
		return SetDeck(archetype, deck, true);
	}

	public bool SetDefenceDeck(Archetype archetype, int deck)
	{
		return SetDeck(archetype, deck, false);
	}
}

[System.Serializable]
public class CardSpeedEntry
{
	public string CardSpeed;
	public float AllyTimeCost;
	public float EnemyTimeCost;
	public int Notches;

	[JsonIgnore]
	public Color UIColor;
}
