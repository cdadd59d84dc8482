/*
 * Counts dungeon runs that meet the configured conditions and builds the objective's player-facing
 * text. Description uses the daily-quest text for daily quests and the regular text otherwise. The
 * daily text is built from a localisation key assembled from brag, party requirement and auto-play
 * flags, and it falls back to the regular text. OnDungeonComplete is called after a run and checks
 * each condition in turn, adding one progress only when all of them pass. Go opens a dungeon
 * screen filtered to the objective's dungeon and difficulty, or queues a locked message.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;


public class ObjectiveCompleteDungeon : ObjectiveBase
{
	/// <summary>
	/// When set, only runs of this dungeon count and the texts name it. When null, any dungeon at
	/// the matching difficulty counts.
	/// </summary>
	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public Dungeon specificDungeon;

	/// <summary>
	/// When true, a run that ends with any dead party member adds no progress.
	/// </summary>
	[JsonProperty]
	public bool wholePartyAlive;

	/// <summary>
	/// Minimum team health percentage at completion. Zero or below disables the check; for example,
	/// 50 rejects a run that ends at 49.
	/// </summary>
	[JsonProperty]
	public int minPartyHealth;

	/// <summary>
	/// Must equal the current DungeonFlow difficulty for a run to count. It also supplies the key
	/// suffix and the dungeon name variant in the texts.
	/// </summary>
	[JsonProperty]
	public DungeonBase.EDungeonDifficulty difficulty;

	[UnityEngine.HideInInspector]
	[JsonProperty]
	public bool elite;

	/// <summary>
	/// The inspector shows autoPlay only while raid is off, and raid only while autoPlay is off, so
	/// the editor hides each flag while the other is set.
	/// </summary>
	[Inspect("NotRaid")]
	[JsonProperty]
	public bool autoPlay;

	[Inspect("NotAutoPlay")]
	[JsonProperty]
	public bool raid;

	private bool NotRaid()
	{
		return !raid;
	}

	private bool NotAutoPlay()
	{
		return !autoPlay;
	}

	/// <summary>
	/// Picks a key from the mode (auto play, then raid, then normal), whether a dungeon is
	/// specified and whether quantity exceeds one, then appends the survive and health lines. For
	/// example, with raid on, no dungeon and quantity 3, the plural key
	/// OBJECTIVE_RAID&lt;suffix&gt;_DUNGEONS is used and formatted with 3.
	/// </summary>
	private string GetRegularQuestDescription()
	{
		string description = string.Empty;
		if (autoPlay)
		{
			if (specificDungeon == null)
			{
				string difficultySuffix = string.Empty;
				// The enum's zero value adds no suffix; any other value adds an underscore and its
				// name, such as _EPIC, into the middle of the key.
				if (difficulty != 0)
				{
					difficultySuffix = '_' + difficulty.ToString();
				}
				// Quantity 2 or more selects the plural DUNGEONS key and 1 or less the singular
				// DUNGEON key; both are still formatted with quantity.
				if (quantity > 1)
				{
					string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEONS_AUTO_PLAY", difficultySuffix);
					description = string.Format(StringExtension.Localise(textKey), quantity);
				}
				else
				{
					string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEON_AUTO_PLAY", difficultySuffix);
					description = string.Format(StringExtension.Localise(textKey), quantity);
				}
			}
			else if (quantity > 1)
			{
				// With a specific dungeon, its name with difficulty is the first argument, and
				// quantity is passed as well only for the plural TIMES key.
				description = string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_TIMES_AUTO_PLAY"), specificDungeon.DungeonNameWithDifficulty(difficulty), quantity);
			}
			else
			{
				description = string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_AUTO_PLAY"), specificDungeon.DungeonNameWithDifficulty(difficulty));
			}
		}
		else if (raid)
		{
			if (specificDungeon == null)
			{
				string difficultySuffix = string.Empty;
				if (difficulty != 0)
				{
					difficultySuffix = '_' + difficulty.ToString();
				}
				if (quantity > 1)
				{
					string textKey = string.Format("OBJECTIVE_RAID{0}_DUNGEONS", difficultySuffix);
					description = string.Format(StringExtension.Localise(textKey), quantity);
				}
				else
				{
					string textKey = string.Format("OBJECTIVE_RAID{0}_DUNGEON", difficultySuffix);
					description = string.Format(StringExtension.Localise(textKey), quantity);
				}
			}
			else if (quantity > 1)
			{
				description = string.Format(StringExtension.Localise("OBJECTIVE_RAID_SPECIFIC_DUNGEON_TIMES"), specificDungeon.DungeonNameWithDifficulty(difficulty), quantity);
			}
			else
			{
				description = string.Format(StringExtension.Localise("OBJECTIVE_RAID_SPECIFIC_DUNGEON"), specificDungeon.DungeonNameWithDifficulty(difficulty));
			}
		}
		else if (specificDungeon == null)
		{
			string difficultySuffix = string.Empty;
			if (difficulty != 0)
			{
				difficultySuffix = '_' + difficulty.ToString();
			}
			if (quantity > 1)
			{
				string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEONS", difficultySuffix);
				description = string.Format(StringExtension.Localise(textKey), quantity);
			}
			else
			{
				string textKey = string.Format("OBJECTIVE_COMPLETE{0}_DUNGEON", difficultySuffix);
				description = string.Format(StringExtension.Localise(textKey), quantity);
			}
		}
		else if (quantity > 1)
		{
			description = string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON_TIMES"), specificDungeon.DungeonNameWithDifficulty(difficulty), quantity);
		}
		else
		{
			description = string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON"), specificDungeon.DungeonNameWithDifficulty(difficulty));
		}
		// The extra conditions are appended as separate lines after whichever base text was
		// chosen, so they appear in every mode.
		if (wholePartyAlive)
		{
			description = description + ObjectiveBase.LINE_BREAK + StringExtension.Localise("OBJECTIVE_COMPLETE_DUNGEON_SURVIVE");
		}
		if (minPartyHealth > 0)
		{
			// The minimum health percentage is formatted into its own line, for example 50 for a
			// 50 percent requirement.
			description = description + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_DUNGEON_HEALTH_LEFT"), minPartyHealth);
		}
		return description;
	}

	/// <summary>
	/// Builds a DM_ key from a base, then the brag's TextTag, then _HERO or _HERO_CLASS for the
	/// quest's party requirement, then _AUTO. For example, with no dungeon, a difficulty not above
	/// NORMAL, no brag, a SpecificArchetype quest with an archetype, and autoPlay on, the key is
	/// DM_COMPLETE_DUNGEONS_HERO_AUTO, formatted with quantity and the hero name.
	/// </summary>
	private string GetDailyQuestDescription()
	{
		string description = string.Empty;
		string textKey = string.Empty;
		// The quest may be missing. Each use tests it with Unity object truthiness first, so a
		// missing Quest skips the party-requirement branches.
		Quest quest = GetComponent<Quest>();
		if (specificDungeon == null)
		{
			// Only difficulties ordered above NORMAL put their name into the key; the rest share
			// the generic DM_COMPLETE_DUNGEONS key.
			if (difficulty > DungeonBase.EDungeonDifficulty.NORMAL)
			{
				textKey = string.Format("DM_COMPLETE_{0}_DUNGEONS", difficulty.ToString());
			}
			else
			{
				textKey = "DM_COMPLETE_DUNGEONS";
			}
			// Within the brag branch, a SpecificArchetype party takes precedence: the hero name is
			// passed instead of any elemental argument.
			if (withBrag && brag != null)
			{
				textKey = textKey + "_" + brag.TextTag;
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
				{
					textKey += "_HERO";
					if (autoPlay)
					{
						textKey += "_AUTO";
					}
					description = string.Format(StringExtension.Localise(textKey), quantity, StringExtension.Localise(quest.archetype.archetypeName));
				}
				else
				{
					if (autoPlay)
					{
						textKey += "_AUTO";
					}
					// Elemental brags need the localised element as the second format argument.
					if (brag is SpecificElementalDamageBrag)
					{
						description = string.Format(StringExtension.Localise(textKey), quantity, (brag as SpecificElementalDamageBrag).GetLocalisedElement());
					}
					else
					{
						description = string.Format(StringExtension.Localise(textKey), quantity);
					}
				}
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				textKey += "_HERO";
				if (autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(StringExtension.Localise(textKey), quantity, StringExtension.Localise(quest.archetype.archetypeName));
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				// A class requirement adds _HERO_CLASS and formats with the localised
				// archetypeClass name.
				textKey += "_HERO_CLASS";
				if (autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(StringExtension.Localise(textKey), quantity, StringExtension.Localise(quest.archetypeClass.ToString()));
			}
			else
			{
				// With no brag and no party requirement that changes the key, the regular
				// description is used instead.
				return GetRegularQuestDescription();
			}
		}
		else
		{
			// This branch mirrors the one above but formats with the dungeon name and difficulty
			// instead of quantity.
			textKey = "DM_COMPLETE_SPECIFIC_DUNGEON";
			if (withBrag && brag != null)
			{
				textKey = textKey + "_" + brag.TextTag;
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
				{
					textKey += "_HERO";
					if (autoPlay)
					{
						textKey += "_AUTO";
					}
					description = string.Format(StringExtension.Localise(textKey), specificDungeon.DungeonNameWithDifficulty(difficulty), StringExtension.Localise(quest.archetype.archetypeName));
				}
				else
				{
					if (autoPlay)
					{
						textKey += "_AUTO";
					}
					if (brag is SpecificElementalDamageBrag)
					{
						description = string.Format(StringExtension.Localise(textKey), specificDungeon.DungeonNameWithDifficulty(difficulty), (brag as SpecificElementalDamageBrag).GetLocalisedElement());
					}
					else
					{
						description = string.Format(StringExtension.Localise(textKey), specificDungeon.DungeonNameWithDifficulty(difficulty));
					}
				}
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				textKey += "_HERO";
				if (autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(StringExtension.Localise(textKey), specificDungeon.DungeonNameWithDifficulty(difficulty), StringExtension.Localise(quest.archetype.archetypeName));
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				textKey += "_HERO_CLASS";
				if (autoPlay)
				{
					textKey += "_AUTO";
				}
				description = string.Format(StringExtension.Localise(textKey), specificDungeon.DungeonNameWithDifficulty(difficulty), StringExtension.Localise(quest.archetypeClass.ToString()));
			}
			else
			{
				return GetRegularQuestDescription();
			}
		}
		// If the chosen key formats to an empty string, the regular description is returned
		// instead.
		return (!(description != string.Empty)) ? GetRegularQuestDescription() : description;
	}

	public override string Description
	{
		get
		{
			if (IsDailyQuest())
			{
				return GetDailyQuestDescription();
			}
			return GetRegularQuestDescription();
		}
	}

	/// <summary>
	/// Checks run in order: dead members, health, auto-play heroes, raid mode, difficulty, dungeon
	/// Id, brag. The first failing check returns 0. If all pass, the result of AddProgress(1) is
	/// returned.
	/// </summary>
	public int OnDungeonComplete(DungeonBase d, bool raided)
	{
		if (wholePartyAlive)
		{
			// Reads the team held by DungeonFlow at call time, so the result depends on that state
			// still describing the finished run.
			int deadCount = Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count;
			if (deadCount > 0)
			{
				return 0;
			}
		}
		// GetTeamHealthPercent is compared directly with minPartyHealth; for example, 40 against a
		// requirement of 50 returns 0.
		if (minPartyHealth > 0 && Singleton<DungeonFlow>.Instance.PlayerTeam.GetTeamHealthPercent() < minPartyHealth)
		{
			return 0;
		}
		if (autoPlay)
		{
			// An autoPlay objective needs at least one auto-play hero in the team.
			int autoPlayCount = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count;
			if (autoPlayCount == 0)
			{
				return 0;
			}
		}
		// This amounts to raid != raided: raid objectives reject normal runs, and normal
		// objectives reject raids.
		if ((raid && !raided) || (!raid && raided))
		{
			return 0;
		}
		if (difficulty != Singleton<DungeonFlow>.Instance.Difficulty)
		{
			return 0;
		}
		// With a specific dungeon, the finished dungeon must match its Id; a null specificDungeon
		// accepts any dungeon.
		if (!(specificDungeon == null) && d.Id != specificDungeon.Id)
		{
			return 0;
		}
		bool bragSatisfied = false;
		// Without a brag the run counts; with a brag, its Completed state decides.
		if (withBrag && brag != null)
		{
			bragSatisfied = brag.Completed;
		}
		else
		{
			bragSatisfied = true;
		}
		if (bragSatisfied)
		{
			return AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		// If the onboarding manager accepts the ObjectiveOpenDungeon event, this method returns
		// without opening anything.
		if (SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenDungeon"))
		{
			return;
		}
		if (specificDungeon == null)
		{
			// The flow difficulty is set before the screen opens. The filter accepts dungeons at
			// that difficulty, and for raid objectives only ones the player has three-starred at
			// it.
			Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
			GoToRelevantDungeonUI.Open(delegate
			{
				SetUpTeam();
			}, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => diff == difficulty && (!raid || Singleton<Session>.Instance.Player.HasThreeStarredDungeon(d, difficulty)));
		}
		else
		{
			// A specific dungeon must be among those open at this difficulty; otherwise a locked
			// message with one OK button is queued.
			List<DungeonBase> openDungeons = SingletonConfig<DungeonManager>.Instance.OpenDungeons(difficulty);
			if (openDungeons.Contains(specificDungeon))
			{
				Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
				GoToRelevantDungeonUI.Open(delegate
				{
					SetUpTeam();
				}, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => d.Id == specificDungeon.Id && difficulty == diff);
			}
			else
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("QS_DUNGEON_LOCKED"), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
				}, null, null, null);
			}
		}
	}
}
