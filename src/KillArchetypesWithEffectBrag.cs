/*
 * Brag that fails once a hero dies to damage lacking the configured effect. It recovers if
 * resurrections bring the number of recorded deaths back down to the number of heroes killed by
 * the effect.
 */
using System.Collections.Generic;

public class KillArchetypesWithEffectBrag : BragBase
{
    public Card.ECardEffect Effect;

    private List<Archetype> ArchetypesKilledByEffect = new List<Archetype>();

    private List<Archetype> DeadArchetypes = new List<Archetype>();

    private string EffectToUpperString
    {
        get
        {
            return Effect.ToString().ToUpperInvariant();
        }
    }

    public override string Description
    {
        get
        {
            return ("BRAG_OBJECTIVE_" + EffectToUpperString).Localise();
        }
    }

    public override string BattleLogText
    {
        get
        {
            return ("BRAG_" + EffectToUpperString).Localise();
        }
    }

    /// <summary>
    /// Both lists and the Failed flag are reset at the start of every battle.
    /// </summary>
    public override void OnBattleBegin()
    {
        DeadArchetypes.Clear();
        ArchetypesKilledByEffect.Clear();

        Failed = false;
    }

    public override void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
    {
        // Combatants without an archetype are ignored entirely.
        if (combatant.Archetype == null)
        {
            return;
        }

        // Every death is recorded, including repeat deaths of the same archetype, while
        // ArchetypesKilledByEffect holds each archetype at most once.
        DeadArchetypes.Add(combatant.Archetype);

        if (effects.Contains(Effect))
        {
            if (!ArchetypesKilledByEffect.Contains(combatant.Archetype))
            {
                ArchetypesKilledByEffect.Add(combatant.Archetype);
            }
        }
        else
        {
            Failed = true;
        }
    }

    public override void OnArchetypeResurrected(Combatant combatant)
    {
        DeadArchetypes.Remove(combatant.Archetype);

        if (ArchetypesKilledByEffect.Contains(combatant.Archetype))
        {
            ArchetypesKilledByEffect.Remove(combatant.Archetype);
        }

        // Example: A dies to the effect and B to something else, so the brag fails. Resurrecting B
        // leaves one dead and one killed by the effect, so 1 == 1 and Failed is cleared.
        if (ArchetypesKilledByEffect.Count == DeadArchetypes.Count)
        {
            Failed = false;
        }
    }
}
