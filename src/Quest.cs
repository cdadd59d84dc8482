/*
 * Defines a quest as a config resource whose data is written to JSON, while its objectives and
 * rewards live as sibling components on the same GameObject. Gameplay code calls the many On*
 * event methods. Some of them first filter the event by the party or hero requirement. Each passes
 * the event to the matching objective components and calls OnObjectiveProgress for every positive
 * progress value. That method queues an add_quest_progress command, may prompt the quest or
 * daily-quest UI once every objective is complete, and sets DirtyProgress. CopyFromPersistence
 * restores saved progress, and CollectRewards hands out reward components and passes completion to
 * QuestManager.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AdvancedInspector;

/// <summary>
/// Several fields are shown in the inspector only when a private predicate below returns true. The
/// Inspect attributes name these predicates by string, so renaming one breaks that link without a
/// compile error.
/// </summary>
public class Quest : ConfigResource
{
	[JsonProperty]
	public string questName;

	[JsonProperty]
	public string description;

	[JsonProperty]
	public string rewardCollectTag;

	public Sprite overrideIcon;

	[JsonProperty]
	[Inspect("HasPrerequisiteArchetypes")]
	[Help(HelpType.Info, "This quest will not be active until prerequisiteArchetypes are ALL at this level (remember to +1!)")]
	public int prerequisiteArchetypeLevel;

	[JsonProperty]
	public int fameLevelRequired;

	/// <summary>
	/// Shown in the inspector only for the two daily-quest categories, through IsDailyQuest.
	/// </summary>
	[JsonProperty]
	[Inspect("IsDailyQuest")]
	public int maxFameLevel;

	/// <summary>
	/// The values are explicit because Icon indexes questManager.questCategoryIcons by the integer
	/// value, so renumbering changes which icon each category gets. Num equals the number of
	/// categories before it, 15. JSON stores the member name through StringEnumConverter, so
	/// renaming a member also changes saved data.
	/// </summary>
	public enum ECategory
	{
		Uncategorised = 0,
		Evolution = 1,
		BuildTeam = 2,
		Gauntlet = 3,
		PowerUpTeam = 4,
		HeroUnlockAbility = 5,
		HeroChallenge = 6,
		Explore = 7,
		Removed = 8,
		Achievement = 9,
		AmethystTrials = 10,
		Guilds = 11,
		Bounty = 12,
		DailyQuestEasy = 13,
		DailyQuestHard = 14,
		Num = 15,
	}

	/// <summary>
	/// When set, LocalisedQuestName treats the localised questName as a format string. PartNumber
	/// fills {0}, and for SpecificArchetype quests the archetype name fills {1}.
	/// </summary>
	[JsonProperty("multiPart")]
	public bool MultiPart;

	[Inspect("IsMultipart")]
	[JsonProperty("partNumber")]
	public int PartNumber;

	[JsonProperty("onboardingQuest"), Help(HelpType.Info, "Onboarding quests don't count towards the caps on quests")]
	public bool OnboardingQuest;

	[JsonProperty("forceCollection"), Help(HelpType.Info, "Pop open the quest screen and force player to collect rewards from this quest")]
	public bool ForceCollection;

	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	public ECategory questCategory;

	/// <summary>
	/// Values count up implicitly from 0. JSON stores the name, and CollectRewards sends the name
	/// to analytics for daily quests, so renaming a member changes both stored and reported data.
	/// </summary>
	public enum ESubcategory
	{
		CompleteDungeons = 0,
		CompleteEliteDungeons,
		CompleteGauntletDungeons,
		WinArenaBattles,
		DispatchBounties,
		CompleteBounties,
		DonateBoostersGuild,
		RequestBoostersGuild,
		LevelUpCards,
		UseGoldHouse,
		ActivateBonusLoot,
		ActivateDoubleLoot,
		PlayGuildWarBattles,
		OpenFreePack,
		RaidDungeons,
		CompleteAll,
	}
	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	[Inspect("IsDailyQuest")]
	public ESubcategory questSubcategory;

	/// <summary>
	/// Chooses which of archetypeClass, archetypeElement or archetype the party and hero checks
	/// compare against. With None, every check passes.
	/// </summary>
	public enum PartyRequirement
	{
		None = 0,
		ArchetypeClass = 1,
		ArchetypeElement = 2,
		SpecificArchetype = 3,
	}
	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	public PartyRequirement partyRequirement;
	
	/// <summary>
	/// All requires every party member to match, and AtLeast requires partyRequirementAmount
	/// matches. Only the class and element requirements read this.
	/// </summary>
	public enum PartyRequirementAmount
	{
		All = 0,
		AtLeast = 1,
	}

	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	[Inspect("IsClassSpecific")]
	public Archetype.Class archetypeClass;

	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	[Inspect("IsElementSpecific")]
	public Card.ECardElement archetypeElement;

	[JsonProperty]
	[Inspect("IsArchetypeSpecific")]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public Archetype archetype;

	[JsonProperty, JsonConverter(typeof(StringEnumConverter))]
	[Inspect("IsClassOrElementSpecific")]
	public PartyRequirementAmount requirementAmountType;

	/// <summary>
	/// Reset sets this to 1. At exactly 1 the description uses the singular wording; any other
	/// value, such as 3, uses the plural text with the number filled in.
	/// </summary>
	[JsonProperty]
	[Inspect("IsRequirementAmountAtLeast")]
	public int partyRequirementAmount;

	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	[Help(HelpType.Info, "This quest will not be active until prerequisiteQuests are completed")]
	public List<Quest> prerequisiteQuests;

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	[Help(HelpType.Info, "This quest will not be active until prerequisiteDungeon is completed")]
	public DungeonBase prerequisiteDungeon;

	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	[Help(HelpType.Info, "This quest will not be active until prerequisiteArchetypes have been hired")]
	public List<Archetype> prerequisiteArchetypes;

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	[Help(HelpType.Info, "This quest will not be active until prerequisiteOnboardingStep is completed")]
	public Onboarding.OnboardingStep prerequisiteOnboardingStep;

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	[Help(HelpType.Info, "This onboarding step will be activated when the quest becomes active")]
	public Onboarding.OnboardingStep activateOnboardingStep;

	[JsonProperty]
	public float order;

	/// <summary>
	/// Rebuilt from the sibling ObjectiveBase component ids in OnBeforeExportConfig. Nothing else
	/// in this class reads it.
	/// </summary>
	[JsonProperty("objectives"), ExportOnly]
	private List<string> objectiveIds;

	/// <summary>
	/// Rebuilt from the Reward component ids in OnBeforeExportConfig.
	/// </summary>
	[JsonProperty("rewards")]
	private List<string> rewards;

	// Flow time
	private List<ObjectiveBase> objectives = new List<ObjectiveBase>();

	/// <summary>
	/// Daily quests use the first cached objective's Description, and fall back to questName when
	/// the cache is empty. Example for a multi-part quest: a template "Train {1}: Part {0}" with
	/// PartNumber 2 and a specific archetype gives "Train &lt;archetype name&gt;: Part 2". The
	/// cache is filled by Setup, so calling this before Awake gives the fallback name for daily
	/// quests.
	/// </summary>
	public string LocalisedQuestName
	{
		get
		{
			if (IsDailyQuest())
			{
				if (objectives.Count > 0)
					return objectives[0].Description;
			}
			else if (MultiPart)
			{
				if (partyRequirement == PartyRequirement.SpecificArchetype && archetype != null)
				{
					return string.Format(questName.Localise(), PartNumber, archetype.archetypeName.Localise());
				}
				else
				{
					return string.Format(questName.Localise(), PartNumber);
				}
			}
			return questName.Localise();
		}
	}

	/// <summary>
	/// Shape of the saved state. CopyFromPersistence matches each objective entry by the entry's
	/// own configId and ignores the dictionary key.
	/// </summary>
	public class Persistence
	{
		public Dictionary<string, ObjectiveBase.Persistence> objectives;
		public bool Seen;
		public string configId;
	}

	public bool Seen
	{
		get;
		set;
	}

	/// <summary>
	/// Named by the Inspect attribute on PartNumber, so the part number shows only for multi-part
	/// quests.
	/// </summary>
	private bool IsMultipart()
	{
		return MultiPart;
	}

	public bool IsAchievement()
	{
		return questCategory == ECategory.Achievement;
	}

	public bool IsDailyQuest()
	{
		return questCategory == ECategory.DailyQuestEasy || questCategory == ECategory.DailyQuestHard;
	}

	public bool IsRegularQuest()
	{
		return !IsAchievement() && !IsDailyQuest();
	}

	/// <summary>
	/// Controls whether partyRequirementAmount is visible: only for class or element requirements
	/// set to AtLeast.
	/// </summary>
	private bool IsRequirementAmountAtLeast()
	{
		return IsClassOrElementSpecific() && requirementAmountType == PartyRequirementAmount.AtLeast;
	}

	private bool IsClassSpecific()
	{
		return partyRequirement == PartyRequirement.ArchetypeClass;
	}

	private bool IsElementSpecific()
	{
		return partyRequirement == PartyRequirement.ArchetypeElement;
	}

	private bool IsArchetypeSpecific()
	{
		return partyRequirement == PartyRequirement.SpecificArchetype;
	}

	private bool IsClassOrElementSpecific()
	{
		return IsClassSpecific() || IsElementSpecific();
	} 

	/// <summary>
	/// Controls whether prerequisiteArchetypeLevel is visible, since the level only matters when at
	/// least one prerequisite archetype is listed.
	/// </summary>
	private bool HasPrerequisiteArchetypes()
	{
		return prerequisiteArchetypes.Count > 0;
	}

	// Need to recreate the objective list from components so that we can access them easier at runtime (specifically Server)
	public override void OnBeforeExportConfig()
	{
		// Both lists are built from scratch on each export, so ids of removed components are
		// dropped. The order follows GetComponents.
		rewards = new List<string>();
		foreach (var reward in GetComponents<Reward>())
		{
			rewards.Add(reward.Id);
		}

		objectiveIds = new List<string>();
		foreach (var objective in GetComponents<ObjectiveBase>())
		{
			objectiveIds.Add(objective.Id);
		}		

		base.OnBeforeExportConfig();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor.
	/// </summary>
	protected override void Reset()
	{
		base.Reset();

		// A new AtLeast requirement therefore starts at one matching hero instead of zero, which
		// would always pass.
		partyRequirementAmount = 1;
	}

	protected override void Awake()
	{
		base.Awake();
		// Fills the objective cache when the object wakes, so LocalisedQuestName and Progress can
		// read it.
		Setup();
	}

	/// <summary>
	/// Set by OnObjectiveProgress and cleared only by Setup. Polling it tells whether any objective
	/// advanced since the last Setup.
	/// </summary>
	public bool DirtyProgress
	{
		get;
		private set;
	}

	public void Setup()
	{
		DirtyProgress = false;

		// The cache is filled only when empty. Calling Setup again keeps the existing list and
		// only clears DirtyProgress, so objective components added later stay out of the cache.
		if (objectives.Count == 0)
		{
			objectives = GetComponents<ObjectiveBase>().ToList();
		}
	}

	public void CopyFromPersistence(Quest.Persistence persistence)
	{
		// Reads the live components rather than the cached list, so restoring works whether or not
		// Setup has run.
		List<ObjectiveBase> components = GetComponents<ObjectiveBase>().ToList();

		Seen = persistence.Seen;

		// Each saved entry overwrites the Progress of the component with the matching Id. An entry
		// with no matching component is logged and skipped, and an objective with no saved entry
		// keeps its current Progress.
		foreach (ObjectiveBase.Persistence objective_persistence in persistence.objectives.Values)
		{
			ObjectiveBase objective = components.Find(x => x.Id == objective_persistence.configId);
			if (objective == null)
			{
				Debug.LogError("Cannot find objective with id " + objective_persistence.configId + " in quest with id " + persistence.configId);
				continue;
			}

			objective.Progress = objective_persistence.progress;
		}
	}

	public string GetPartyRequirementDesc()
	{
		// A description is built only when some objectives are neither ObjectiveHaveCards nor
		// ObjectiveUpgradeCards. For example, 2 have-cards objectives and 0 upgrade objectives out
		// of 3 gives 2 < 3, so text is built; 2 of 2 gives an empty string.
		if (GetComponents<ObjectiveHaveCards>().Length + GetComponents<ObjectiveUpgradeCards>().Length < GetComponents<ObjectiveBase>().Length)
		{
			// Each branch puts a bullet sprite tag before the text and passes English fallback
			// text with a localisation key to Localise. None falls through to an empty string.
			if (partyRequirement == PartyRequirement.SpecificArchetype)
			{
				return "<sprite name=\"bullet_white\"> " + string.Format("{0} must be in your party".Localise("QS_PARTY_REQUIREMENT_SPECIFIC"), archetype.archetypeName.Localise());
			}
			else if (partyRequirement == PartyRequirement.ArchetypeClass)
			{
				if (requirementAmountType == PartyRequirementAmount.All)
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("Your must have only {0} heroes in your party".Localise("QS_PARTY_REQUIREMENT_ALL_CLASS"), Archetype.GetArchetypeClassString(archetypeClass));
				}
				else if (partyRequirementAmount == 1)
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("You must have at least a {0} hero in your party".Localise("QS_PARTY_REQUIREMENT_AT_LEAST_CLASS_SINGULAR"), Archetype.GetArchetypeClassString(archetypeClass));
				}
				else
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("You must have at least {0} {1} heroes in your party".Localise("QS_PARTY_REQUIREMENT_AT_LEAST_CLASS_PLURAL"), partyRequirementAmount, Archetype.GetArchetypeClassString(archetypeClass));
				}
			}
			else if (partyRequirement == PartyRequirement.ArchetypeElement)
			{
				if (requirementAmountType == PartyRequirementAmount.All)
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("Your must have only {0} heroes in your party".Localise("QS_PARTY_REQUIREMENT_ALL_ELEMENT"), Card.GetElementString(archetypeElement));
				}
				else if (partyRequirementAmount == 1)
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("You must have at least a {0} hero in your party".Localise("QS_PARTY_REQUIREMENT_AT_LEAST_ELEMENT_SINGULAR"), Card.GetElementString(archetypeElement));
				}
				else
				{
					return "<sprite name=\"bullet_white\"> " + string.Format("You must have at least {0} {1} heroes in your party".Localise("QS_PARTY_REQUIREMENT_AT_LEAST_ELEMENT_PLURAL"), partyRequirementAmount, Card.GetElementString(archetypeElement));
				}
			}
		}
		return string.Empty;
	}

	public bool Complete
	{
		get
		{
			// True when no ObjectiveBase component is incomplete, so a quest with no objectives
			// counts as complete. This queries the components on every call rather than the cached
			// list.
			return GetComponents<ObjectiveBase>().ToList().Find(x => !x.Complete) == null;
		}
	}

	/// <summary>
	/// Grants rewards in several passes, all tagged with the source "quest": first the list from
	/// Reward.GetSortedRewards, then each previewable card, feeder card, previewable material and
	/// crafting material component fetched by its own type.
	/// </summary>
	public void CollectRewards(Action action = null)
	{
		foreach (Reward reward in Reward.GetSortedRewards(gameObject))
		{
			reward.GiveReward("quest", false, true);
		}

		foreach (var reward in GetComponents<PreviewableCardReward>())
		{
			reward.GiveReward("quest");
		}

		foreach (var reward in GetComponents<PreviewableFeederCardReward>())
		{
			reward.GiveReward("quest");
		}

		foreach (var reward in GetComponents<PreviewableCraftingMaterialReward>())
		{
			reward.GiveReward("quest");
		}

		foreach (var reward in GetComponents<CraftingMaterialReward>())
		{
			reward.GiveReward("quest");
		}

		// Daily quests notify QuestManager and report the subcategory name to analytics. Every
		// other quest reports itself to analytics.
		if (IsDailyQuest())
		{
			QuestManager.Instance.OnDailyQuestCompleted();
			
			Analytics.OnDailyQuestCompleted(Id, questSubcategory.ToString());
		}
		else
		{
			Analytics.OnQuestComplete(this);
		}

		// The chapter is captured before CompleteQuest runs. If CompleteQuest moves QuestManager
		// to a different chapter, that change marks the captured chapter as finished, and for
		// regular quests its OnComplete runs. The caller's action goes to CompleteQuest.
		Chapter chapter_to_complete = QuestManager.Instance.CurrentChapter;
		QuestManager.Instance.CompleteQuest(this, action);

		// If it's a regular quest and this is the last quest in the chapter, then complete the challenge too
		if (IsRegularQuest() && chapter_to_complete != QuestManager.Instance.CurrentChapter)
		{
			chapter_to_complete.OnComplete();
		}
	}

	/// <summary>
	/// Checks the current dungeon team from DungeonFlow. A missing team or member list fails, and
	/// None passes. With All, every member must match: 3 mages out of 4 members fails. With AtLeast
	/// and an amount of 2, 2 matches out of 4 passes. An empty member list passes All, because 0 ==
	/// 0.
	/// </summary>
	private bool IsPartyCorrect()
	{
		if (Singleton<DungeonFlow>.Instance.PlayerTeam == null || Singleton<DungeonFlow>.Instance.PlayerTeam.Members == null)
			return false;

		if (partyRequirement == PartyRequirement.SpecificArchetype)
		{
			CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Find(x => x.Archetype.Id == archetype.Id);
			return member != null;
		}
		else if (partyRequirement == PartyRequirement.ArchetypeClass)
		{
			List<CombatTeamMember> members = Singleton<DungeonFlow>.Instance.PlayerTeam.Members.FindAll(x => x.Archetype.archetypeClass == archetypeClass);

			if (requirementAmountType == PartyRequirementAmount.All)
			{
				return members.Count == Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Count;
			}
			else
			{
				return members.Count >= partyRequirementAmount;
			}
		}
		else if (partyRequirement == PartyRequirement.ArchetypeElement)
		{
			// An element match tests the archetype's combatant prefab Elements, so a hero with
			// several elements counts toward each of them.
			List<CombatTeamMember> members = Singleton<DungeonFlow>.Instance.PlayerTeam.Members.FindAll(x => x.Archetype.combatantPrefab.Elements.Contains(archetypeElement));

			if (requirementAmountType == PartyRequirementAmount.All)
			{
				return members.Count == Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Count;
			}
			else
			{
				return members.Count >= partyRequirementAmount;
			}
		}
		return true;
	}

	/// <summary>
	/// Applies the same rules to a plain archetype list, such as the heroes sent on a bounty,
	/// instead of the dungeon team. A null list fails.
	/// </summary>
	private bool IsPartyCorrect(List<Archetype> archetypes)
	{
		if (archetypes == null)
			return false;

		if (partyRequirement == PartyRequirement.SpecificArchetype)
		{
			Archetype found = archetypes.Find(x => x.Id == archetype.Id);
			return found != null;
		}
		else if (partyRequirement == PartyRequirement.ArchetypeClass)
		{
			List<Archetype> temp_archetypes = archetypes.FindAll(x => x.archetypeClass == archetypeClass);

			if (requirementAmountType == PartyRequirementAmount.All)
			{
				return temp_archetypes.Count == archetypes.Count;
			}
			else
			{
				return temp_archetypes.Count >= partyRequirementAmount;
			}
		}
		else if (partyRequirement == PartyRequirement.ArchetypeElement)
		{
			List<Archetype> temp_archetypes = archetypes.FindAll(x => x.combatantPrefab.Elements.Contains(archetypeElement));

			if (requirementAmountType == PartyRequirementAmount.All)
			{
				return temp_archetypes.Count == archetypes.Count;
			}
			else
			{
				return temp_archetypes.Count >= partyRequirementAmount;
			}
		}

		return true;
	}

	/// <summary>
	/// Uses the archetype's prefab combatant for the element test. Combat events call the private
	/// overload with the live combatant instead.
	/// </summary>
	public bool IsHeroCorrect(Archetype a)
	{
		return IsHeroCorrect(a, a.combatantPrefab);
	}

	/// <summary>
	/// Checks one hero, so the All/AtLeast amount plays no part here; None accepts any hero.
	/// </summary>
	private bool IsHeroCorrect(Archetype a, Combatant c)
	{
		if (partyRequirement == PartyRequirement.SpecificArchetype)
		{
			return a.Id == archetype.Id;
		}
		else if (partyRequirement == PartyRequirement.ArchetypeClass)
		{
			return a.archetypeClass == archetypeClass;
		}
		else if (partyRequirement == PartyRequirement.ArchetypeElement)
		{
			return c.Elements.Contains(archetypeElement);
		}
		return true;
	}

	/// <summary>
	/// Order of preference: overrideIcon, then the specific archetype's icon, then the category
	/// icon indexed by the enum value, then QuestManager's default. Returns null when there is no
	/// QuestManager. The bare object tests use Unity's bool conversion, so destroyed objects count
	/// as missing.
	/// </summary>
	public Sprite Icon
	{
		get
		{
			if (overrideIcon)
			{
				return overrideIcon;
			}
			var questManager = QuestManager.Instance;
			if (questManager)
			{
				if (partyRequirement == PartyRequirement.SpecificArchetype && archetype)
				{
					return archetype.archetypeIcon;
				}
				else if (questManager.questCategoryIcons[(int)questCategory] != null)
				{
					return questManager.questCategoryIcons[(int)questCategory];
				}
				return questManager.defaultQuestIcon;
			}
			return null;
		}
	}

	// Pass the modified objective, we want the server to assign progress to ONLY that objective and not auto increment based on any other factor
	public void OnObjectiveProgress(ObjectiveBase o, int progress)
	{
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "add_quest_progress";
		cmd.args.Add("quest", Id);
		cmd.args.Add("objective", o.Id);
		cmd.args.Add("progress", progress);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);
		// The validate callback only logs and returns true, so the packet accepts whatever the
		// server sends back.
		packet.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);

		if (o.Complete)
		{
			o.DeregisterBrag();
		}

		// Complete is computed again over all objectives each time. Once the quest is done, this
		// UI reaction fires on every later progress report, not only the first.
		if (Complete)
		{
			if (IsRegularQuest() && Singleton<FrontEnd>.Instance)
			{
				// If there is another way for us to know if the quest has been completed
				// We could have some logic that does this whenever we open the challenge map or something
				Singleton<QuestUI>.Instance.WantsToOpen = true;
				
			}
			else if (IsDailyQuest() && Singleton<DailyQuestsUI>.Instance && Singleton<DailyQuestsUI>.Instance.IsActive())
			{
				// It feels special that the daily quests open on completion just because of their presentation, where it should feel just like a mission anyway
				Singleton<DailyQuestsUI>.Instance.RefreshQuests();
			}
		}

		// Complete quests report 100 percent, and others pass this step's progress on. Both paths
		// act only for signed-in achievement quests with a non-empty AchievementId.
		if (Complete)
		{
			CompleteAchievement();
		}
		else
		{
			ReportAchievementProgress(progress);
		}

		// Set after the command is queued and the UI has been updated.
		DirtyProgress = true;
	}

#region Social

	private string AchievementId
	{
		get
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Called from OnActivate. Reports 0 percent for the achievement when the quest becomes active.
	/// </summary>
	private void RevealAchievement()
	{
		if (questCategory == ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty)
		{
			Action<bool> action = delegate (bool success)
			{
				Debug.Log(string.Format("Revealing Achievement {2} ({1}): success={0}", success, AchievementId, LocalisedQuestName));
			};
			Social.ReportProgress(AchievementId, 0, action);
		}
	}

	private void ReportAchievementProgress(int progress)
	{
		if (questCategory == ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty)
		{
			int totalProgress = 0;
			int totalQuantity = 0;
			ObjectiveBase[] components = GetComponents<ObjectiveBase>();
			foreach (ObjectiveBase objectiveBase in components)
			{
				totalProgress += objectiveBase.Progress;
				totalQuantity += objectiveBase.quantity;
			}
			// Sums progress and quantity across all objectives before dividing, so objectives are
			// weighted by size. For example, 3/5 and 1/5 give 4/10 × 100 = 40, whereas Progress
			// would average them as (0.6 + 0.2) / 2 = 0.4.
			float perc = (float)totalProgress / (float)totalQuantity * 100f;
			Action<bool> action = delegate (bool success)
			{
				Debug.Log(string.Format("Report Achievement Progress {2} ({1}): success={0}", success, AchievementId, LocalisedQuestName));
			};
		}
	}

	private void CompleteAchievement()
	{
		if (questCategory == ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty)
		{
			Action<bool> action = delegate (bool success)
			{
				Debug.Log(string.Format("Completing Achievement {2} ({1}): success={0}", success, AchievementId, LocalisedQuestName));
			};
			Social.ReportProgress(AchievementId, 100, action);
		}
	}
#endregion

	/// <summary>
	/// Averages the completion fraction of each cached objective with equal weight. For example,
	/// 3/5 and 1/1 give (0.6 + 1.0) / 2 = 0.8. An empty cache gives 0, and progress above the
	/// quantity is not clamped.
	/// </summary>
	public float Progress
	{
		get
		{
			float fractionSum = 0f;
			for (int i = 0; i < objectives.Count; i++)
			{
				fractionSum += (float)objectives[i].Progress / (float)objectives[i].quantity;
			}
			return ((objectives.Count == 0) ? 0f : (fractionSum / (float)objectives.Count));
		}
	}
	
	public void MarkAsSeen()
	{
		// Seen is set before the command is queued, so repeated calls send see_quest at most once
		// until Seen is cleared again, for example by CopyFromPersistence.
		if (!Seen)
		{
			Seen = true;

			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "see_quest";
			cmd.args.Add("quest", Id);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			packet.validate = delegate (object response)
			{
				Debug.Log("Server  response: " + response);
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}
	
	/// <summary>
	/// Replays the refresh-style events with zero amounts when the quest starts, so state-based
	/// objectives can count what the player already has: cards, gold, every crafting material,
	/// feeder cards, archetypes, abilities, stars and locations.
	/// </summary>
	public void OnActivate()
	{
		RevealAchievement();
		OnRefreshCardCount();
		// An amount of zero skips the party check in OnCollectGold.
		OnCollectGold(0);
		foreach (var material in Singleton<Session>.Instance.Player.CraftingMaterials)
		{
			OnCollectCraftingMaterial(material, 0);
		}
		OnRefreshFeederCardCount();
		OnRefreshArchetypes();
		OnRefreshAbilities();
		OnRefreshStarCount();
		OnRefreshLocationCompletion();
	}

	/// <summary>
	/// Combat events (kill, damage, heal, shield) are filtered by whether the acting hero matches
	/// the requirement, not by the whole party.
	/// </summary>
	public void OnKill(Combatant killer, Combatant c)
	{
		if (!IsHeroCorrect(killer.Archetype, killer))
			return;

		foreach (var o in GetComponents<ObjectiveKill>())
		{
			// Only positive returns reach OnObjectiveProgress, so an objective that returns 0 or
			// less sends nothing to the server and leaves DirtyProgress unchanged. The handlers
			// below follow the same rule.
			int progress = o.OnKill(killer, c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnDungeonComplete(DungeonBase d, bool raided)
	{
		// Dungeon completion counts only if the current dungeon team meets the party requirement.
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveCompleteDungeon>())
		{
			int progress = o.OnDungeonComplete(d, raided);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnCollectGold(int amount)
	{
		// Only nonzero gold goes through the party check, so the zero-amount call from OnActivate
		// always reaches the gold objectives.
		if (amount != 0 && !IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveGold>())
		{
			int progress = o.OnCollectGold(amount);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnDealDamage(Combatant dealer, int amount, Combatant c)
	{
		if (!IsHeroCorrect(dealer.Archetype, dealer))
			return;

		foreach (var o in GetComponents<ObjectiveDealDamage>())
		{
			int progress = o.OnDealDamage(dealer, amount, c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnHeal(Combatant healer, int amount, Combatant c)
	{
		if (!IsHeroCorrect(healer.Archetype, healer))
			return;

		foreach (var o in GetComponents<ObjectiveHeal>())
		{
			int progress = o.OnHeal(healer, amount, c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnShield(Combatant shielder, int amount, Combatant c)
	{
		if (!IsHeroCorrect(shielder.Archetype, shielder))
			return;

		foreach (var o in GetComponents<ObjectiveShield>())
		{
			int progress = o.OnShield(shielder, amount, c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnRefreshCardCount()
	{
		// Account-level events such as card counts, upgrades, materials and evolutions apply no
		// party or hero filter.
		foreach (var o in GetComponents<ObjectiveHaveCards>())
		{
			int progress = o.OnRefreshCardCount();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnUpgradeCard(Card card, int levels)
	{
		foreach (var o in GetComponents<ObjectiveUpgradeCards>())
		{
			int progress = o.OnUpgradeCard(card, levels);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnCollectCraftingMaterial(CraftingMaterial m, int amount)
	{
		foreach (var o in GetComponents<ObjectiveCraftingMaterial>())
		{
			int progress = o.OnCollectCraftingMaterial(m, amount);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnEvolveCard(Card card)
	{
		foreach (var o in GetComponents<ObjectiveEvolveCards>())
		{
			int progress = o.OnEvolveCard(card);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnUnlockAbility(Archetype archetype, ArchetypeAbility ability)
	{
		// Only the unlock objectives depend on the hero matching.
		if (IsHeroCorrect(archetype))
		{
			foreach (var o in GetComponents<ObjectiveUnlockAbility>())
			{
				int progress = o.OnUnlockAbility(archetype, ability);
				if (progress > 0)
				{
					OnObjectiveProgress(o, progress);
				}
			}
		}

		// ObjectiveHaveAbilities is refreshed on every unlock, whatever the hero. It goes through
		// OnRefreshAbilities rather than receiving the unlocked ability.
		foreach (var o in GetComponents<ObjectiveHaveAbilities>())
		{
			int progress = o.OnRefreshAbilities();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnUpgradeAbility(Archetype archetype, ArchetypeAbility ability)
	{
		// Both the upgrade and the talent-point objectives are skipped when the hero doesn't
		// match.
		if(IsHeroCorrect(archetype))
		{
			foreach (var o in GetComponents<ObjectiveUpgradeAbility>())
			{
				int progress = o.OnUpgradeAbility(archetype, ability);
				if (progress > 0)
				{
					OnObjectiveProgress(o, progress);
				}
			}
			foreach (var o in GetComponents<ObjectiveHaveTalentPointsSpent>())
			{
				int progress = o.OnUpgradeAbility(archetype, ability);
				if (progress > 0)
				{
					OnObjectiveProgress(o, progress);
				}
			}
		}
	}

	public void OnArchetypeLevelUp(Archetype archetype)
	{
		// Level-ups for a hero that doesn't match the requirement leave both objective types
		// untouched.
		if (IsHeroCorrect(archetype))
		{
			foreach (var o in GetComponents<ObjectiveLevelUpArchetype>())
			{
				int progress = o.OnArchetypeLevelUp(archetype);
				if (progress > 0)
				{
					OnObjectiveProgress(o, progress);
				}
			}

			foreach (var o in GetComponents<ObjectiveHaveArchetype>())
			{
				int progress = o.OnArchetypeLevelUp(archetype);
				if (progress > 0)
				{
					OnObjectiveProgress(o, progress);
				}
			}
		}
	}

	public void OnCollectGauntletReward(int level, int dungeon)
	{
		foreach (var o in GetComponents<ObjectiveCollectGauntletReward>())
		{
			int progress = o.OnCollectGauntletRewards(level, dungeon);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBeatGauntletWave(int wave, int level)
	{
		// Gauntlet wave and room progress are checked against the current dungeon team.
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveReachGauntletWave>())
		{
			int progress = o.OnBeatGauntletWave(wave, level);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBeatGauntletRoom(int dungeon, int level)
	{
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveBeatGauntletRoom>())
		{
			int progress = o.OnBeatGauntletRoom(dungeon, level);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnAddFeederCard(FeederCard c)
	{
		foreach (var o in GetComponents<ObjectiveFeederCards>())
		{
			int progress = o.OnAddFeederCard(c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnAddWildcard(Wildcard c)
	{

	}

	/// <summary>
	/// Private because only OnActivate calls it, to pick up feeder cards the player already holds.
	/// </summary>
	private void OnRefreshFeederCardCount()
	{
		foreach (var o in GetComponents<ObjectiveHaveFeederCards>())
		{
			int progress = o.OnRefreshFeederCardCount();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnPitVictory()
	{
		if (!IsPartyCorrect())
			return;

		// Pit victories and defeats feed the same ObjectivePitFights components through separate
		// callbacks, and both require a matching team.
		foreach (var o in GetComponents<ObjectivePitFights>())
		{
			int progress = o.OnPitVictory();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnPitDefeat()
	{
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectivePitFights>())
		{
			int progress = o.OnPitDefeat();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnCollectStars(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty, int stars)
	{
		// ObjectiveStars components get both individual star events here and full recounts through
		// OnRefreshStarCount.
		foreach (var o in GetComponents<ObjectiveStars>())
		{
			int progress = o.OnCollectStars(d, difficulty, stars);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnRefreshStarCount()
	{
		foreach (var o in GetComponents<ObjectiveStars>())
		{
			int progress = o.OnRefreshStarCount();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnRefreshLocationCompletion()
	{
		foreach (var o in GetComponents<ObjectiveCompleteLocation>())
		{
			int progress = o.OnRefreshLocationCompletion();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	/// <summary>
	/// Recounts four ability-related objective types in turn, each through its own
	/// OnRefreshAbilities, with no hero filter.
	/// </summary>
	public void OnRefreshAbilities()
	{
		foreach (var o in GetComponents<ObjectiveUnlockAbility>())
		{
			int progress = o.OnRefreshAbilities();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
		foreach (var o in GetComponents<ObjectiveHaveAbilities>())
		{
			int progress = o.OnRefreshAbilities();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
		foreach (var o in GetComponents<ObjectiveUpgradeAbility>())
		{
			int progress = o.OnRefreshAbilities();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
		foreach (var o in GetComponents<ObjectiveHaveTalentPointsSpent>())
		{
			int progress = o.OnRefreshAbilities();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnRefreshArchetypes()
	{
		foreach (var o in GetComponents<ObjectiveHaveArchetype>())
		{
			int progress = o.OnRefreshArchetypes();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnHireArchetype(Archetype a)
	{
		// Hiring passes the archetype to each ObjectiveArchetype with no requirement check.
		foreach (var o in GetComponents<ObjectiveArchetype>())
		{
			int progress = o.OnHireArchetype(a);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnSetPlayerName()
	{
		foreach (var o in GetComponents<ObjectiveSetPlayerName>())
		{
			int progress = o.OnSetPlayerName();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBuyCardPack()
	{
		foreach (var o in GetComponents<ObjectiveBuyCardPack>())
		{
			int progress = o.OnBuyCardPack();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnPutCardInDeck(Card card)
	{
		foreach (var o in GetComponents<ObjectivePutCardInDeck>())
		{
			int progress = o.OnPutCardInDeck(card);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnTrainArchetype(Archetype a)
	{
		foreach (var o in GetComponents<ObjectiveTrainArchetype>())
		{
			int progress = o.OnTrainArchetype(a);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnSellCard(Card c)
	{
		foreach (var o in GetComponents<ObjectiveSellCard>())
		{
			int progress = o.OnSellCard(c);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnConvertGold(bool multi_use)
	{
		foreach (var o in GetComponents<ObjectiveGoldConversion>())
		{
			int progress = o.OnConvertGold(multi_use);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnJoinGuild()
	{
		foreach (var o in GetComponents<ObjectiveJoinAGuild>())
		{
			int progress = o.OnJoinGuild();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}
	
	public void OnRequestBoostersGuild(Card.ECardElement element)
	{
		foreach (var o in GetComponents<ObjectiveRequestBoostersGuild>())
		{
			int progress = o.OnRequestBoostersGuild(element);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnDonateBoostersGuild(Card.ECardElement element)
	{
		foreach (var o in GetComponents<ObjectiveDonateBoostersGuild>())
		{
			int progress = o.OnDonateBoostersGuild(element);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}


	public void OnCollectGiftBoxGuild()
	{
		foreach (var o in GetComponents<ObjectiveCollectGiftBoxGuild>())
		{
			int progress = o.OnCollectGiftBoxGuild();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBountyCompleted(string bountyId, List<Archetype> archetypes)
	{
		// Checks the archetypes sent with the bounty rather than the dungeon team. A null list
		// skips the objectives.
		if (!IsPartyCorrect(archetypes))
			return;

		foreach (var o in GetComponents<ObjectiveCompleteBounty>())
		{
			int progress = o.OnBountyCompleted(bountyId);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBountyStarted(string bountyId, List<Archetype> archetypes)
	{
		if (!IsPartyCorrect(archetypes))
			return;

		foreach (var o in GetComponents<ObjectiveStartBounty>())
		{
			int progress = o.OnBountyStarted(bountyId);
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnGuildWarBattleWin()
	{
		// Guild war wins and losses both require the current dungeon team to meet the requirement,
		// and they feed the same objective components.
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveGuildWarBattles>())
		{
			int progress = o.OnGuildWarBattleWin();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnGuildWarBattleLose()
	{
		if (!IsPartyCorrect())
			return;

		foreach (var o in GetComponents<ObjectiveGuildWarBattles>())
		{
			int progress = o.OnGuildWarBattleLose();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnBonusLootActivated()
	{
		// Loot activations, free packs and daily-quest completions apply no party filter.
		foreach (var o in GetComponents<ObjectiveActivateBonusLoot>())
		{
			int progress = o.OnBonusLootActivated();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnDoubleLootActivated()
	{
		foreach (var o in GetComponents<ObjectiveActivateDoubleLoot>())
		{
			int progress = o.OnDoubleLootActivated();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnFreePackOpened()
	{
		foreach (var o in GetComponents<ObjectiveOpenFreePack>())
		{
			int progress = o.OnFreePackOpened();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}

	public void OnDailyQuestCompleted()
	{
		foreach (var o in GetComponents<ObjectiveCompleteAllDailyQuests>())
		{
			int progress = o.OnDailyQuestCompleted();
			if (progress > 0)
			{
				OnObjectiveProgress(o, progress);
			}
		}
	}
}
