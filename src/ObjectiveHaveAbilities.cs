/*
 * Counts abilities of one type across the player's heroes that satisfy the quest's hero rule.
 * OnRefreshAbilities recounts from scratch each time it is called. Description picks a key for the
 * ability type, and Go opens hero management for the quest's archetype.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


public class ObjectiveHaveAbilities : ObjectiveBase
{
	[JsonProperty]
	[JsonConverter(typeof(StringEnumConverter))]
	public ArchetypeAbility.AbilityType abilityType;
	
	public override string Description
	{
		get
		{
			switch (abilityType)
			{
			case ArchetypeAbility.AbilityType.Trait:
				return string.Format(StringExtension.Localise("QS_HAVE_ABILITY_TRAIT"), quantity);
			case ArchetypeAbility.AbilityType.Active:
				return string.Format(StringExtension.Localise("QS_HAVE_ABILITY_ACTIVE"), quantity);
			case ArchetypeAbility.AbilityType.Passive:
				return string.Format(StringExtension.Localise("QS_HAVE_ABILITY_PASSIVE"), quantity);
			}
			// Ability types outside the three cases produce an empty description.
			return string.Empty;
		}
	}

	public int OnRefreshAbilities()
	{
		Quest quest = GetComponent<Quest>();
		int abilityCount = 0;
		if (quest)
		{
			foreach (Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
			{
				if (quest.IsHeroCorrect(archetype))
				{
					foreach (ArchetypeAbility ability in archetype.Abilities)
					{
						// Abilities at level 0 are counted as well.
						if (abilityType == ability.abilityType && ability.Level >= 0)
						{
							abilityCount++;
						}
					}
				}
			}
		}
		// Passes the difference between the new count and Progress; for example, a count of 7 with
		// Progress 5 passes 2, and a lower count passes a negative value. With no Quest, the count
		// is 0.
		return AddProgress(abilityCount - Progress);
	}

	public override void Go()
	{
		Singleton<HeroManagementUI>.Instance.Open(GetComponent<Quest>().archetype);
	}
}
