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

	/// <summary>
	/// Awards progress only when a single collection yields at least quantity stars, and then adds
	/// all of those stars. Both difficulty branches count the same way.
	/// </summary>
	public override int OnCollectStars(DungeonBase collect_dungeon, DungeonBase.EDungeonDifficulty collect_difficulty, int stars)
	{
		if (type == EType.Location)
		{
			if ((bool)location)
			{
				bool flag = false;
				// Checks membership by Id, so a different instance of the same dungeon still
				// matches.
				foreach (DungeonBase dungeon in location.dungeons)
				{
					if (dungeon.Id == collect_dungeon.Id)
					{
						flag = true;
						break;
					}
				}
				if (flag)
				{
					int num = 0;
					if (specificDifficulty && difficulty == collect_difficulty)
					{
						num += CountStars(stars, difficulty);
					}
					else
					{
						num += CountStars(stars, difficulty);
					}
					if (num >= quantity)
					{
						return AddProgress(num);
					}
				}
			}
		}
		else if (dungeon == null || dungeon.Id == collect_dungeon.Id)
		{
			bool flag2 = false;
			if (withBrag && brag != null)
			{
				flag2 = brag.Completed;
			}
			else
			{
				flag2 = true;
			}
			if (flag2)
			{
				int num2 = 0;
				if (specificDifficulty && difficulty == collect_difficulty)
				{
					num2 += CountStars(stars, difficulty);
				}
				else
				{
					num2 += CountStars(stars, difficulty);
				}
				if (num2 >= quantity)
				{
					return AddProgress(num2);
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Returns an empty string when no dungeon is set or when no brag or hero class applies.
	/// </summary>
	private string GetDailyQuestDescription()
	{
		string text = string.Empty;
		string text2 = "DM_3STARS_SPECIFIC_DUNGEON_";
		Quest component = GetComponent<Quest>();
		if (type != EType.Location && dungeon != null)
		{
			if (withBrag && brag != null)
			{
				text2 += brag.TextTag;
				if (component && component.partyRequirement == Quest.PartyRequirement.SpecificArchetype && component.archetype)
				{
					text2 += "_HERO";
					text = string.Format(StringExtension.Localise(text2), StringExtension.Localise(dungeon.dungeonName), StringExtension.Localise(component.archetype.archetypeName));
				}
				else if (brag is SpecificElementalDamageBrag)
				{
					text = string.Format(StringExtension.Localise(text2), StringExtension.Localise(dungeon.dungeonName), (brag as SpecificElementalDamageBrag).GetLocalisedElement());
				}
				else
				{
					text = string.Format(StringExtension.Localise(text2), StringExtension.Localise(dungeon.dungeonName));
				}
			}
			else if (component && component.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				// Unlike the brag keys, no underscore is added here, because the root already ends
				// with one.
				text2 += "HERO_CLASS";
				text = string.Format(StringExtension.Localise(text2), StringExtension.Localise(dungeon.dungeonName), StringExtension.Localise(component.archetypeClass.ToString()));
			}
		}
		return text;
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
