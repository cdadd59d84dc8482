/*
 * Persistent singleton that passes battle events on to every registered brag. It keeps two lists:
 * regular brags, each registered once, and daily-quest brags, which can be added and removed. Each
 * event handler copies the first list, appends the second and calls the matching hook on every
 * entry. Because the loop runs over that copy, a hook can register or deregister brags without
 * disturbing it, and such changes take effect from the next event.
 */
using System.Linq;
using System.Collections.Generic;

public class BragManager : Singleton<BragManager>
{
    private List<BragBase> ActiveBrags = new List<BragBase>();

    private List<BragBase> ActiveDailyQuestBrags = new List<BragBase>();

    protected override bool Persistent
    {
        get
        {
            return true;
        }
    }

    public int TotalBattleKeysAwarded { get; set; }

    public bool WasAwardedBattleKey { get; set; }

    /// <summary>
    /// A brag id with no registered brag counts as failed, because IsBragCompleted then finds
    /// nothing.
    /// </summary>
    public bool IsBragFailed(string bragId)
    {
        return !IsBragCompleted(bragId);
    }

    public bool IsBragCompleted(string bragId)
    {
        // True when any regular brag with this id is completed; daily-quest brags are not
        // consulted.
        return ActiveBrags.Where(x => x.Id == bragId).Any(x => x.Completed);
    }

    public void RegisterBrag(BragBase brag)
    {
        if (!ActiveBrags.Contains(brag))
        {
            ActiveBrags.Add(brag);
        }
    }

    /// <summary>
    /// There is no duplicate check here, so a brag added twice receives each event twice, and
    /// DeregisterDailyQuestBrag removes one copy per call. A brag in both lists is also called
    /// twice.
    /// </summary>
    public void RegisterDailyQuestBrag(BragBase brag)
    {
        ActiveDailyQuestBrags.Add(brag);
    }

    public void DeregisterDailyQuestBrag(BragBase brag)
    {
        if (ActiveDailyQuestBrags.Contains(brag))
        {
            ActiveDailyQuestBrags.Remove(brag);
        }
    }

    public void OnCardUsed(Card card)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnCardUsed(card);
        }
    }

    public void OnArchetypeChosen(Archetype archetype)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnArchetypeChosen(archetype);
        }
    }

    public void OnCheckArchetypeHealth()
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnCheckArchetypeHealth();
        }
    }

    public void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnArchetypeKilledByEffect(combatant, effects);
        }
    }

    public void OnArchetypeResurrected(Combatant combatant)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnArchetypeResurrected(combatant);
        }
    }

    public void OnTurnsElapsed(int turns)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnTurnsElapsed(turns);
        }
    }

    public void OnBattleResolved()
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnBattleResolved();
        }
    }

    public void OnBattleBegin()
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnBattleBegin();
        }
    }

    public void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory)
    {
        List<BragBase> activeBrags = new List<BragBase>(ActiveBrags);
        activeBrags.AddRange(ActiveDailyQuestBrags);

        foreach (BragBase brag in activeBrags)
        {
            brag.OnBattleEnd(gameMode, victory);
        }
    }
}
