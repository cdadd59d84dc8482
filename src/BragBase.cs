/*
 * Base for brags, battle objectives that record failure in the protected Failed flag. BragManager
 * forwards battle events to the virtual hooks, and every hook does nothing here except
 * OnBattleEnd. Completed is the inverse of Failed, and the text properties default to empty, with
 * BattleLogText localising TextTag.
 */
using System.Collections.Generic;

public class BragBase : ConfigResource
{
    protected bool Failed;

    protected override string configType
    {
        get
        {
            return "BragConfig";
        }
    }

    public bool Completed
    {
        get
        {
            return !Failed;
        }
    }

    public virtual string Description
    {
        get
        {
            return string.Empty;
        }
    }

    public virtual string BattleLogText
    {
        get
        {
            return TextTag.Localise();
        }
    }

    public virtual string TextTag
    {
        get
        {
            return string.Empty;
        }
    }

    public virtual void OnCardUsed(Card card) { }

    public virtual void OnArchetypeChosen(Archetype archetype) { }

    public virtual void OnCheckArchetypeHealth() { }

    public virtual void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects) { }

    public virtual void OnArchetypeResurrected(Combatant combatant) { }

    public virtual void OnTurnsElapsed(int turns) { }

    public virtual void OnBattleResolved() { }

    public virtual void OnBattleBegin() { }

    /// <summary>
    /// Clears Failed at battle end. A subclass that overrides this without calling base keeps
    /// whatever Failed value it had.
    /// </summary>
    public virtual void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory)
    {
        Failed = false;
    }

    public virtual void Redeem()
    {
        
    }
}
