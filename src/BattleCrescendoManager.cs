/*
 * Loads from JSON a crescendo buff reference and a schedule that maps game turns to ability
 * levels, for Arena and GuildWarBattle modes. The percentage queries read the crescendo buff of
 * the first combatant in Game's list. The turn queries compare the schedule against DungeonFlow's
 * current turn, and each returns 0 or -1 when a singleton or a match is missing.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BattleCrescendoManager : SingletonConfig<BattleCrescendoManager>
{
    [JsonProperty("crescendoBuffId"), JsonConverter(typeof(ConfigResourceConverter))]
    public ArchetypeAbility CrescendoBuff;

    [JsonProperty("abilityLevelsAtTurn")]
    public List<AbilityLevelAtTurn> AbilityLevelsAtTurns;

    [System.Serializable]
    public class AbilityLevelAtTurn
    {
        [JsonProperty(PropertyName = "gameTurn")]
        public int GameTurn;

        [JsonProperty(PropertyName = "abilityLevel")]
        public int AbilityLevel;
    }


    // Helper Methods

    public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
    {
        return (gameMode == DungeonFlow.EGameMode.Arena
            || gameMode == DungeonFlow.EGameMode.GuildWarBattle);
    }

    public bool ShouldEnableUI()
    {
        // This is true only when the buff already gives a positive value. A missing Game,
        // combatant or buff yields 0 and hides the UI.
        return (GetCurrentPercentageValue() > 0);
    }

    public float GetNextPercentageValue()
    {
        if (Game.Instance)
        {
            List<Combatant> Combatants = Game.Instance.Combatants;

            if (Combatants.Count > 0)
            {
                Combatant combatant = Combatants[0];

                if (combatant && combatant.CrescendoBuff != null)
                {
                    // The value is computed from the buff's level-up data at the level of the next
                    // scheduled entry, or at level 0 when no later entry exists.
                    return combatant.CrescendoBuff.levelUpData.ComputeLevelValue(GetAbilityLevelNextAvailable(), 0);
                }
            }
        }
        return 0;
    }

    public float GetCurrentPercentageValue()
    {
        if (Game.Instance)
        {
            List<Combatant> Combatants = Game.Instance.Combatants;

            if (Combatants.Count > 0)
            {
                Combatant combatant = Combatants[0];

                if (combatant && combatant.CrescendoBuff != null)
                {
                    return combatant.CrescendoBuff.PercentageValue;
                }
            }
        }
        return 0;
    }

    public int GetRemainingTurnsUntilPercentageChange()
    {
        AbilityLevelsAtTurns
            .OrderBy(x => x.GameTurn);

        if (Singleton<DungeonFlow>.Instance)
        {
            int CurrentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;

            // FindAll returns an empty list, never null, when nothing matches.
            List<AbilityLevelAtTurn> turns = AbilityLevelsAtTurns.FindAll(x => x.GameTurn > CurrentTurn);

            if (turns != null && turns.Count > 0)
            {
                // With entries at turns 3, 6 and 9 and a current turn of 4, the result is 6 − 4 =
                // 2. When no later entry exists, the method returns -1.
                return (turns.Min(x => x.GameTurn) - CurrentTurn);
            }
        }
        return -1;
    }

    private int GetAbilityLevelNextAvailable()
    {
        AbilityLevelsAtTurns
            .OrderBy(x => x.GameTurn);

        if (Singleton<DungeonFlow>.Instance)
        {
            int CurrentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;

            List<AbilityLevelAtTurn> turns = AbilityLevelsAtTurns.FindAll(x => x.GameTurn > CurrentTurn);

            if (turns != null && turns.Count > 0)
            {
                // With a current turn of 4 and entries at 3, 6 and 9, the level comes from the
                // turn-6 entry.
                return turns.OrderBy(x => x.GameTurn).First().AbilityLevel;
            }
        }
        return 0;
    }

    public int GetAbilityLevelForCurrentTurn()
    {
        AbilityLevelsAtTurns
            .OrderBy(x => x.GameTurn);

        if (Singleton<DungeonFlow>.Instance)
        {
            int CurrentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;

            List<AbilityLevelAtTurn> turns = AbilityLevelsAtTurns.FindAll(x => x.GameTurn <= CurrentTurn);

            if (turns != null && turns.Count > 0)
            {
                // This takes the highest level among the turns already reached, not the level of
                // the latest turn. With turn 3 at level 2, turn 6 at level 1 and a current turn of
                // 7, it gives 2.
                return turns.Max(x => x.AbilityLevel);
            }
        }
        return 0;
    }
}
