/*
 * Holds a hero archetype's configuration and its per-player progress: experience, level, skill
 * points, equipped abilities and card decks. Awake builds the child ArchetypeAbility instances,
 * which Abilities re-reads from the hierarchy on every access, and empties Decks. It must run
 * before CopyFromPersistence fills that state from an ArchetypePersistence and the player's card
 * collection, and GetPersistentData turns the same state back into ids for saving. The Experience
 * setter turns gained experience into levels and skill points, and UpgradeAbility spends gold,
 * sends an upgrade command and applies the new level only when the server's costs match the local
 * ones.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

/// <summary>
/// Pairs a base weapon with the weapon this archetype uses instead; GetReplacementWeapon compares
/// the resolved references, not names.
/// </summary>
[System.Serializable]
public class WeaponReplacement
{
    public OnDemandGameObject onDemandBaseWeapon;
    public OnDemandGameObject onDemandReplacementWeapon;
}

/// <summary>
/// Scales weapons whose name contains Family, matched case-insensitively by GetWeaponScale;
/// ScaleModifier defaults to 1, which leaves the size unchanged.
/// </summary>
[System.Serializable]
public class WeaponScale
{
    public string Family;
    public float ScaleModifier = 1;
}

public class Archetype : TimedResource
{
    /// <summary>
    /// Written to and read from JSON under the key combatantId through ConfigResourceConverter
    /// rather than as the prefab itself.
    /// </summary>
    [JsonProperty("combatantId"), JsonConverter(typeof(ConfigResourceConverter))]
    public Combatant combatantPrefab;
    [JsonProperty]
    public string archetypeName;
    [JsonProperty]
    public string description;
    public Color textColor;
    public Sprite archetypeIcon;
    public Sprite limitBreakChargeFill;
    public Sprite limitBreakBorder;
	public Sprite achetypeBanner;
    public Sprite archetypeBoard;
    public Sprite archetypeBodyIcon;
    public OnDemandSprite heroPackImage;
    public OnDemandSprite heroPreviewImage;
    public OnDemandGameObject onDemandHeroManagementProp;

    public string propAnimationState;
    [JsonProperty, JsonConverter(typeof(StringEnumConverter))]
    public Class archetypeClass;
    [JsonProperty]
    public ExperienceLevels experienceLevels;
    [JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
    public List<ArchetypeAbility> abilities;
    public List<WeaponReplacement> WeaponReplacements;
    public List<WeaponScale> WeaponFamilyScale;
    [UnityEngine.Serialization.FormerlySerializedAs("onDemandInitialCards")]
    public List<OnDemandCard> initialCards;
    /// <summary>
    /// Id form of initialCards, serialized under the JSON key initialCards; OnBeforeExportConfig
    /// rebuilds it from initialCards before each export.
    /// </summary>
    [JsonProperty("initialCards")]
    private List<string> initialCardIds = new List<string>();
    [JsonProperty]
    public List<Card.ECardElement> elements;

    /// <summary>
    /// Runtime progress, loaded by CopyFromPersistence and saved by GetPersistentData; Reset zeroes
    /// only level and experience.
    /// </summary>
    private int experience;
    private int level;
    private int skillPoints;

    private int skillLevel;
	
    /// <summary>
    /// Maps each ability slot type to the Id of the ability in it, so at most one ability per type
    /// is equipped; stays null until loaded or until the first EquipAbility.
    /// </summary>
    private Dictionary<ArchetypeAbility.AbilityType, string> abilitiesEquipped;

    // Persistence as saved in the json config.
    public class ArchetypePersistence
    {
        public string id;
        public int experience;
        public int level;
        public int skillPoints;
        public int skillLevel;
        /// <summary>
        /// Only abilities at Level 0 or above are written here, so an ability still at the -1 that
        /// Awake gives it is left out.
        /// </summary>
        public Dictionary<string, int> abilityLevels = new Dictionary<string, int>();
        public Dictionary<ArchetypeAbility.AbilityType, string> abilitiesEquipped = new Dictionary<ArchetypeAbility.AbilityType, string>();
        /// <summary>
        /// Each inner list holds card PersistenceIds, which CopyFromPersistence looks up in the
        /// player's collection.
        /// </summary>
        public List<List<string>> decks;
        public int attackDeckIndex;
        public int defenceDeckIndex;
        
    }

    /// <summary>
    /// Builds the save record from current state. abilitiesEquipped is assigned by reference, so
    /// the record and this archetype share one dictionary until it is serialized.
    /// </summary>
    public ArchetypePersistence GetPersistentData()
    {
        ArchetypePersistence p = new ArchetypePersistence();
        p.id = Id;
        p.experience = this.experience;
        p.level = this.level;
        p.skillPoints = skillPoints;
        p.skillLevel = skillLevel;
        p.abilitiesEquipped = abilitiesEquipped;

        p.attackDeckIndex = AttackDeckIndex;
        p.defenceDeckIndex = DefenceDeckIndex;

        p.decks = new List<List<string>>();

        foreach (var ability in Abilities)
        {
            // Abilities still at the -1 set in Awake are not saved, so loading leaves them at -1.
            if (ability.Level >= 0)
            {
                p.abilityLevels.Add(ability.Id, ability.Level);
            }
        }

        foreach (var deck in Decks)
        {
            List<string> deckPersistence = new List<string>();
            foreach (var card in deck)
            {
                deckPersistence.Add(card.PersistenceId);
            }
            p.decks.Add(deckPersistence);
        }

        return p;
    }

    /// <summary>
    /// Rebuilds initialCardIds from initialCards before the base export so the exported ids match
    /// the current card list; clearing first keeps ids from an earlier export from piling up.
    /// </summary>
    public override void OnBeforeExportConfig ()
	{
        initialCardIds.Clear ();
        foreach (var onDemandInitialCard in initialCards)
        {
            initialCardIds.Add (onDemandInitialCard.Id);
        }
        base.OnBeforeExportConfig ();
    }

    /// <summary>
    /// Uses the icon of the first ability whose performer prefab is an ArchetypeAbilityLimitBreak;
    /// with none, falls back to limitBreakChargeFill.
    /// </summary>
    public Sprite limitBreakIcon
    {
        get
        {
            foreach (var ability in abilities)
            {
                if (ability.performerPrefab as ArchetypeAbilityLimitBreak)
                {
                    return ability.icon;
                }
            }

            return limitBreakChargeFill;
        }
    }

    public enum Class
    {
        Melee,
        Ranged,
        Magic,
    }
    
    public List<List<Card>> Decks { get; set; }

    public enum DeckType
    {
        Attack,
        Defence,
    }

    public int AttackDeckIndex { get; set; }
    public int DefenceDeckIndex { get; set; }

    /// <summary>
    /// Falls back to a fresh empty list when Decks is null or AttackDeckIndex is past the end;
    /// cards added to that list are not kept in Decks.
    /// </summary>
    public List<Card> AttackDeck
    {
        get
        {
            if ((Decks != null) && (AttackDeckIndex < Decks.Count))
            {
                return Decks[AttackDeckIndex];
            }
            else
            {
                return new List<Card>();
            }
        }
    }

    /// <summary>
    /// Same fallback as AttackDeck, using DefenceDeckIndex.
    /// </summary>
    public List<Card> DefenceDeck
    {
        get
        {
            if ((Decks != null) && (DefenceDeckIndex < Decks.Count))
            {
                return Decks[DefenceDeckIndex];
            }
            else
            {
                return new List<Card>();
            }
        }
    }

    /// <summary>
    /// Abilities reads child components, so Count is 0 when no ability instances exist yet under
    /// this object.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (Abilities.Count == 0)
        {
            // Create new instances of the prefabs for the ability
            foreach (var a in abilities)
            {
                // Each prefab from abilities is cloned and parented here so Abilities finds it;
                // Level -1 keeps it out of GetPersistentData until CopyFromPersistence or an
                // upgrade sets a level.
                var go = Instantiate(a.gameObject);
                go.transform.SetParent(transform);
                var archtypeAbility = go.GetComponent<ArchetypeAbility>();
                archtypeAbility.Archetype = this;
                archtypeAbility.Level = -1;
            }
        }

        else
        {
            // Existing child abilities only need their back-reference to this archetype restored.
            foreach (ArchetypeAbility component in Abilities)
            {
                component.Archetype = this;
            }
        }

        // Decks starts empty here; CopyFromPersistence calls Decks.Clear and needs this list to
        // exist.
        Decks = new List<List<Card>>();
    }

    /// <summary>
    /// Setting experience carries any overflow into levels. Example: at level 2 needing 100,
    /// setting 250 leaves experience 150, level 3 and one more skill point, then the loop checks
    /// again against level 3's requirement. At the player's level cap, experience is held at
    /// exactly that requirement and no further level is gained.
    /// </summary>
    public int Experience
    {
        get { return experience; }
        set 
        {
            experience = value;

            while (experience >= ExperienceToNextLevel)
            {
                if (level >= Singleton<Session>.Instance.Player.ArchetypeLevelCap)
                {
                    experience = ExperienceToNextLevel;
                    return;
                }

                Debug.Log(string.Format("Archetype {0} levelling up from level {1} to level {2}", archetypeName, level, level + 1));

                experience -= ExperienceToNextLevel;
                level++;
                skillPoints++;

				// The level-up progress event is queued only once the onboarding step
				// ShowHeroLevelUpProgress is complete; the analytics and quest calls run either
				// way.
				if (SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowHeroLevelUpProgress"))
				{
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventArchetypeLevel(this, level));
				}

                Analytics.OnArchetypeLevelUp(this);
                SingletonConfig<QuestManager>.Instance.OnArchetypeLevelUp(this);
            }
        }
    }

    /// <summary>
    /// Requirement for the current level, from levelUpData scaled by baseValue;
    /// GetExperienceToNextLevel gives the same value for any level.
    /// </summary>
    public int ExperienceToNextLevel
    {
        get
        {
            return this.experienceLevels.levelUpData.ComputeLevelValue(level, experienceLevels.baseValue);
        }
    }

    [System.Serializable]
    public class ExperienceLevels
    {
        public int baseValue;
        public LevelUpData levelUpData;
    }


    public int Level
    {
        get { return level; }
        set { level = value; }
    }

    public int SkillPoints
    {
        get
        {
            return skillPoints;
        }
        set
        {
            skillPoints = value;
        }
    }

    public int SkillLevel
    {
        get
        {
            return skillLevel;
        }
        set
        {
            skillLevel = value;
        }
    }

    public int GetExperienceToNextLevel(int l)
    {
        return experienceLevels.levelUpData.ComputeLevelValue(l, experienceLevels.baseValue);
    }

    /// <summary>
    /// Total experience gained since a saved level and amount. Example: from level 2 with 40 of
    /// 100, now level 4 with 20, and level 3 needing 150, the result is 60 + 150 + 20 = 230. Only
    /// gives the gained total when Level is at or above previous_level.
    /// </summary>
    public int GetExperienceDelta(int previous_level, int previous_xp)
    {
        if (previous_level == Level)
        {
            return Experience - previous_xp;
        }
           
        int running_delta = experienceLevels.levelUpData.ComputeLevelValue(previous_level, experienceLevels.baseValue) - previous_xp;
        for (int i = previous_level + 1; i < Level; i++)
        {
            running_delta += experienceLevels.levelUpData.ComputeLevelValue(i, experienceLevels.baseValue);
        }

        running_delta += Experience;

        return running_delta;
    }

    /// <summary>
    /// Loads saved progress into this archetype; Awake must already have created Decks and the
    /// ability children. Unknown ability ids and cards missing from the player's collection are
    /// logged and skipped, so a loaded deck can be shorter than the saved one.
    /// </summary>
    public void CopyFromPersistence(Player player, ArchetypePersistence persistence)
    {
        level = persistence.level;
        skillPoints = persistence.skillPoints;
        skillLevel = persistence.skillLevel;
        experience = persistence.experience;
        abilitiesEquipped = persistence.abilitiesEquipped;

        foreach (var ability_id in persistence.abilityLevels.Keys)
        {
            var ability = Abilities.Find(x => x.Id == ability_id);
            if (ability != null)
            {
                ability.Level = persistence.abilityLevels[ability_id];
            }
            else
            {
                Debug.LogError("Cannot find ability " + ability_id + " from archetype persistence for " + archetypeName);
            }
        }

        AttackDeckIndex = persistence.attackDeckIndex;
        DefenceDeckIndex = persistence.defenceDeckIndex;

        Decks.Clear();

        foreach (var deck in persistence.decks)
        {
            List<Card> e = new List<Card>();
            foreach (var card_id in deck)
            {
                Card card = player.Collection.Find(x => x.PersistenceId == card_id);
                if (card == null)
                {
                    Debug.LogError("Cannot find card in collection of " + player.PlayerName + " with persistence id " + card_id);
                }
                else
                {
                    e.Add(card);
                }
            }
            Decks.Add(e);
        }
    }

    /// <summary>
    /// Only level and experience are zeroed; skill points, skill level and decks stay as they are.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();
        level = 0;
        experience = 0;
    }

    /// <summary>
    /// Reads the HealthData component on this same GameObject at the current level.
    /// </summary>
    public int Health
    {
        get
        {
            return GetComponent<HealthData>().GetHealth(Level);
        }
    }

    public int GetHealth(int l)
    {
        return GetComponent<HealthData>().GetHealth(l);
    }

    /// <summary>
    /// Returns the first replacement whose base reference equals base_weapon, or base_weapon itself
    /// when none matches.
    /// </summary>
    public GameObject GetReplacementWeapon(GameObject base_weapon)
    {
        if (WeaponReplacements != null)
        {
            foreach (var w in WeaponReplacements)
            {
                if (w.onDemandBaseWeapon.GetReference() == base_weapon)
                {
                    return w.onDemandReplacementWeapon.GetReference();
                }
            }
        }
        return base_weapon;
    }

    /// <summary>
    /// The first family whose name appears in the weapon name wins, case-insensitively. Example: a
    /// weapon named LongSword_A and family sword with modifier 1.5 gives (1.5, 1.5, 1.5); no match
    /// gives Vector3.one.
    /// </summary>
    public Vector3 GetWeaponScale(GameObject base_weapon)
    {
        if (WeaponFamilyScale != null)
        {
            foreach (var w in WeaponFamilyScale)
            {
                if (base_weapon.name.ToLower().Contains (w.Family.ToLower()))
                {
                    return w.ScaleModifier * Vector3.one;
                }
            }
        }

        return Vector3.one;
    }

    /// <summary>
    /// Builds a localisation key from the enum name; for example, Magic gives
    /// ARCHETYPE_CLASS_MAGIC.
    /// </summary>
    public static string GetArchetypeClassString(Class archetype_class)
    {
        return ("ARCHETYPE_CLASS_" + archetype_class.ToString().ToUpper()).Localise();
    }

    /// <summary>
    /// A new list is built from the child components on every access, so loops that index Abilities
    /// query the hierarchy each time.
    /// </summary>
    public List<ArchetypeAbility> Abilities
    {
        get
        {         
            return GetComponentsInChildren<ArchetypeAbility>().ToList();
        }
    }

    public bool CanEquip (Card c)
    {
        // Neutral cards fit any archetype of the matching class; other elements must appear
        // in elements.
        return c.archetypeClass == archetypeClass && ((c.CardElement == Card.ECardElement.Neutral) || elements.Contains(c.CardElement));
    } 

    /// <summary>
    /// The cost scales with the share of the current level still to go. Example: 30 of 120
    /// experience is 0.25 trained; with a train cost of 200 for this level, Ceil(0.75 * 200) = 150.
    /// </summary>
    public int TrainCost
    {
        get
        {
            var trained_of = ((float)Experience / (float)experienceLevels.levelUpData.ComputeLevelValue(Level, experienceLevels.baseValue));

            return (int) Mathf.Ceil((1.0f - trained_of) * SingletonConfig<ArchetypeManager>.Instance.archetypeTrainCost.ComputeLevelValue(Level));
        }
    }

    /// <summary>
    /// Answers from the first ability with that Id; false when no child ability has it.
    /// </summary>
    public bool HasFullyUpgradedAbility(string ability_id)
    {
        for (int i=0; i < Abilities.Count; ++i)
        {
            if (Abilities[i].Id == ability_id)
            {
                return Abilities[i].Maxed;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the abilities of the given slot type that are unlocked, whether or not they are
    /// equipped.
    /// </summary>
    public List<ArchetypeAbility> GetEquippableAbilities(ArchetypeAbility.AbilityType type)
    {
        List<ArchetypeAbility> res = new List<ArchetypeAbility>();

        foreach (var ability in Abilities)
        {
            if (ability.abilityType.Equals(type) && ability.IsUnlocked())
            {
                res.Add(ability);
            }
        }

        return res;
    }

    /// <summary>
    /// Null when nothing is recorded, when the slot type has no entry, or when the stored Id
    /// matches no child ability.
    /// </summary>
    public ArchetypeAbility GetEquippedAbility(ArchetypeAbility.AbilityType type)
    {
        if (abilitiesEquipped == null)
        {
            return null;
        }

        if (!abilitiesEquipped.ContainsKey(type))
        {
            return null;
        }

        string id = abilitiesEquipped[type];
        int index = Abilities.FindIndex(x => x.Id == id);
        if (index > -1)
        {
            return Abilities[index];
        }

        return null;
    }

    /// <summary>
    /// Returns every unlocked ability; the abilitiesEquipped slots are not consulted.
    /// </summary>
    public List<ArchetypeAbility> GetEquippedAbilities()
    {
        List<ArchetypeAbility> res = new List<ArchetypeAbility>();
        for (int i = 0; i < Abilities.Count; ++i)
        {
            if (Abilities[i].IsUnlocked())
            {
                res.Add(Abilities[i]);
            }
        }
        return res;
    }

    public void UnequipAbility(ArchetypeAbility.AbilityType type)
    {
        if (abilitiesEquipped != null)
        {
            abilitiesEquipped.Remove(type);
        }
    }

    /// <summary>
    /// Equipping replaces whatever Id the same slot type held; a null ability changes nothing.
    /// </summary>
    public void EquipAbility(ArchetypeAbility ability)
    {
        if (ability)
        {
            if (abilitiesEquipped == null)
            {
                abilitiesEquipped = new Dictionary<ArchetypeAbility.AbilityType, string>();
            }
            abilitiesEquipped[ability.abilityType] = ability.Id;
        }
    }

    /// <summary>
    /// True as soon as one ability is below its cap, the player holds enough of its crafting
    /// material and the archetype has a skill point; gold is not checked here.
    /// </summary>
    public bool CanUpgradeAbility()
    {
        foreach (var ability in Abilities)
        {
            if (ability.Level < ability.LevelCap)
            {
                if (Singleton<Session>.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost())
                {
                    if (ability.Archetype.SkillPoints>0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Spends the gold first; the callback then shows the connecting UI and queues an
    /// upgrade_ability command. The server's reply is accepted only if both of its costs equal the
    /// ones computed here; otherwise nothing is applied and validate returns false.
    /// </summary>
    public static void UpgradeAbility(ArchetypeAbility ability, System.Action on_complete)
    {
        Singleton<Session>.Instance.Player.SpendGold(ability.GetUpgradeGoldCost(), () =>
        {
            Singleton<ConnectingUI>.Instance.Push();
            var command = new CommandManager.Command();
            command.cmd = "upgrade_ability";
            command.args.Add("archetype", ability.Archetype.Id);
            command.args.Add("ability", ability.Id);

            var packet = new CommandManager.Packet();
            packet.commands.Add(command);
            // Costs are captured before sending, at the ability's current level, to compare with
            // the reply.
            int gold_cost = ability.GetUpgradeGoldCost();
            int material_cost = ability.GetUpgradeMaterialCost();
            packet.validate = (object response) =>
                                {
                                    // This Pop balances the Push above on every reply, accepted or
                                    // not.
                                    Singleton<ConnectingUI>.Instance.Pop();

                                    Debug.Log("Server  response: " + response);
                                    JArray packet_response = response as JArray;
                                    // Expects the reply to be an array whose first element holds
                                    // this command's resp object with gold_cost and material_cost.
                                    JObject cmd_resp = packet_response[0]["resp"] as JObject;
                                    int server_gold_cost = (int)cmd_resp["gold_cost"];
                                    int server_material_cost = (int)cmd_resp["material_cost"];

                                    if (server_gold_cost != gold_cost)
                                    {
                                        Debug.Log("Expected: " + gold_cost + ", Server: " + server_gold_cost);
                                    }
                                    if (server_material_cost != material_cost)
                                    {
                                        Debug.Log("Expected: " + material_cost + ", Server: " + server_material_cost);
                                    }

                                    if ((server_gold_cost == gold_cost) && (server_material_cost == material_cost))
                                    {
                                        // Material is deducted before Level increases, so
                                        // GetUpgradeMaterialCost still prices the level being
                                        // left.
                                        Singleton<Session>.Instance.Player.AddCraftingMaterials(ability.craftingMaterial, -ability.GetUpgradeMaterialCost());
                                        ability.Level += 1;
                                        ability.Archetype.SkillLevel += 1;
                                        ability.Archetype.SkillPoints -= 1;
                                        if (on_complete != null)
                                            on_complete();
                                        SingletonConfig<QuestManager>.Instance.OnUpgradeAbility(ability.Archetype, ability);
                                        Analytics.OnArchetypeUpgradeAbility(ability.Archetype, ability, gold_cost, ability.craftingMaterial, material_cost);

                                        return true;
                                    }
                                    return false;
                                };
            Singleton<CommandManager>.Instance.AddPacket(packet);
        });
    }

    /// <summary>
    /// Appends an empty deck; after the call its index is Decks.Count - 1.
    /// </summary>
    public void AddNewDeck()
    {
        Decks.Add(new List<Card>());
    }

    /// <summary>
    /// An index past the end yields false rather than an exception.
    /// </summary>
    public bool IsCardInDeck (Card card, int deckIndex)
    {
        if (deckIndex < Decks.Count)
        {
            return Decks[deckIndex].Contains(card);
        }
        return false;
    }

    /// <summary>
    /// True if the card is in any deck.
    /// </summary>
    public bool IsCardInDecks(Card card)
    {
        for (int i = 0; i<Decks.Count; ++i)
        {
            if (IsCardInDeck(card, i))
            {
                return true;
            }
        }
        return false;
    }
}
