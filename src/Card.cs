/*
 * Holds one card's exported config data, its saved progress and its state during play. LoadConfig
 * turns the evolution target and material ids back into objects, and OnBeforeExportConfig writes
 * them back as ids. GetPersistentData and CopyFromPersistence save and restore level, experience,
 * evolution tier and perk upgrade counts. Awake collects the effect objects from the CardSequencer
 * into EffectsToCast, which nearly every query then filters by component type. Play moves
 * CurrentState from Inactive to Charging to PerformingAction to WaitingToFinish through OnCast,
 * PerformCardAction and OnActionFinished, while GetInfoItems builds InfoItem rows for the card's
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

[RequireComponent(typeof(CardSequencer))]
[RequireComponent(typeof(Tags))]
[AddComponentMenu("Card/Card")]
[AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class Card : EffectTarget, ICardFeeder
{
    /// <summary>
    /// Snapshot of one player's copy of a card, sent to the server and read back by
    /// CopyFromPersistence; perk upgrade counts are keyed by PerkActivator Id.
    /// </summary>
    public class CardPersistence
    {
        public string configId;
        public int level;
        public int experience;
        public string id;
        public int evolutionLevel;
        public long addedTime;
        public bool isNew;
        public Dictionary<string, float> perkProbabilitiesIncrease = new Dictionary<string, float>();
        public Dictionary<string, int> numCardsUsedForPerkUpgrade = new Dictionary<string, int>();
    }
    /// <summary>
    /// Two rows count as equal when their Description strings are equal, whatever their effect,
    /// icon or tint, so GetInfoItems' Distinct keeps only the first row for each text.
    /// </summary>
    public class InfoItemCompare : IEqualityComparer<InfoItem>
    {
        public bool Equals(InfoItem x, InfoItem y)
        {
            
            if (x.Description == y.Description) { return true; }
            return false;
        }
        public int GetHashCode(InfoItem obj)
        {
            return obj.Description.GetHashCode();
        }
    }
    /// <summary>
    /// One row of card or status text for the UI, with an optional icon, tint, duration text and an
    /// action to run when the row is tapped.
    /// </summary>
    public class InfoItem
    {
        public CardEffectBase Effect;
        public Sprite Icon;
        public Color Tint;
        public String Description;
        public String Duration;
        public Action LinkAction;
        public bool IsPerk; // is the effect item a perk active
        public bool IsPerked; // is the effect item perked up

        /// <summary>
        /// Set only by GetPerkInfoItems, from the activator's probability at the level being shown.
        /// </summary>
        public float PerkChance;

        /// <summary>
        /// Uses the given icon and a white tint, and sets no LinkAction.
        /// </summary>
        public InfoItem(CardEffectBase effect, Sprite icon, String desc, string duration)
        {
            this.Effect = effect;
            this.Tint = Color.white;
            this.Icon = icon;
            this.Description = desc;
            this.Duration = duration;
        }

        /// <summary>
        /// Same as the constructor above, but with a caller-chosen tint.
        /// </summary>
        public InfoItem(CardEffectBase effect, Sprite icon, String desc, string duration, Color tint)
        {
            this.Effect = effect;
            this.Tint = tint;
            this.Icon = icon;
            this.Description = desc;
            this.Duration = duration;
        }

        /// <summary>
        /// The icon is taken from CardManager.PerkIcons using the enum's integer value, so
        /// PerkIcons must follow the ECardEffect order. A None type leaves Icon and LinkAction
        /// null.
        /// </summary>
        public InfoItem(CardEffectBase effect, ECardEffect effect_type, String desc, string duration, bool is_perk = false, bool is_perked = false)
        {
            this.Effect = effect;
            this.Tint = Color.white;
            this.IsPerk = is_perk;
            this.IsPerked = is_perked;
            this.Duration = duration;

            // With no CardManager loaded, Icon stays null even for a real effect type.
            if (SingletonConfig<CardManager>.Instance &&  effect_type != ECardEffect.None)
            {
                this.Icon = SingletonConfig<CardManager>.Instance.PerkIcons[(int)effect_type];                
            }

            if (effect_type != ECardEffect.None)
            {
                // The lambda captures effect_type and desc. For Burn it looks up the key
                // "EFFECT_BURN", puts the localised name above the description with a blank line
                // between, and queues a message box with a single OK button.
                this.LinkAction = new Action(() =>
                {
                    String _text = String.Format("{0}\n\n{1}", ("EFFECT_" + effect_type.ToString().ToUpper()).Localise(), desc);
                    Singleton<MessageBoxManager>.Instance.Enqueue(_text, true, new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        },
                        null
                    );
                });
            }

            this.Description = desc;
           
		}
    }

    /// <summary>
    /// Filled once in Awake, without duplicates, from the sequencer's targeting objects and the
    /// effects their attack responses trigger. GetEffectsToCast and GetPrimaryEffect read it in
    /// this order.
    /// </summary>
    private List<GameObject> EffectsToCast = new List<GameObject>();


    #region CONFIG DATA
    /// <summary>
    /// The value "Custom" makes GetChargeNotches return ChargeTurns; any other value is passed to
    /// CardSpeeds.
    /// </summary>
    [JsonProperty("cardSpeed")]
    public string CardSpeed;

    /// <summary>
    /// Shown in the inspector only while IsCustomSpeed returns true.
    /// </summary>
    [Inspect("IsCustomSpeed")]
    [JsonProperty("chargeTurns")]
    public int ChargeTurns;

    [JsonProperty("limitBreak")]
    public bool LimitBreak;

    [JsonProperty("brag")]
    public bool Brag;

    [JsonProperty("title")]
    public string Title;

    [JsonProperty]
    public string description;

    [JsonProperty("cardType")]
    public ECardType CardType;

    [JsonProperty("cardRarity")]
    public ECardRarity CardRarity;

    /// <summary>
    /// Shown only for SSRare cards, through IsLegendary.
    /// </summary>
    [Inspect("IsLegendary")]
    public RuntimeGameObjectReference relevantSR;

    [Inspect("IsLegendary")]
    [JsonProperty("relevantSRConfigId")]
    public string RelevantSRConfigId;
    
    /// <summary>
    /// Shown only for SuperRare cards, through IsSuperRare.
    /// </summary>
    [Inspect("IsSuperRare")]
    public RuntimeGameObjectReference relevantSSR;
    
    [Inspect("IsSuperRare")]
    [JsonProperty("relevantSSRConfigId")]
    public string RelevantSSRConfigId;

    [JsonProperty("cardElement")]
    [JsonConverter(typeof(StringEnumConverter))]
    public ECardElement CardElement;

    [Inspect("IsAttack")]
    [JsonProperty("attackType")]
    [JsonConverter(typeof(StringEnumConverter))]
    public ECardAttackType AttackType;

    [Inspect("IsDefense")]
    [JsonProperty("defenseType")]
    [JsonConverter(typeof(StringEnumConverter))]
    public ECardDefenseType DefenseType;

    [Inspect("IsBuff")]
    [JsonProperty("buffDirection")]
    public EBuffDirection BuffDirection;

    [Inspect("IsBuff")]
    [JsonProperty("buffText")]
    public string BuffText;
    #endregion
        
    /// <summary>
    /// The Background attribute names a method whose returned colour tints this field in the
    /// inspector.
    /// </summary>
    [Background("ValidateOnDemandIcon")]
    public OnDemandSprite OnDemandIconImage;

    [Background("ValidateOnDemandWeapon")]
    public OnDemandGameObject onDemandWeaponPrefab;


    #region RUNTIME DATA
    [HideInInspector]
    public GameObject Prefab;

    /// <summary>
    /// Null while the card is not in play. Many methods treat a card with no owner as a preview,
    /// for example by showing every perk as active.
    /// </summary>
    [HideInInspector]
    public Combatant Owner;

    [HideInInspector]
    public CardButtonNew CardButton;

    [HideInInspector]
    public ActionBase ActionInstance;

    /// <summary>
    /// Moved forward only by OnCast, PerformCardAction and OnActionFinished. A call from the wrong
    /// state logs an error but still makes the change.
    /// </summary>
    [HideInInspector]
    public ECardState CurrentState;
    #endregion

    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public Archetype.Class archetypeClass;

    public bool MonsterCard;
    public bool AbilityCard;

    private CardSequencer _Sequencer;

    /// <summary>
    /// Experience needed to pass each computed level. It is indexed through
    /// CardManager.GetComputedCardLevel, not by the raw level.
    /// </summary>
    [JsonProperty]
    public LevelUpDataWithBaseIntValue experienceLevels;

    /// <summary>
    /// Experience this card gives when it is fed to another card, by level; see
    /// GetExperienceFeedValue.
    /// </summary>
    [JsonProperty]
    public LevelUpDataWithBaseIntValue experienceFeedLevels;

    [JsonProperty]
    public LevelUpDataWithBaseIntValue goldFeedingCostLevels;

    [JsonProperty]
    public LevelUpDataWithBaseIntValue goldResaleLevels;

    /// <summary>
    /// Awake sets this to long.MaxValue. It stays there until CopyFromPersistence or the AddedTime
    /// setter replaces it.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    long addedTime = 0;

    /// <summary>
    /// Written directly only by the IsNew setter. Changing it there may queue a server command.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    bool isNew = false;

    /// <summary>
    /// Only hero deck cards report their stored evolution level. For all other cards EvolutionLevel
    /// returns -1, which also turns off CanLevelUp.
    /// </summary>
    [JsonProperty]
    public bool heroDeckCard = false;

    [JsonProperty]
    public bool availableInShop = false;

    [SerializeField]
    [HideInInspector]
    int evolutionLevel = 0;

    /// <summary>
    /// Each tier's targets and material requirements have their ids filled in on export and their
    /// object references found on load.
    /// </summary>
    [JsonProperty]
    public List<EvolutionLevel> evolutionLevels;

    /// <summary>
    /// A target id plus a map from level to stat increase, stored as a UDictionary so Unity can
    /// serialise it.
    /// </summary>
    [Serializable]
    public class EvolutionResult
    {
        [Serializable]
        public class Levels : UDictionary<int, float>
        {
        }

        public string target;
        public Levels statIncreases = new Levels();
    }

    /// <summary>
    /// Persistence id. GetPersistentData creates a GUID for it the first time it finds it null or
    /// empty.
    /// </summary>
    string id;

    /// <summary>
    /// Experience gained inside the current level, not the total. The Experience setter keeps it
    /// below the next level's requirement where it can.
    /// </summary>
    [SerializeField]
    int experience;

    /// <summary>
    /// Raw level. It can be above the current tier's top level; the Level getter clamps it for hero
    /// cards.
    /// </summary>
    [SerializeField]
    int level;

    /// <summary>
    /// The list index is the ECardPerkSlot value, and entries may be null. In JSON it is written as
    /// a dictionary keyed by slot.
    /// </summary>
    [SerializeField]
    [JsonProperty]
    [JsonConverter(typeof(ListToDictionaryConverter<ECardPerkSlot, PerkActivator>))]
    [ExportOnly]
    public List<PerkActivator> perkSlots;

    /// <summary>
    /// Null until Awake has cached the CardSequencer component.
    /// </summary>
    public CardSequencer Sequencer
    {
        get { return this._Sequencer; }
    }

    public long AddedTime
    {
        get { return addedTime; }
        set { addedTime = value; }
    }

    /// <summary>
    /// Reports the card as viewed to the server only when the flag changes from true to false.
    /// </summary>
    public bool IsNew
    {
        get
        {
            return isNew;
        }
        set
        {
            // Setting the value it already has does nothing, so repeated sets send no duplicate
            // command.
            if (value != isNew)
            {
                isNew = value;

                // The only thing that is sent here is that the IsNew setting is now false.
                if (!IsNew)
                {
                    CommandManager.Command _command = new CommandManager.Command();
                    _command.cmd = "set_card_as_viewed";
                    // GetPersistentData can give the card a new GUID id here if it has none yet.
                    _command.args.Add("card", GetPersistentData());

                    CommandManager.Packet _packet = new CommandManager.Packet();
                    _packet.commands.Add(_command);
                    // The validator logs the server reply and accepts every response.
                    _packet.validate = delegate(object response)
                    {
                        Debug.Log("Server  response: " + response);
                        return true;
                    };

                    Singleton<CommandManager>.Instance.AddPacket(_packet);
                }
            }
        }
    }

    /// <summary>
    /// Hero cards return their stored tier. The setter always stores the value, even on cards whose
    /// getter returns -1.
    /// </summary>
    public int EvolutionLevel
    {
        get 
        {
            if (heroDeckCard)
            {
                return evolutionLevel;
            }
            else
            {
                return -1; // we don't restrict potions with evolution level, they can always be upgraded
            }                
        }
        set { evolutionLevel = value; }
    }

    /// <summary>
    /// Compares with GetMaxEvolutionLevel, which is 4 for tiers E0 to E4.
    /// </summary>
    public bool IsMaxEvolutionLevel
    {
        get
        {
            return GetMaxEvolutionLevel() <= EvolutionLevel;
        }
    }

    /// <summary>
    /// True once the card cannot gain more levels in its tier and a higher tier still exists.
    /// </summary>
    public bool IsReadyToEvolve
    {
        get
        {
            return !IsMaxEvolutionLevel && !CanLevelUp;
        }
    }

    /// <summary>
    /// Counts the ECardEvolutionLevels entries and subtracts one: five entries give 4.
    /// </summary>
    public int GetMaxEvolutionLevel()
    {
        return Enum.GetValues(typeof(ECardEvolutionLevels)).Length - 1;
    }

    // Overall disable
    public bool Disabled { private get; set; }
    /// <summary>
    /// Checks in order: the Disabled flag, any PreventPlayingCard effect on the owner that matches
    /// this card, an attack card with no enemy it can target, and finally DisableCard effects on
    /// the card itself. With no owner, only the first and last checks run.
    /// </summary>
    public bool IsDisabled()
    {
        if(Disabled) { return true; }

        if (Owner)
        {
            // To check if card ability is in general disabled
            List<PreventPlayingCard> disable_effect_list = Owner.GetActiveEffectsOfType<PreventPlayingCard>();
            for (int i = 0; i < disable_effect_list.Count; i++)
            {
                if (disable_effect_list[i].Match(this))
                {
                    return true;
                }
            }

            // To check if there is no enemy we can technically target
            if (CardType == ECardType.Attack)
            {
                // A random enemy is drawn only to see whether any exists; null means an attack has
                // nothing to hit.
                Combatant enemy = Game.Instance.GetRandomEnemyWhoCanBeTargeted(Owner);
                if (enemy == null)
                {
                    return true;
                }
            }
        }

        // Also check combatant specifically if card ability disabled
        return GetActiveEffectsOfType<DisableCard>(false).Count > 0;
    }

    /// <summary>
    /// Gives raw access to id with no GUID creation; it can be null before GetPersistentData runs.
    /// </summary>
    public string PersistenceId
    {
        get
        {
            return id; 
        }
        set
        {
            id = value;
        }
    }

    /// <summary>
    /// These three properties give the feeding screens the card's title, element and rarity through
    /// ICardFeeder.
    /// </summary>
    public string FeederName
    {
        get
        {
            return Title;
        }
    }

    public ECardElement FeederElement
    {
        get
        {
            return CardElement;
        }
    }

    public ECardRarity FeederRarity
    {
        get
        {
            return CardRarity;
        }
    }

    // If this card has valuable information not on the config, return it here...
    public CardPersistence GetPersistentData()
    {
        // configId comes from Id, which is inherited, not the persistence id. Level is the clamped
        // getter, and EvolutionLevel is -1 for cards that are not hero cards.
        CardPersistence _result = new CardPersistence();
        _result.configId = Id;
        _result.level = Level;
        _result.experience = Experience;
        _result.evolutionLevel = EvolutionLevel;
        _result.addedTime = AddedTime;
        _result.isNew = IsNew;
        // The new GUID is stored on the card, so later snapshots and the server see the same id.
        if(id == null || id == string.Empty)
        {
            id = Guid.NewGuid().ToString();
        }
        _result.id = id;

        // Perk probability increases
        int slot_index = 0;
        // slot_index also advances for null slots, so it always matches the slot's ECardPerkSlot
        // position.
        foreach (PerkActivator perk in perkSlots)
        {
            if (perk != null)
            {
                // CardFusion works out how many cards have gone into this perk from the perk, the
                // card's rarity and its slot.
                _result.numCardsUsedForPerkUpgrade[perk.Id] = SingletonConfig<CardFusion>.Instance.GetNumCardsUsedToUpgradePerk(perk, this.CardRarity, (ECardPerkSlot)(slot_index));
            }
            slot_index++;
        }

        return _result;
    }

    // If you want to pass in persistent information, do that here...
    public void CopyFromPersistence(CardPersistence persistence)
    {
        // Written to the raw field before Experience is set, so the setter's level-up loop starts
        // from the saved level.
        this.level = persistence.level;
        this.id = persistence.id;
        // EvolutionLevel is also set before Experience, so the level-up loop in the setter runs
        // with the loaded evolution tier.
        this.EvolutionLevel = persistence.evolutionLevel;
        // The setter can turn extra experience into levels. For example, 130 saved experience
        // against a 100 requirement becomes one more level with 30 experience, if CanLevelUp
        // allows it.
        this.Experience = persistence.experience;
        this.AddedTime = persistence.addedTime;
        // Goes through the setter. If the card currently counts as new and the saved value is
        // false, a set_card_as_viewed command is queued.
        this.IsNew = persistence.isNew;

        // For each saved perk, SetPerkProbabilityIncrease turns the number of cards used back into
        // a probability increase on its slot.
        if (perkSlots != null && perkSlots.Count > 0)
        {
            // Load perk probabilities increase
            foreach (string keys in persistence.numCardsUsedForPerkUpgrade.Keys)
            {
                SetPerkProbabilityIncrease(keys, persistence.numCardsUsedForPerkUpgrade[keys]);
            }
        }
        else
        {
            Debug.LogError("There isn't any perk slot set up");
        }
    }

    // This is used for when you want to do an export, this function will run before export so that you can set any values you wish to export into the config, irrespective of what's there in your editor...
    public override void OnBeforeExportConfig()
    {
        // Copies each referenced target's and material's Id into the matching id field so they are
        // exported as ids. A null reference is logged and keeps its old id.
        foreach (var elvl in evolutionLevels)
        {
            foreach (var evotarget in elvl.targets)
            {
                string targetId = evotarget.targetId;
                if (evotarget.target == null)
                {
                    Debug.LogError("Missing or invalid evolution target in " + gameObject);
                }
                else
                {
                    evotarget.targetId = evotarget.target.Id;
                }

                foreach (var material in evotarget.materialRequirements)
                {
                    string materialid = material.materialId;
                    if (material.material == null)
                    {
                        Debug.LogError("Missing or invalid material in " + gameObject);
                    }
                    else
                    {
                        material.materialId = material.material.Id;
                    }
                }
            }
        }

        // The base export runs last, so it picks up the ids just written.
        base.OnBeforeExportConfig();
    }

    // This is called after the config has been LOADED...
    public override void LoadConfig(string s)
    {
        // The base load must run first; it fills evolutionLevels with the ids the loops below turn
        // into objects.
        base.LoadConfig(s);

        foreach (var elvl in evolutionLevels)
        {
            foreach (var evotarget in elvl.targets)
            {
                //find the real evolution target based on the id...
                List<EvolutionTarget> targets = new List<EvolutionTarget>(this.GetComponentsInChildren<EvolutionTarget>(true));
                evotarget.target = targets.Find(a =>
                {
                    return a != null && a.Id == evotarget.targetId;
                });
                if (evotarget.target == null)
                {
                    Debug.LogError("Cannot find evolution target with id " + evotarget.targetId);
                }

                foreach (var mat in evotarget.materialRequirements)
                {
                    // Materials are found by id in ConfigResourceManager. An id that matches
                    // nothing is logged and leaves the reference null.
                    mat.material = SingletonConfig<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(mat.materialId);
                    if (mat.material == null)
                    {
                        Debug.LogError("Cannot find crafting material with id " + mat.materialId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Number of charge notches the card needs before it acts; see CardSpeed.
    /// </summary>
    public int GetChargeNotches()
    {
        if (CardSpeed == "Custom")
        {
            return ChargeTurns;
        }
        else
        {
            return SingletonConfig<CardSpeeds>.Instance.GetNotches(this);
        }
    }
	
	/// <summary>
	/// Builds a key from the upper-cased enum name, such as SuperRare giving
	/// "CARD_RARITY_SUPERRARE", and localises it.
	/// </summary>
	public static string GetRarityString(ECardRarity r)
	{
        return string.Format("CARD_RARITY_{0}", r.ToString().ToUpper()).Localise();
	}

	/// <summary>
	/// Same pattern as GetRarityString: Fire gives "ELEMENT_FIRE".
	/// </summary>
	public static string GetElementString(ECardElement e)
	{
        return string.Format("ELEMENT_{0}", e.ToString().ToUpper()).Localise();
	}
	
    /// <summary>
    /// SSRare counts as legendary and SuperRare does not. These checks also decide which reference
    /// fields the inspector shows.
    /// </summary>
    public bool IsLegendary()
    {
        return CardRarity == ECardRarity.SSRare;
    }
	
	public bool IsSuperRare()
    {
        return CardRarity == ECardRarity.SuperRare;
    }
	
    /// <summary>
    /// Covers both buffs and debuffs; used by the inspector to show BuffDirection and BuffText.
    /// </summary>
    private bool IsBuff()
    {
        return CardType == ECardType.Buff || CardType == ECardType.DeBuff;
    }

    public bool IsAttack()
    {
        return CardType == ECardType.Attack;
    }

    private bool IsDefense()
    {
        return CardType == ECardType.Defense;
    }

    /// <summary>
    /// Named by the Background attribute on OnDemandIconImage to colour its inspector field.
    /// </summary>
    private Color ValidateOnDemandIcon()
    {
        return OnDemandIconImage.GetInspectorColor();
    }
	
	private Color ValidateOnDemandWeapon()
    {
        return onDemandWeaponPrefab.GetInspectorColor();
    }

    public bool CanLevelUp
    {
        get
        {
            // Cards that are not hero cards report -1 and never level from experience.
            if (EvolutionLevel == -1) { return false; }
            else 
            {
                // Reads the raw level. It is true while the level is below the tier's top level,
                // or while experience is still under the next requirement. With 10 levels, a card
                // at level 3 can always level; at level 9 it can only while experience is under
                // the requirement. With no CardManager it is false.
                return SingletonConfig<CardManager>.Instance && (SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1 > level || GetExperienceToNextLevel(level) > experience);
            }            
        }
    }

    // User hasn't played to the end with more than one card
    public bool WarnHighLevel
    {
        get
        {
            // The warning applies only while onboarding still holds the "HighLevelCardFeed"
            // string.
            if (SingletonConfig<Onboarding.OnboardingManager>.Instance != null && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasString("HighLevelCardFeed"))
            {
                // Ratio of levels reached to levels in the tier. For example, Level 4 of 10 gives
                // 5/10 = 0.5, which triggers the warning.
                float result = (float)(Level + 1) / (float)(SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel));
                return result >= 0.5f;
            }
            else
            {
                return false;
            }
        }
    }

    // User hasn't played to the end with more than one card of rare rarity
    public bool WarnRarity
    {
        get
        {
            // Applies only while onboarding holds "RareCardFeed". Rare, SuperRare and SSRare then
            // warn; Common and Uncommon never do.
            if (SingletonConfig<Onboarding.OnboardingManager>.Instance != null && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasString("RareCardFeed"))
            {
                if (CardRarity != ECardRarity.Common && CardRarity != ECardRarity.Uncommon)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }

    public string Description 
    { 
        get 
        {
            // A null or empty config description is replaced with fixed placeholder text.
            if (description == null || description == String.Empty) 
            {
                return "This card's description needs to be setup";
            }
            else
            {
                return description;
            }
        } 
    }

    public int Level
	{
        get
        {
            // For hero cards, the raw level is clamped to the tier's top level. For example, a raw
            // level of 7 in a five-level tier reads as 4. The setter stores values unclamped.
            int l = level;
            if (SingletonConfig<CardManager>.Instance && heroDeckCard)
            {
                int max_level = (SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1);
                if (l > max_level)
                {
                    l = max_level;
                }
            }
            return l;
        }
        set { level = value; }
    }

    public int Experience 
    { 
        get { return experience; }
        set
        {
			experience = value;
			// Spends experience on levels while it can. With requirements of 100 at level 2 and
			// 150 at level 3, setting 280 at level 2 gives level 3 with 180, then level 4 with 30,
			// as long as CanLevelUp holds. Each requirement is read from the clamped Level.
			while (CanLevelUp && experience >= GetExperienceToNextLevel())
			{
				Debug.Log(string.Format("Card {0} levelling up from level {1} to level {2}", Title, level, level + 1));
				experience -= GetExperienceToNextLevel();
				level++;
			}
			// Negative experience borrows from lower levels. At level 3 with -20 and a 100
			// requirement at level 2, this gives level 2 with 80. At level 0 it stops, so the
			// experience can stay negative.
			while (level > 0 && experience < 0)
			{
				level--;
				experience += GetExperienceToNextLevel();
			}
		}
    }

    public int GetExperienceFeedValue(Card card)
	{
        // Starts at a multiplier of 1. Only a non-Neutral element that matches the other card's
        // element swaps in the configured matching scalar.
        float result = 1;

        // Last feeder's card element matches that of this card.
        if(CardElement != ECardElement.Neutral && CardElement == card.CardElement)
        {
            result = SingletonConfig<CardManager>.Instance.MatchingCardElementFeederScalar;
        }

        int max_level = (SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1);

        // Each evolution tier already completed adds the feed value of a max-level card once. For
        // example, at EvolutionLevel 2 a max-level feed value of 100 adds 200. For non-hero cards
        // EvolutionLevel is -1, so this term is zero.
        int sac_exp_value_max_lvl = (int)(experienceFeedLevels.ComputeLevelValue(max_level) * Mathf.Max(EvolutionLevel, 0));
        // Feed value for the card's current clamped level within its current tier.
        int sac_exp_value = (int)(experienceFeedLevels.ComputeLevelValue(Level));

        // Source of experience (this card being sacrificed)
        return (int)((sac_exp_value_max_lvl + sac_exp_value) * result);
    }

    public int GetResaleValue()
    {
        // Gold for selling the card, read from goldResaleLevels at the clamped level.
        return goldResaleLevels.ComputeLevelValue(Level);
    }

    public int GetMaterialResalePercentage()
    {
        // Linear from the minimum to the maximum percentage by raw level over top level. With min
        // 10, max 50 and level 5 of 11 levels (top 10), this gives 10 + 40 * 5 / 10 = 30,
        // truncated to an int.
        return (int)((float)SingletonConfig<CardManager>.Instance.minResaleMaterialsPercentage + 
            (float)(SingletonConfig<CardManager>.Instance.maxResaleMaterialsPercentage - SingletonConfig<CardManager>.Instance.minResaleMaterialsPercentage) * 
            (float)this.level / (float)(SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1));
    }

    public int GetTotalExperience()
    {
        // Starts from the experience inside the current level and adds the requirement of every
        // lower level in this tier. With requirements 10 and 20 at level 2 and 5 experience, that
        // is 35.
        int total_exp = this.experience;
        for (int i = 0; i < this.Level; i++)
        {
            int lvl = CardManager.GetComputedCardLevel(this.EvolutionLevel, i);
            total_exp += this.experienceLevels.ComputeLevelValue(lvl);
        }

        // Then adds the full cost of every earlier tier, using each tier's own level count.
        for (int i = 0; i < this.EvolutionLevel; i++)
        {
            for (int j = 0; j < SingletonConfig<CardManager>.Instance.GetTotalLevels(i); j++)
            {
                int lvl = CardManager.GetComputedCardLevel(i, j);
                total_exp += this.experienceLevels.ComputeLevelValue(lvl);
            }
        }
        return total_exp;
    }

    public int GetExperienceToNextLevel()
    {
        // Converts the tier and clamped level into the computed level that experienceLevels is
        // indexed by.
        int lvl = CardManager.GetComputedCardLevel(EvolutionLevel, this.Level);
        return this.experienceLevels.ComputeLevelValue(lvl);
    }

    /// <summary>
    /// Same lookup as above, but for a level the caller chooses; CanLevelUp passes the raw level.
    /// </summary>
    public int GetExperienceToNextLevel(int l)
    {
        int lvl = CardManager.GetComputedCardLevel(EvolutionLevel, l);
        return this.experienceLevels.ComputeLevelValue(lvl);
    }

    public int GetFeedingCost()
    {
        // Gold charged to feed into this card at its clamped level.
        return this.goldFeedingCostLevels.ComputeLevelValue(this.Level);
    }

	/// <summary>
	/// Signed experience gap between this card's (Level, Experience) and the state (l, e). It is
	/// positive when this card is ahead.
	/// </summary>
	public int GetExperienceDelta(int l, int e)
	{
		if (l == Level)
		{
			// Same level: only the experience inside the level differs.
			return Experience - e;
		}
		else
		{
			int result = 0;
			//subtract the experience of this card at the current level.
			int first_number = CardManager.GetComputedCardLevel(EvolutionLevel, Mathf.Min(Level, l));
            int second_number = CardManager.GetComputedCardLevel(EvolutionLevel, Mathf.Max(Level, l));
            int source_exp = Level > l ? e : Experience;
            int target_exp = Level < l ? e : Experience;
            // Starts from the lower state: what it still needs to finish its level. For example,
            // with the lower state at 40 of a 100 requirement, this gives 60.
            result = this.experienceLevels.ComputeLevelValue(first_number) - source_exp;
		    
			//add up the experience required for each in between.
			for(int i = first_number+1; i < second_number; i++)
			{
				// Adds the full requirement of every computed level strictly between the two.
				result += this.experienceLevels.ComputeLevelValue(i);
			}

			//add the current experience at level to the end.
			result += target_exp;

		    // Continuing the example: 60 + 150 for the level between + 10 held by the higher state
		    // = 220. It is positive when this card holds the higher level.
		    return Level > l ? result : -result;
		}
	}

    protected override void Awake()
    {
        
        if(this.EffectsToCast == null)
        {
            EffectsToCast = new List<GameObject>();
        }

        // Each card starts Inactive before it can be cast.
        this.CurrentState = ECardState.Inactive;

        base.Awake();

        // RequireComponent guarantees the sequencer exists, and the loop below depends on it.
        this._Sequencer = this.GetComponent<CardSequencer>();
        this.CardButton = GetComponentInChildren<CardButtonNew>();

        foreach (CardSequenceElement cardSequenceElement in _Sequencer.Sequencer)
        {
            // Null targeting entries are skipped. Each object is added only once even if several
            // sequence elements share it.
            foreach (Targeting target_effect in cardSequenceElement.targetEffects)
            {
                if (target_effect)
                {
                    if (!EffectsToCast.Contains(target_effect.gameObject))
                    {
                        EffectsToCast.Add(target_effect.gameObject);
                    }

                    // An effect triggered by an attack response is added too, so queries like
                    // GetValue and GetInfoItems can see it.
                    CombatantAttackResponse attack_response = target_effect.gameObject.GetComponent<CombatantAttackResponse>();
                    if (attack_response && attack_response.TriggeredEffect)
                    {
                        if (!EffectsToCast.Contains(attack_response.TriggeredEffect.gameObject))
                        {
                            EffectsToCast.Add(attack_response.TriggeredEffect.gameObject);
                        }
                    }
                }
            }
        }

        // On an attack aimed at a single enemy, every other single-enemy CombatantTargeting is
        // linked to the primary through SyncWith.
        if (this.CardType == ECardType.Attack)
        {
            Targeting primary_effect = this.GetPrimaryEffect(); 
            CombatantTargeting primary_target = primary_effect as CombatantTargeting;
            if (primary_target && primary_target.TargetFaction == Targeting.ETargetFaction.Enemy && primary_target.TargetMode == Targeting.ETargetMode.Single)
            {
                List<CombatantTargeting> target_list = this.GetEffectsToCast<CombatantTargeting>();
                for (int i = 0, target_list_count = target_list.Count; i < target_list_count; i++)
                {
                    CombatantTargeting target = target_list[i];
                    if (target != primary_target && target.TargetFaction == Targeting.ETargetFaction.Enemy && target.TargetMode == Targeting.ETargetMode.Single)
                    {
                        target.SyncWith = primary_target;
                    }
                }
            }
        }

        // Set last; it stays long.MaxValue until saved data supplies a real time.
        this.addedTime = long.MaxValue;
    }

    /// <summary>
    /// Returns the first component of type T on each collected object, in collection order, and
    /// skips destroyed objects and objects without T.
    /// </summary>
    public List<T> GetEffectsToCast<T>() where T : MonoBehaviour
    {
        List<T> result = new List<T>();
        foreach(GameObject e in EffectsToCast)
        {
            if(e)
            {
                if(e.GetComponent<T>())
                {
                    result.Add(e.GetComponent<T>());
                }
            }
        }
        return result;
    }

    public void OnCast()
    {
        // First step of play. The state moves to Charging even after the error is logged.
        if (CurrentState == ECardState.Inactive)
        {
            CurrentState = ECardState.Charging;
        }
        else
        {
            Debug.LogError("Trying to charge a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
        }

        PerkActivator[] perks = GetComponents<PerkActivator>();

        bool hasPerked = false;
        // A perk announcement plays once, however many perked activators need to report.
        foreach(PerkActivator perk in perks)
        {
            if(perk.PerkedUp && perk.NeedsToInformOfPerk)
            {
                hasPerked = true;
            }
        }

        if (hasPerked)
        {
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.PERK_ACTIVATED);
            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, Owner, "EFFECT_PERK_ACTIVATE".Localise());
        }

        if (_Sequencer)
        {
            // The sequencer returns the objects the cast acted on. Their Combatant performers
            // become the targets for the charging animation.
            List<GameObject> targetsActedOn = _Sequencer.OnCardPlayed(this.Owner);

            if (ActionInstance && Owner && Owner.Performer)
            {
                List<Performer> targets = new List<Performer>();
                foreach (var gameObj in targetsActedOn)
                {
                    if (gameObj)
                    {
                        Combatant c = gameObj.GetComponent<Combatant>();
                        if (c && c.Performer)
                        {
                            targets.Add(c.Performer);
                        }
                    }
                }

                // When no combatant was hit directly, for example when the targets were cards, the
                // owners of those cards are used instead.
                if (targets.Count == 0)
                {
                    foreach (var gameObj in targetsActedOn)
                    {
                        if (gameObj)
                        {
                            Card c = gameObj.GetComponent<Card>();
                            if (c && c.Owner && c.Owner.Performer)
                            {
                                targets.Add(c.Owner.Performer);
                            }
                        }
                    }
                }

                Owner.Performer.BeginChargingAction(ActionInstance, targets);
            }
            
            // The OnCast trigger fires after charging has been started, and only when a sequencer
            // exists.
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCast);
        }
    }

    public void PerformCardAction()
    {
        // Second step of play, normally reached after charging finishes.
        if (CurrentState == ECardState.Charging)
        {
            CurrentState = ECardState.PerformingAction;
        }
        else
        {
            Debug.LogError("Trying to cast a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
        }

        if (LimitBreak && Game.Instance.LimitBreakAnnounce)
        {
            // The owner counts as the player when it has an Archetype.
            bool is_player = false;
            if (Owner && Owner.Archetype != null)
            {
                is_player = true;
            }

            Game.Instance.LimitBreakAnnounce.Show(is_player, Title.Localise());
        }

        if (_Sequencer)
        {
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCharged);
        }
    }

    /// <summary>
    /// Last step of play: the owner is told to wait for this card, so Owner must be set here.
    /// </summary>
    public void OnActionFinished()
    {
        if (CurrentState == ECardState.PerformingAction)
        {
            CurrentState = ECardState.WaitingToFinish;
        }
        else
        {
            Debug.LogError("Trying to finish a card from the wrong state (" + CurrentState + ") [" + Title + "]");
        }

        Owner.WaitForCardToFinish(this);

        if (CardButton)
        {
            // Clears the button's card reference; later steps no longer reach this card through
            // it.
            CardButton.Card = null;
        }
    }
    
    public void OnOwnerDestroyed()
    {
        if (_Sequencer)
        {
            // Lets the sequencer react to the owner dying.
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnOwnerDeath);
        }
    }

    public bool IsActive()
    {
        // True only while the card is Charging or PerformingAction.
        return (CurrentState != ECardState.Inactive && CurrentState != ECardState.WaitingToFinish);
    }

    public void GetValue(ref int base_value, ref int buffed_value, ref bool percentage_buff)
    {
        // Uses the card's current clamped Level.
        this.GetValue(Level, ref base_value, ref buffed_value, ref percentage_buff);
    }

    public void GetValue(int card_level, ref int base_value, ref int buffed_value, ref bool percentage_buff)
	{
        // Both totals are reset, but percentage_buff keeps the caller's value unless the buff
        // branch sets it.
        base_value = buffed_value = 0;
		if (this.CardType == ECardType.Attack)
		{
			List<DealDamage> damage_effects = GetEffectsToCast<DealDamage>();
            foreach (DealDamage deal in damage_effects)
            {
                Charge charge = deal.GetComponent<Charge>();
                // Only damage that is uncharged or flurry-charged, and not a perk, counts. Damage
                // is summed as a negative, so hits of 30 and 20 give -50.
                if (charge == null || charge as FlurryCharge != null)
                {
                    if (deal.GetComponent<Perk>() == null)
                    {
                        base_value -= deal.GetValue(EvolutionLevel, card_level);
                        buffed_value -= deal.GetBuffedValue(EvolutionLevel, card_level);
                    }
                }
            }
		}
		else if (this.CardType == ECardType.Defense)
		{
			List<Shield> shield_effects = GetEffectsToCast<Shield>();
			List<Heal> heal_effects = GetEffectsToCast<Heal>();

			// When a card both heals and shields, only the type of the primary effect is shown.
			if(heal_effects.Count > 0 && shield_effects.Count > 0)
			{
				//we dont want to show both, so use the main effect type
				Targeting primary_effect = GetPrimaryEffect();
				if(primary_effect)
				{
					CardEffectBase primary_effect_cast = primary_effect.GetComponent<CardEffectBase>();
					if(primary_effect_cast)
					{
                        if(primary_effect_cast as Heal)
						{
							foreach(Heal heal in heal_effects)
							{
                                // In this branch, heals with a Charge or a Perk are left out,
                                // while every shield counts.
                                if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
                                {
                                    base_value += heal.GetValue(EvolutionLevel, card_level);
                                    buffed_value += heal.GetBuffedValue(EvolutionLevel, card_level);
                                }
							}
						}
                        else if (primary_effect_cast as Shield)
						{
							foreach(Shield shield in shield_effects)
							{
                                base_value += shield.GetValue(EvolutionLevel, card_level);
								buffed_value += shield.GetBuffedHealth(EvolutionLevel, card_level);
							}
						}
					}
				}
			}
			else
			{
				// With only one kind present, every shield counts, and heals count only if they
				// are uncharged and not perks.
				foreach(Shield shield in shield_effects)
				{
                    base_value += shield.GetValue(EvolutionLevel, card_level);
					buffed_value += shield.GetBuffedHealth(EvolutionLevel, card_level);
				}

                bool has_not_perked_heal = false;

			    foreach (Heal heal in heal_effects)
			    {
			        if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
			        {
			            has_not_perked_heal = true;
			            base_value += heal.GetValue(EvolutionLevel, card_level);
			            buffed_value += heal.GetBuffedValue(EvolutionLevel, card_level);
			        }
			    }

                // If no plain heal exists, charged heals that are not perks are counted instead.
                if (!has_not_perked_heal)
				{
					foreach(Heal heal in heal_effects)
					{
                        if (heal.GetComponent<Perk>() == null)
                        {
                            base_value += heal.GetValue(EvolutionLevel, card_level);
                            buffed_value += heal.GetBuffedValue(EvolutionLevel, card_level);
                        }
					}
				}
			}
		}
		else if (this.CardType == ECardType.Buff || this.CardType == ECardType.DeBuff)
		{
			List<HealthModificationScaler> hp_modifiers = GetEffectsToCast<HealthModificationScaler>();
			foreach (HealthModificationScaler scaler in hp_modifiers)
			{
				// Base and buffed values are equal here. percentage_buff ends up matching the last
				// scaler processed.
				if (scaler.UseAbsoluteOrShieldValue())
				{
					base_value += (int)Mathf.Round(scaler.GetAbsoluteOrShieldValue(card_level));
					buffed_value += (int)Mathf.Round(scaler.GetAbsoluteOrShieldValue(card_level));
					percentage_buff = false;
				}
				else
				{
					base_value += (int)Mathf.Round(scaler.GetPercentageValue(card_level));
                    buffed_value += (int)Mathf.Round(scaler.GetPercentageValue(card_level));
					percentage_buff = true;
				}
			}
			
			List<TurnSpeedModifier> turn_speed_modifiers = GetEffectsToCast<TurnSpeedModifier>();
			foreach (TurnSpeedModifier modifier in turn_speed_modifiers)
			{
				// Turn speed changes are added to the same totals as health scalers.
				base_value += (int)Mathf.Round(modifier.GetValue(card_level));
				buffed_value += (int)Mathf.Round(modifier.GetValue(card_level));
			}
		}
	}

    public static string ColorToHex(Color32 color)
    {
        // Red, green and blue as two upper-case hex digits each, with alpha dropped. For example,
        // (255, 128, 0) gives "FF8000".
        string hex = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        return hex;
    }

    public string GetColouredTitle()
    {
        if (LimitBreak)
        {
            // Limit break cards show their localised title between asterisks.
            return string.Format("* {0} *", Title.Localise());
        }

        return Title.Localise();
    }

    int GetCardType()
	{
		// Returns 0 for attack, 1 for defense with any Shield in its children (inactive ones
		// included), 2 for defense with only Heal, and -1 otherwise. These match ECardTypeIcon
		// values.
		if(this.CardType == ECardType.Attack) { return 0; }
		else if(this.CardType == ECardType.Defense)
		{
			Shield[] shields = this.GetComponentsInChildren<Shield>(true);
			if(shields.Length > 0) { return 1; }
			Heal[] heals = this.GetComponentsInChildren<Heal>(true);
			if(heals.Length > 0) { return 2; }
		}
		return -1;
	}

    public Sprite GetCardTypeIcon()
    {
        // With no CardManager, or with a type of -1, there is no icon.
        if (SingletonConfig<CardManager>.Instance)
        {
            int type = GetCardType();
            if(type == -1) { return null; }
            return SingletonConfig<CardManager>.Instance.GetCardTypeIcon((ECardTypeIcon)type);
        }
        
        return null;
    }

    public Sprite GetCardTypeBase()
    {
        // Same mapping as GetCardTypeIcon, but for the base sprite; type -1 gives null.
        int type = GetCardType();
        if(type == -1) { return null; }
        return SingletonConfig<CardManager>.Instance.GetCardTypeBase((ECardTypeIcon)type);
    }

    public Color GetCardTypeTint()
    {
        // Falls back to white when there is no CardManager or the type is -1.
        if (SingletonConfig<CardManager>.Instance)
        {
            int type = GetCardType();
            if(type == -1) { return Color.white; }
            return SingletonConfig<CardManager>.Instance.GetCardTypeTint((ECardTypeIcon)type);
        }    
        return Color.white;
    }

    public Color GetCardTypeTintAlt()
    {
        // Alternate tint for the same mapping; type -1 gives white.
        int type = GetCardType();
        if(type == -1) { return Color.white; }
        return SingletonConfig<CardManager>.Instance.GetCardTypeTintAlt((ECardTypeIcon)type);
    }

    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

        // Flags the owner so card values are recalculated after an effect is added.
        if (Owner)
        {
            Owner.RefreshCardValues = true;
        }

    }

    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

        // Same refresh flag when an effect is removed.
        if (Owner)
        {
            Owner.RefreshCardValues = true;
        }

    }
	
	bool WillExpireBeforeCast(CardEffectBase effect)
	{
		// Only effects with a NotchCharge can run out before the cast, and only while the card is
		// Inactive or Charging.
		NotchCharge charge = effect.GetComponent<NotchCharge>();
		if(charge)
		{
			if (CurrentState == ECardState.Inactive || CurrentState == ECardState.Charging)
			{
				int current_notch_time = (int)charge.ChargeCounter.CurrentValue;
				if(current_notch_time < 0) { current_notch_time = 0; }
				// Notches left on the effect, with a negative counter treated as 0. A counter at 3
				// of 5 leaves 2.
				int notches = (int)(charge.ChargeCounter.EndValue - current_notch_time);
				int relevant_notch_value = Owner.GetModifiedNotches(GetChargeNotches(), this);
				// If this card's charge, adjusted by the owner, is longer than that (for example 4
				// against 2), the effect ends first. This reads Owner, so the owner must be set.
				if(relevant_notch_value > notches)
				{
					return true;
				}
			}
		}
		return false;
	}

    public void UpdateBuffs()
    {
        var effects = GetEffectsToCast<HealthModifier>();

        // All HealthModifiers are reset first, so the values computed below replace the old ones
        // instead of stacking on them.
        foreach (var effect in effects)
        {
            effect.BuffFactor = 1;
            effect.BuffAbsolute = 0;

            // A new list per call stops modifier names from piling up across refreshes.
            effect.AdditionalModifiers = new List<string>();
        }

        List<CardStatsModifier> CardStatChanges = GetActiveEffectsOfTypeWithParent<CardStatsModifier>();
        List<AddModifiers> ModifierAdders = GetActiveEffectsOfTypeWithParent<AddModifiers>();

        var damage_effects = GetEffectsToCast<DealDamage>();
        foreach (DealDamage _damage in damage_effects)
        {
            List<HealthModificationScaler> UseDamageScalers = new List<HealthModificationScaler>();

            List<CardStatsModifier> UseCardStatsMods = new List<CardStatsModifier>();

            if (Owner)
            {
                // Health scalers affect damage only when the card has an owner. Each scaler counts
                // if it is in the Dealing direction, still active at cast time, and matches either
                // this damage effect or the owner.
                List<HealthModificationScaler> HealthScalers = GetActiveEffectsOfTypeWithParent<HealthModificationScaler>();

                foreach (HealthModificationScaler scaler in HealthScalers)
                {
                    // Do not use health scalers that will expire before the actual cast time
                    if (WillExpireBeforeCast(scaler))
                    {
                        continue;
                    }

                    if (scaler.Direction == HealthModificationScaler.ModifierDirection.Dealing)
                    {
                        if (scaler.Match(_damage))
                        {
                            UseDamageScalers.Add(scaler);
                        }
                        else if (Owner && scaler.Match(Owner))
                        {
                            UseDamageScalers.Add(scaler);
                        }
                    }
                }

                foreach (CardStatsModifier stat in CardStatChanges)
                {
                    // Card stat modifiers are chosen by the damage effect's ModifierTypes.
                    if (stat.Match(_damage.ModifierTypes))
                    {
                        UseCardStatsMods.Add(stat);
                    }
                }
            }

            // The two combined factors are multiplied and the two combined absolute values are
            // added.
            _damage.BuffFactor = HealthModificationScaler.GetCombinedFactor(UseDamageScalers) * CardStatsModifier.GetCombinedFactor(UseCardStatsMods);
            _damage.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(UseDamageScalers) + CardStatsModifier.GetCombinedAbsoluteValue(UseCardStatsMods);

            foreach (AddModifiers addMod in ModifierAdders)
            {
                // Every AddModifiers effect adds its modifier names to each damage effect.
                _damage.AdditionalModifiers.AddRange(addMod.Modifiers);
            }
        }

        var heal_effects = GetEffectsToCast<Heal>();

        foreach (Heal _heal in heal_effects)
        {
            List<HealthModificationScaler> UseHealingScalers = new List<HealthModificationScaler>();

            List<CardStatsModifier> UseCardStatsMods = new List<CardStatsModifier>();

            // Heals pick up card stat modifiers that will still be active at cast time and that
            // match their ModifierTypes.
            foreach (CardStatsModifier stat in CardStatChanges)
            {
                // Do not use card stat increases that will expire before the actual heal cast time
                if (WillExpireBeforeCast(stat))
                {
                    continue;
                }

                if (stat.Match(_heal.ModifierTypes))
                {
                    UseCardStatsMods.Add(stat);
                }
            }

            _heal.BuffFactor = HealthModificationScaler.GetCombinedFactor(UseHealingScalers) * CardStatsModifier.GetCombinedFactor(UseCardStatsMods);
            _heal.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(UseHealingScalers) + CardStatsModifier.GetCombinedAbsoluteValue(UseCardStatsMods);

        }

        var shield_effects = GetEffectsToCast<Shield>();

        foreach (Shield _shield in shield_effects)
        {
            List<CardStatsModifier> UseCardStatsMods = new List<CardStatsModifier>();

            foreach (CardStatsModifier stat in CardStatChanges)
            {
                // Do not use card stat increases that will expire before the actual heal cast time
                if (WillExpireBeforeCast(stat))
                {
                    continue;
                }

                if (stat.Match(_shield.ModifierTypes))
                {
                    UseCardStatsMods.Add(stat);
                }
            }

            // Shields take their buff only from card stat modifiers.
            _shield.BuffFactor = CardStatsModifier.GetCombinedFactor(UseCardStatsMods);
            _shield.BuffAbsolute = CardStatsModifier.GetCombinedAbsoluteValue(UseCardStatsMods);

        }

    }

    /// <summary>
    /// The icon is passed by ref and left unchanged when no rule below matches.
    /// </summary>
    public void GetTargetingIcon(ref Sprite icon)
    {
        List<CardEffectBase> effect_list = GetEffectsToCast<CardEffectBase>();

        foreach(CardEffectBase effect in effect_list)
        {
            // A Splash or SplashHeal effect that is not a perk sets the icon and returns early,
            // ahead of the targeting-mode icons.
            if (effect.StatusEffectType != ECardEffect.None && effect.GetComponent<Perk>() == null)
            {
				bool perked = false;
				// An effect triggered by a perk-bearing attack response counts as a perk and is
				// skipped.
				for(int i = 0; i < effect_list.Count; i++)
				{
					CombatantAttackResponse comb_attack_response = effect_list[i] as CombatantAttackResponse;
					if(comb_attack_response && comb_attack_response.GetComponent<Perk>() != null && comb_attack_response.TriggeredEffect == effect)
					{
						perked = true;
						break;
					}
				}
				if(perked)
				{
					continue;
				}


                if (effect.StatusEffectType == ECardEffect.Splash || effect.StatusEffectType == ECardEffect.SplashHeal)
                {
                    icon = SingletonConfig<CardManager>.Instance.PerkIcons[(int)effect.StatusEffectType];
                    if (icon)
                    {
                        return;
                    }
                }
            }
        }

        Targeting primary_effect = GetPrimaryEffect();
        if(primary_effect)
        {
            // Otherwise the icon follows the primary effect's targeting mode and whether the card
            // is friendly (Defense, Buff) or hostile (Attack, DeBuff). TraitShort cards get no
            // multi-target or random icon.
            if(primary_effect.TargetMode == Targeting.ETargetMode.Multi)
            {
                if(CardType == ECardType.Defense || CardType == ECardType.Buff)
                {
                    icon = SingletonConfig<CardManager>.Instance.MultiTargetFriendlyIcon;
                }
                else if(CardType == ECardType.Attack || CardType == ECardType.DeBuff)
                {
                    icon = SingletonConfig<CardManager>.Instance.MultiTargetEnemyIcon;
                }
            }
            else if(primary_effect.IsRandom())
            {
                if(CardType == ECardType.Defense || CardType == ECardType.Buff)
                {
                    icon = SingletonConfig<CardManager>.Instance.RandomTargetFriendlyIcon;
                }
                else if(CardType == ECardType.Attack || CardType == ECardType.DeBuff)
                {
                    icon = SingletonConfig<CardManager>.Instance.RandomTargetEnemyIcon;
                }
            }
            else if(primary_effect.TargetMode == Targeting.ETargetMode.Single || primary_effect.TargetMode == Targeting.ETargetMode.Self)
            {
                icon = SingletonConfig<CardManager>.Instance.SingleTargetIcon;
            }

        }
    }
    
    public List<Sprite> GetStatusIcons()
    {
        List<Sprite> icons = new List<Sprite>();
        List<CardEffectBase> effect_list = GetEffectsToCast<CardEffectBase>();

        foreach(CardEffectBase effect in effect_list)
        {
            // Adds the Flurry icon for each effect with a FlurryCharge; Distinct then keeps a
            // single copy.
            if(effect.GetComponent<FlurryCharge>() != null)
            {
                Sprite icon = SingletonConfig<CardManager>.Instance.PerkIcons[(int)ECardEffect.Flurry];
                if(icon)
                {
                    icons.Add(icon);
                }
            }
        }

        return icons.Distinct().ToList();
    }
    
    public List<Sprite> GetPerkIcons()
    {
        var icons = new List<Sprite>();

        Targeting primary_effect = GetPrimaryEffect();
        
        var perk_activators = GetComponents<PerkActivator>();

        foreach (var perk_activator in perk_activators)
        {
            if (perk_activator)
            {
                // While owned, only active perks show. With no owner the card is a preview and
                // every typed perk shows.
                if (perk_activator.PerkedUp || !Owner)
                {
                    if (perk_activator.perkType != ECardEffect.None)
                    {
                        icons.Add(SingletonConfig<CardManager>.Instance.PerkIcons[(int)perk_activator.perkType]);
                    }
                }
            }
        }

        return icons;
    }

    public List<Sprite> GetAllPerkIcons()
    {
        var icons = new List<Sprite>();

        Targeting primary_effect = GetPrimaryEffect();

        var perk_activators = GetComponents<PerkActivator>();

        foreach (var perk_activator in perk_activators)
        {
            // Every typed perk shows, whether or not it is active.
            if (perk_activator && perk_activator.perkType != ECardEffect.None)
            {
                icons.Add(SingletonConfig<CardManager>.Instance.PerkIcons[(int)perk_activator.perkType]);
            }
        }

        return icons;
    }
	
	public void GetPerkInfoItems(PerkActivator perk_activator, ref List<InfoItem> card_effects, ref List<InfoItem> status_effects)
	{
		// Finds the slot holding this activator's Id. An activator in no slot adds nothing.
		int found_slot = perkSlots.FindIndex(x => { return x != null && x.Id == perk_activator.Id; });
		if( found_slot > -1)
		{
			GetPerkInfoItems((ECardPerkSlot)found_slot, ref card_effects, ref status_effects);
		}
	}
	
	public void GetPerkInfoItems(ECardPerkSlot slot, ref List<InfoItem> card_effects, ref List<InfoItem> status_effects)
	{
		// A null slot adds nothing; otherwise the card's current level is used.
		PerkActivator perk_activator = perkSlots[(int)slot];
		if(perk_activator != null)
		{
			GetPerkInfoItems(perk_activator, Level, ref card_effects, ref status_effects);
		}
	}

    void GetPerkInfoItems(PerkActivator perk_activator, int level_to_use, ref List<InfoItem> card_effects, ref List<InfoItem> status_effects)
    {
        List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();
        // A card with no owner shows its perks as active.
        bool perked_up = perk_activator.PerkedUp || !Owner;
        string desc = string.Empty;
        string duration = string.Empty;
        ECardEffect card_effect_type = ECardEffect.None;
        CardEffectBase item = null;

        foreach (CardEffectBase effect in effects)
		{
			Perk perk = effect.GetComponent<Perk>();
			// An effect with a Perk component controlled by this activator supplies the text. For
			// an attack response the triggered effect describes itself. The loop stops at the
			// first such match.
			if (perk != null && perk_activator.ControlsPerk(perk))
			{
				CardEffectBase perked_effect = effect;
				CombatantAttackResponse response = effect as CombatantAttackResponse;
				if (response && response.TriggeredEffect)
				{
					perked_effect = response.TriggeredEffect;
				}
				Targeting target = perked_effect.GetComponent<Targeting>();
				desc = perked_effect.GetEffectInfo(target, ref duration, EvolutionLevel, level_to_use, false);
				item = effect;
				if (effect.StatusEffectType != ECardEffect.None && SingletonConfig<CardManager>.Instance)
				{
					card_effect_type = effect.StatusEffectType;
				}
				break;
			}
			else
			{
				// An IPerkable effect gets fixed text by perk type. This branch does not stop the
				// loop, so a later match replaces item and desc.
				IPerkable perkable = effect as IPerkable;
				if (perkable != null && perk_activator.ControlsPerk(perkable))
				{
					item = effect;
					switch (perk_activator.perkType)
					{
						case ECardEffect.CriticalHit:
							desc = "EFFECT_CRITICALHIT".Localise();
							card_effect_type = ECardEffect.CriticalHit;
							// A critical hit also gets a status row, but only while the perk is
							// active.
							if (desc != string.Empty)
							{
								if (perked_up)
								{
									status_effects.Add(new InfoItem(effect, card_effect_type, desc, string.Empty, false, false));
								}
							}
							break;
						case ECardEffect.ShieldBreak:
							desc = "EFFECT_SHIELDBREAK_INFO".Localise();
                            card_effect_type = ECardEffect.ShieldBreak;
							break;
						case ECardEffect.ShieldPierce:
							desc = "EFFECT_SHIELDPIERCE_INFO".Localise();
                            card_effect_type = ECardEffect.ShieldPierce;
                            break;
						default:
							Debug.LogError("Dunno how to deal with this perk activator: " + perk_activator.perkType, gameObject);
							break;
					}
				}
			}
		}
        if (desc != string.Empty)
        {
            // One row marked as a perk, with the perk's chance at the level shown.
            InfoItem perked_up_card_Effect = new InfoItem(item, card_effect_type, desc, duration, true, perked_up);
            perked_up_card_Effect.PerkChance = perk_activator.GetProbability(level_to_use);
            card_effects.Add(perked_up_card_Effect);
        }
        else if (perk_activator.perkType == ECardEffect.Leech)
        {
            // A Leech perk with no text found gets fixed text; item may be null here.
            desc = "EFFECT_LEECH_PERK_ACTIVE".Localise();
            card_effect_type = ECardEffect.Leech;
            card_effects.Add(new InfoItem(item, card_effect_type, desc, string.Empty, true, perked_up));
        }

    }
	
	public void GetInfoItems(ref List<InfoItem> card_effects, ref List<InfoItem> status_effects, bool card_in_play, bool maxed_out = false)
	{
		// maxed_out shows the tier's top level instead of the card's current level.
		int level = 0;
		if(maxed_out)
		{
			level = SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1;
		}
		else
		{
			level = Level;
		}

        List<CardEffectBase> effect_list = GetEffectsToCast<CardEffectBase>();
        Targeting primary_effect = GetPrimaryEffect();
        if(primary_effect)
        {
            CardEffectBase primary_effect_comp = primary_effect.GetComponent<CardEffectBase>();
            // The primary effect is moved to the front so its row comes first and survives the
            // Description deduplication at the end.
            if(primary_effect_comp && effect_list.Count > 0)
            {
                //move the primary effect to the front of the list
                int primary_effect_index = -1;
			    for(int i = 0; i < effect_list.Count; i++)
				{
				    if(effect_list[i] == primary_effect_comp)
				    {
					    primary_effect_index = i;
				    }
                }
                if(primary_effect_index > 0)
                {
                    effect_list.RemoveAt(primary_effect_index);
                    effect_list.Insert(0, primary_effect_comp);
                }
            }
        }

        foreach (CardEffectBase effect in effect_list)
        {
            // One row per collected effect, skipping perks and effects hidden by talents; see
            // GetInfoItemCardEffect_Internal.
            GetInfoItemCardEffect_Internal(ref card_effects, effect, level);
        }

        var perk_activators = GetComponents<PerkActivator>();

        for (int i = 0; i < perk_activators.Length; i++)
        {
            // Perk rows come from the activator components, in component order.
            GetPerkInfoItems(perk_activators[i], level, ref card_effects, ref status_effects);
        }

        // Effects active on the card itself are described as lingering, with tier and level 0. The
        // source card's title is added in brackets after the text.
        List<CardEffectBase> active_effects = GetActiveEffectsOfType<CardEffectBase>(false);
        foreach (CardEffectBase risk_reward in active_effects)
        {
            //add up any risk & reward items.
            if (risk_reward)
            {
                Targeting target = risk_reward.GetComponent<Targeting>();
                string lingering_duration = string.Empty;
                string desc = risk_reward.GetEffectInfo(target, ref lingering_duration, 0, 0, true);

                if (desc != string.Empty)
                {
                    if (risk_reward.Card)
                    {
                        desc = string.Format("{1} ({0})", risk_reward.Card.Title.Localise(), desc);
                    }

                    status_effects.Add(new InfoItem(risk_reward, risk_reward.StatusEffectType, desc, lingering_duration));
                }
            }
        }

        //card stat changers and Health Modifiers that might affect this card
        Tags tags = GetComponent<Tags>();
        // Effects on the owner are included when they change this card. A CardStatsModifier must
        // match the card's tag names. A HealthModificationScaler must match the tags or the owner,
        // and Dealing scalers only apply to attack cards.
        if (Owner)
        {
            //load up all the effects.
            List<CardEffectBase> all_effects = Owner.GetActiveEffectsOfType<CardEffectBase>(false);
            foreach (CardEffectBase effect in all_effects)
            {
                if (effect)
                {
                    bool include = false;

                    CardStatsModifier card_stat_change = effect as CardStatsModifier;
                    if (card_stat_change && tags && card_stat_change.Match(tags.Names))
                    {
                        include = true;
                    }

                    HealthModificationScaler hp_modifier = effect as HealthModificationScaler;
                    if (hp_modifier)
                    {
                        bool include_type = true;
                        if (hp_modifier.Direction == HealthModificationScaler.ModifierDirection.Dealing && CardType != ECardType.Attack)
                        {
                            include_type = false;
                        }

                        if (include_type && tags)
                        {
                            if (hp_modifier.Match(tags.Names))
                            {
                                include = true;
                            }
                        }
                        if (Owner && include_type && hp_modifier.Match(Owner))
                        {
                            include = true;
                        }
                    }

                    if (include)
                    {
                        // The modifier is described at its source ability's or card's level, or at
                        // 0 if it has neither.
                        int modifier_level = 0;
                        if (effect.Ability)
                        {
                            modifier_level = effect.Ability.Level;
                        }
                        else if (effect.Card)
                        {
                            modifier_level = effect.Card.Level;
                        }
                        Targeting target = effect.GetComponent<Targeting>();
                        string lingering_duration = string.Empty;
                        string desc = effect.GetEffectInfo(target, ref lingering_duration, EvolutionLevel, modifier_level, true);

                        if (desc != string.Empty)
                        {
                            if (effect.Card)
                            {
                                desc = string.Format("{1} ({0})", effect.Card.Title.Localise(), desc);
                            }
                            else if (effect.Ability)
                            {
                                desc = string.Format("{1} ({0})", effect.Ability.abilityName.Localise(), desc);
                            }

                            status_effects.Add(new InfoItem(effect, effect.StatusEffectType, desc, lingering_duration));
                        }
                    }
                }
            }
        }

        // While a guild war event names this card as its brag card, a row shows the bonus
        // percentage and the event's localised name.
        if (SingletonConfig<GuildWarController>.Instance != null && SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null && SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.bragCard.Id == Id)
        {
            card_effects.Add(
                new InfoItem(null,
                    ECardEffect.None,
                    string.Format("GW_BRAG_CARD_INFO".Localise(), SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage, SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.eventName.Localise()),
                    string.Empty)
            );
        }
        
        // Rows with the same Description are merged and the first is kept, so earlier rows such as
        // the primary effect win.
        card_effects = card_effects.Distinct(new InfoItemCompare()).ToList();
		
	}

    void GetInfoItemCardEffect_Internal(ref List<InfoItem> card_effects, CardEffectBase card_effect, int level_to_use, bool maxed_out = false)
    {
        InfoItem item = null;
        if (card_effect)
        {
            string desc = string.Empty;
            string duration = string.Empty;

            ECardEffect card_effect_type = ECardEffect.None;

            Perk effect_perk = card_effect.GetComponent<Perk>();
            
            // With an owner, an effect that is the target of an inactive TalentLevelUp is hidden
            // completely.
            if (Owner)
            {
                TalentLevelUp[] level_up_talents = card_effect.GetComponents<TalentLevelUp>();
                for (int i = 0; i < level_up_talents.Length; i++)
                {
                    if (!level_up_talents[i].IsActive && level_up_talents[i].effectToLevelUp && level_up_talents[i].effectToLevelUp.Id == card_effect.Id)
                    {
                        return;
                    }
                }
            }

            if (effect_perk == null)
            {
                // An effect triggered by a perk-bearing attack response is treated as a perk. Perk
                // text comes from GetPerkInfoItems instead.
                List<CombatantAttackResponse> response_effects = GetEffectsToCast<CombatantAttackResponse>();
                foreach (CombatantAttackResponse response in response_effects)
                {
                    if (response.TriggeredEffect == card_effect)
                    {
                        effect_perk = response.GetComponent<Perk>();
                        break;
                    }
                }
            }

            if (effect_perk == null)
            {
                Targeting target = card_effect.GetComponent<Targeting>();
				int evoLevel = this.EvolutionLevel;
				int levelToUse = level_to_use;
                if (Owner && !maxed_out)
                {
                    // Talents can raise the tier and level used for the text, but not for the
                    // maxed-out view.
                    Owner.OverrideLevelsBasedOnTalents(card_effect as ICardLevelUp, ref evoLevel, ref levelToUse);
                }
				desc = card_effect.GetEffectInfo(target, ref duration, evoLevel, levelToUse, false, maxed_out);
                if (card_effect.StatusEffectType != ECardEffect.None && SingletonConfig<CardManager>.Instance)
                {
                    card_effect_type = card_effect.StatusEffectType;
                }

                if (card_effect.StatusEffectType == ECardEffect.ShieldPierce || card_effect.StatusEffectType == ECardEffect.ShieldBreak)
                {
                    // Shield pierce and shield break lose their status icon on this row; the
                    // explanation row below covers them.
                    card_effect_type = ECardEffect.None;
                }
            }

            if (desc != string.Empty)
            {
                // The primary effect with no status type uses the card-type icon and tint. Other
                // effects use the perk icon for their type.
                if (card_effect_type == ECardEffect.None && card_effect.GetComponent<Targeting>() == GetPrimaryEffect())
                {
                    item = new InfoItem(card_effect, GetCardTypeIcon(), desc, duration, GetCardTypeTint());
                    card_effects.Add(item);
                }
                else
                {
                    item = new InfoItem(card_effect, card_effect_type, desc, duration);
                    card_effects.Add(item);
                }
            }

            if (card_effect.StatusEffectType == ECardEffect.ShieldPierce || card_effect.StatusEffectType == ECardEffect.ShieldBreak)
            {

                bool is_perked = false;

                var card_as_perkable = card_effect as IPerkable;

                var perk_activators = GetComponents<PerkActivator>();

                if (card_as_perkable != null)
                {
                    
                    for (int i = 0; i < perk_activators.Length; i++)
                    {
                        if (perk_activators[i].ControlsPerk(card_as_perkable))
                        {
                            is_perked = true;
                        }
                    }
                }

                // Unless a PerkActivator controls the effect, a separate row explains shield
                // pierce or shield break using the key "EFFECT_<TYPE>_INFO".
                if (!is_perked)
                {
                    item = new InfoItem(card_effect, card_effect.StatusEffectType, string.Format("EFFECT_{0}_INFO", card_effect.StatusEffectType.ToString().ToUpper()).Localise(), string.Empty);
                    card_effects.Add(item);
                }
            }
        }
    }

    public void GetInfoItemCardEffect(ref List<InfoItem> card_effects, CardEffectBase card_effect, bool maxed_out = false)
    {
        int level = 0;
        if (maxed_out)
        {
            level = SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1;
        }
        else
        {
            level = Level;
        }

        // Adds rows only if the given effect is one of the collected effects. maxed_out also turns
        // off talent level overrides.
        List<CardEffectBase> effect_list = GetEffectsToCast<CardEffectBase>();
        foreach (CardEffectBase effect in effect_list)
        {
            if (effect && effect == card_effect)
            {
                GetInfoItemCardEffect_Internal(ref card_effects, card_effect, level, maxed_out);
            }
        }
    }

	public bool IsPerked(CardEffectBase effect)
	{
		Perk perk = effect.GetComponent<Perk>();

        var perk_activators = GetComponents<PerkActivator>();

        var effect_as_perkable = effect as IPerkable;
		
		for(int i = 0; i < perk_activators.Length; i++)
		{
            // Only active activators count. With a Perk component, the activator must control that
            // perk. Otherwise the effect must be IPerkable, allowed to perk and controlled.
            if (perk_activators[i].PerkedUp)
		    {
                if (perk)
                {
                    if (perk_activators[i].ControlsPerk(perk))
                    {
                        return true;
                    }
                }
                else if (effect_as_perkable != null && effect_as_perkable.CanPerk() && perk_activators[i].ControlsPerk(effect_as_perkable))
                { 
                    return true;
                }
		    }
		}
		return false;
	}
	
	public int GetPreviewHealthDelta(Combatant target_combatant)
	{
		int result = 0;
		// Opposite factions count enemy-targeted effects, and the same faction counts
		// ally-targeted ones. Owner must be set.
		bool targeting_opposite = !(target_combatant.Faction == Owner.Faction);
		// Reads every HealthModifier in the children, inactive ones included, not only the
		// collected effects. Charged effects are left out.
		HealthModifier[] hp_modifiers = GetComponentsInChildren<HealthModifier>(true);
		foreach(HealthModifier effect in hp_modifiers)
		{
			if(effect.GetComponent<Charge>() == null)
			{
				CombatantTargeting comb_targeting = effect.GetComponent<CombatantTargeting>();
				if(comb_targeting)
				{
                    if (targeting_opposite && comb_targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
					{
                        // Damage is passed through the target's buffs and defences before being
                        // added.
                        result += target_combatant.GetDamageWithBuffs(effect.GetBuffedValue(EvolutionLevel, Level), effect.ModifierTypes, null, false);
					}
                    else if (!targeting_opposite && comb_targeting.TargetFaction == Targeting.ETargetFaction.Ally)
					{
                        result += effect.GetBuffedValue(EvolutionLevel, Level);
					}
				}
			}
		}
		return result;
	}

    public static string GetCardTypeNameForMission(ECardType card_type)
    {
        // TraitShort and any other type get the generic mission text.
        switch (card_type)
        {
            case ECardType.Attack:
                return "MISSION_ATTACK_CARDS".Localise();
            case ECardType.Defense:
                return "MISSION_DEFENSE_CARDS".Localise();
            case ECardType.Buff:
                return "MISSION_BUFF_CARDS".Localise();
            case ECardType.DeBuff:
                return "MISSION_DEBUFF_CARDS".Localise();
            default:
                return "MISSION_CARDS".Localise();
        }
    }

    public void SetAllMaxedOut()
    {
        // The tier is set first because GetTotalLevels depends on EvolutionLevel.
        EvolutionLevel = GetMaxEvolutionLevel();
        Level = SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1;
    }

    public void SetAllMaxedOutForNextEvoLevel()
	{
		// Reads the tier through the getter, adds one, then puts the level at the top of that
		// tier.
		EvolutionLevel++;
        Level = SingletonConfig<CardManager>.Instance.GetTotalLevels(EvolutionLevel) - 1;
    }
	
	public Targeting GetPrimaryEffect()
	{
		Targeting result = null;
		// Attack cards need the first targeting that aims at enemies and not at itself, or the
		// result is null. Other cards use the first collected targeting.
		List<Targeting> target_effects = GetEffectsToCast<Targeting>();
		if(target_effects.Count > 0)
		{
			//if its an attack the primary effect has to be an enemy factions effect to be counted as the primary effect.
			if(CardType == ECardType.Attack)
			{
				for(int i = 0; i < target_effects.Count; i++)
				{
					if(target_effects[i].TargetMode != Targeting.ETargetMode.Self && target_effects[i].TargetFaction == Targeting.ETargetFaction.Enemy)
					{
						result = target_effects[i];
						break;
					}
				}
			}
			else
			{
				result = target_effects[0];
			}
		}

		return result;
	}

	public void AddPerkIncrease(string perk_id, float increase)
	{
        if (perkSlots != null && perkSlots.Count > 0)
        {
            PerkActivator found_perk = perkSlots.Find(x => { return x != null && x.Id == perk_id; });
            if (found_perk != null)
            {
                // Replaces the perk's probability increase with the given value; it does not add
                // to it.
                found_perk.ProbabilityIncrease = increase;
            }
            else
            {
                Debug.LogError("Cannot find the given perk " + perk_id + " in a slot in card " + Id);
            }
        }
        else
        {
            Debug.LogError("There isn't any perk slot set up");
        }
    }

    // Get the probability you would have after using the given number of cards as material for perks upgrade
    public void SetPerkProbabilityIncrease(string perk_id, int numCardsUsed)
    {
        if (perkSlots != null && perkSlots.Count > 0)
        {
            // The slot index found here is passed to CardFusion as the ECardPerkSlot.
            int found_perk_index = perkSlots.FindIndex(x => { return x != null && x.Id == perk_id; });
            if (found_perk_index > -1)
            {
                PerkActivator perk = perkSlots[found_perk_index];
                
                // Probability after one more card, scaled to percent and rounded to one decimal.
                // For example, 0.1234 becomes 12.34, then 12.3.
                float newProbability = SingletonConfig<CardFusion>.Instance.GetPCTT(this.CardRarity, (ECardPerkSlot)(found_perk_index), numCardsUsed + 1) * 100;
                float newProbabilityFormatted = (float)Math.Round(newProbability, 1, MidpointRounding.AwayFromZero);

                // Stored as the difference from the base chance: 12.3 against a base of 10 gives
                // 2.3.
                perk.ProbabilityIncrease = newProbabilityFormatted - perk.Probability;
            }
            else
            {
                Debug.LogError("Cannot find the given perk " + perk_id + " in a slot in card " + Id);
            }
        }
        else
        {
            Debug.LogError("There isn't any perk slot set up");
        }
    }

    /// <summary>
    /// Serialised as the enum name, not its number.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public ECardEvolutionLevels evolveUnlockedAtLevel;
	
	/// <summary>
	/// SSRare is what IsLegendary tests for; WarnRarity treats Rare and above as rare.
	/// </summary>
	public enum ECardRarity
	{	
		Common = 0,
		Uncommon = 1,
		Rare = 2,
		SuperRare  = 3,
		SSRare = 4
	}

	public enum EBuffDirection
	{
	    Up = 0,
	    Down = 1,
	    None = 2
	}
	
    /// <summary>
    /// Count marks the number of entries and is not a real card type.
    /// </summary>
    public enum ECardType
    {
        Attack = 0,
        Defense,
        Buff,
        DeBuff,
        TraitShort,
        Count
    }

    public enum ECardAttackType
    {
        None,
        Melee,
        Ranged,
        Magic
    }

    public enum ECardDamageType
    {
        Normal = 0,
        ShieldSmash,
        Pierce
    }

    public enum ECardDefenseType
    {
        None,
        Heal,
        Shield
    }
	
	[Serializable]
	public enum ECardElement
	{
		Neutral = 0,
		Fire,
        Water,
        Earth,
        Air,
		Spirit
	}

	/// <summary>
	/// The integer value of each entry indexes CardManager.PerkIcons, so reordering or inserting
	/// entries changes which icon each effect shows.
	/// </summary>
	public enum ECardEffect
    {
        None = 0,
        AttackDown,
        AttackUp,
        Bleed,
        Burn,
        Confuse,
        DefenceDown,
        DefenceUp,
        Freeze,
        Haste,
        Poison,
        Shock,
        Sleep,
        Stun,
        Interrupt,
        CriticalHit,
        Splash,
        Slow,
        Leech,
        Oil,
        Storm,
        Terra,
        Darken,
        Wet,
        Chill,
        Reset,
        Regen,
        Sap,
        Taunt,
        AccuracyDown,
        AccuracyUp,
        CardStatsDown,
        Agility,
        CardStatsUp,
        MaxHPUp,
        MaxHPDown,
        Flurry,
        Charm,
        SplashHeal,
        Counter,
        ShieldBreak,
        ShieldPierce,
        Warped,
        Recoil,
        Break,
        Awaken,
        Cure_All,
        CurePoison,
        CureShock,
        CureBurn,
        CureConfuse,
        CureChill,
        LuckUp,
        LuckDown,
        Immune_To_Stun,
        Immune_To_Confuse,
        Immune_To_Burn,
        Drown,
        Bamboozle,
        Crescendo,
        Immune_To_Bleed,
        Immune_To_Shock,
        Immune_To_Poison,
        Immune_To_Chill,
        DamageMultiplier,
        Extend_Burn,
        Extend_Bleed,
        Extend_Shock,
        Extend_Poison,
        Extend_Chill,
        TraitUp,
        TraitDown,
        Backstab,
        Immune_To_Accuracydown,
        Heal,
        AddShieldValue,
        Radiation,
        Demented,
        CureDOT,
        CureDebuff,
        CureWeakness,
        Immune_to_DOT,
        Immune_to_DEBUFF,
        Immune_to_Weakness,
    }

	/// <summary>
	/// The order a card moves through during play.
	/// </summary>
	public enum ECardState
	{
		Inactive = 0,
		Charging,
		PerformingAction,
		WaitingToFinish
	}

    /// <summary>
    /// Matches the 0, 1 and 2 returned by GetCardType.
    /// </summary>
    public enum ECardTypeIcon
    {
        Attack = 0,
        Defend,
        Heal,
    }

    /// <summary>
    /// The number of entries sets GetMaxEvolutionLevel: five entries give a top tier of 4.
    /// </summary>
    public enum ECardEvolutionLevels
    {
        E0 = 0,
        E1,
        E2,
        E3,
        E4
    }
    
    /// <summary>
    /// Index into perkSlots; CardFusion receives the slot as this type.
    /// </summary>
    public enum ECardPerkSlot
    {
        Slot1 = 0,
        Slot2,
        Slot3
    }
}
