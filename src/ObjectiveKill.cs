/*
 * Objective to kill monsters matching stored monster data, with the description built by that data
 * and extended by the quest's party requirement. Each kill whose target carries MonsterInfo data
 * matching monsterData adds one, and Go opens dungeon selection filtered by the same data.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ObjectiveKill : ObjectiveBase
{
    /// <summary>
    /// Describes the target monster; it is serialized with the objective and drives the
    /// description, kill matching and dungeon navigation.
    /// </summary>
    [JsonProperty]
    public MonsterInfo.MonsterInfoData monsterData;

    public override string Description
    {
        get
        {
            // Without monster data the description is the literal text NULL.
            if (monsterData != null)
            {
                string text = monsterData.GetObjectiveDescription(quantity, GetType());

                if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
                {
                    text += LINE_BREAK + string.Format(StringExtension.Localise("-Using {0}", "QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
                }
                else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
                {
                    text += LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
                }
                else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
                {
                    text += LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
                }

                return text;
            }

            return "NULL";
        }
    }

    public int OnKill(Combatant killer, Combatant c)
    {
        var monster_info = c.GetComponent<MonsterInfo>();

        // Targets without a MonsterInfo component never count, and the null check runs first so
        // Match only ever gets data that is present.
        if (monster_info != null && monsterData.Match(monster_info.Data))
        {
            return AddProgress(1);
        }

        return 0;
    }

    bool IsValid(Dungeon d)
    {
        return d.ContainsMonster(monsterData);
    }

    public override void Go()
    {
        GoToRelevantDungeonUI.Open(() => { SetUpTeam(); }, monsterData);
    }
}
