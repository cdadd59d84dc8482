/*
 * Counts damage dealt to monsters that match monsterData. OnDealDamage adds the damage amount when
 * the target's MonsterInfo data matches. Description takes the monster text and appends a line for
 * the quest's party requirement, and Go opens the dungeon screen filtered by monsterData.
 */
using Newtonsoft.Json;


public class ObjectiveDealDamage : ObjectiveBase
{
	[JsonProperty]
	public MonsterInfo.MonsterInfoData monsterData;

	public override string Description
	{
		get
		{
			string text = monsterData.GetObjectiveDescription(quantity, GetType());

			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("-Using {0}", "QS_PARTY_REQUIREMENT_USING_SPECIFIC"), StringExtension.Localise(GetComponent<Quest>().archetype.archetypeName));
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			}
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				// The element case formats archetypeElement directly, while the other two cases
				// pass localised names.
				text = text + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_ELEMENT"), GetComponent<Quest>().archetypeElement);
			}
			return text;
		}
	}

	public int OnDealDamage(Combatant dealer, int amount, Combatant c)
	{
		// Targets without MonsterInfo add nothing, and the dealer is not checked.
		MonsterInfo component = c.GetComponent<MonsterInfo>();
		if (component != null && monsterData.Match(component.Data))
		{
			// Progress grows by the damage dealt; for example, a 120-point hit adds 120.
			return AddProgress(amount);
		}
		return 0;
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate
		{
			SetUpTeam();
		}, monsterData);
	}
}
