/*
 * Reacts to star collection in either a location or a single dungeon. OnCollectStars checks that
 * the dungeon belongs to the location or matches the configured dungeon, and in the dungeon case
 * also checks the brag. It then counts stars with CountStars and adds them only when the count
 * reaches quantity. Daily quests build a DM_3STARS key from the brag tag and party requirement;
 * other quests use the base stars text.
 */
using System;


public class ObjectiveGetStars : ObjectiveStars
{
	public override string QuestTagRoot
	{
		get
		{
			return "QS_GET_STARS";
		}
	}

	public override int OnCollectStars(DungeonBase collect_dungeon, DungeonBase.EDungeonDifficulty collect_difficulty, int stars)
	{
		if (type == EType.Location)
		{
			if (location)
			{
				bool inLocation = false;
				// Linear scan comparing Ids against the location's dungeons.
				foreach (DungeonBase dungeon in location.dungeons)
				{
					if (dungeon.Id == collect_dungeon.Id)
					{
						inLocation = true;
						break;
					}
				}
				if (inLocation)
				{
					int starCount = 0;
					if (specificDifficulty && difficulty == collect_difficulty)
					{
						starCount += CountStars(stars, difficulty);
					}
					else
					{
						starCount += CountStars(stars, difficulty);
					}
					// The whole count is added, and only once it reaches quantity; for example,
					// with quantity 3, a count of 2 adds nothing and a count of 3 adds 3.
					if (starCount >= quantity)
					{
						return AddProgress(starCount);
					}
				}
			}
		}
		else if (dungeon == null || dungeon.Id == collect_dungeon.Id)
		{
			// For dungeon objectives, a null dungeon accepts any collected dungeon, and a brag,
			// when set, must be Completed.
			bool bragSatisfied = false;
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
				int starCount = 0;
				if (specificDifficulty && difficulty == collect_difficulty)
				{
					starCount += CountStars(stars, difficulty);
				}
				else
				{
					starCount += CountStars(stars, difficulty);
				}
				if (starCount >= quantity)
				{
					return AddProgress(starCount);
				}
			}
		}
		return 0;
	}

	private string GetDailyQuestDescription()
	{
		string description = string.Empty;
		// The root already ends with an underscore, so HERO_CLASS gives
		// DM_3STARS_SPECIFIC_DUNGEON_HERO_CLASS. Location objectives, a null dungeon, or neither a
		// brag nor a class requirement leave the description empty.
		string textKey = "DM_3STARS_SPECIFIC_DUNGEON_";
		Quest quest = GetComponent<Quest>();
		if (type != EType.Location && dungeon != null)
		{
			if (withBrag && brag != null)
			{
				textKey += brag.TextTag;
				if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
				{
					textKey += "_HERO";
					description = string.Format(StringExtension.Localise(textKey), StringExtension.Localise(dungeon.dungeonName), StringExtension.Localise(quest.archetype.archetypeName));
				}
				else if (brag is SpecificElementalDamageBrag)
				{
					description = string.Format(StringExtension.Localise(textKey), StringExtension.Localise(dungeon.dungeonName), (brag as SpecificElementalDamageBrag).GetLocalisedElement());
				}
				else
				{
					description = string.Format(StringExtension.Localise(textKey), StringExtension.Localise(dungeon.dungeonName));
				}
			}
			else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				textKey += "HERO_CLASS";
				description = string.Format(StringExtension.Localise(textKey), StringExtension.Localise(dungeon.dungeonName), StringExtension.Localise(quest.archetypeClass.ToString()));
			}
		}
		return description;
	}

	public override string Description
	{
		get
		{
			if (IsDailyQuest())
			{
				return GetDailyQuestDescription();
			}
			return base.Description;
		}
	}
}
