/*
 * Brag requiring every chosen archetype to belong to ArchetypeClass; the first hero of another
 * class fails it.
 */
using Newtonsoft.Json;

public class SpecificArchetypeClassBrag : BragBase
{
    public Archetype.Class ArchetypeClass;

    public override string TextTag
    {
        get
        {
            // Classes other than Ranged, Melee and Magic get an empty tag, and BattleLogText then
            // localises an empty string.
            switch (ArchetypeClass)
            {
                case Archetype.Class.Ranged:
                    return "BRAG_SKILL";
                case Archetype.Class.Melee:
                    return "BRAG_MIGHT";
                case Archetype.Class.Magic:
                    return "BRAG_MAGIC";
            }

            return string.Empty;
        }
    }

    public override string Description
    {
        get
        {
            switch (ArchetypeClass)
            {
                case Archetype.Class.Ranged:
                    return "BRAG_OBJECTIVE_SKILL".Localise();
                case Archetype.Class.Melee:
                    return "BRAG_OBJECTIVE_MIGHT".Localise();
                case Archetype.Class.Magic:
                    return "BRAG_OBJECTIVE_MAGIC".Localise();
            }

            // Classes without a case here get an empty objective text.
            return string.Empty;
        }
    }

    public override void OnArchetypeChosen(Archetype archetype)
    {
        // Failure is one-way within a battle: choosing a matching hero afterwards does not clear
        // it.
        if (!Failed && archetype.archetypeClass != ArchetypeClass)
        {
            Failed = true;
        }
    }
}
