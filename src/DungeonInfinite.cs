/*
 * Supplies a dungeon whose rooms are generated on demand from a weighted pool of creatures.
 * GetRoom returns a cached room or calls BuildRoom, which fills each room with a fixed number of
 * combatants drawn by GetRandomCombatant. It redraws while CanAdd rejects a pick and raises the
 * level every IncreaseLevelEveryNRooms rooms. Built rooms stay in BuiltRooms until ClearBuiltRooms
 * empties it, and the level range, weakness and element properties and the prefab list all derive
 * from the same pool.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;


public class DungeonInfinite : DungeonBase
{
    private const int NUM_COMBATANTS_PER_WAVE = 2;

    private List<Room> BuiltRooms;

    [JsonProperty("creaturePool")]
    public List<CreaturePoolEntry> CreaturePool;

    [JsonProperty("increaseLevelEveryNRooms")]
    public int IncreaseLevelEveryNRooms;

    [JsonProperty("numRooms")]
    public int NumRooms;

    [JsonProperty]
    public int enemyPowerScore;

    public override void OnValidate()
    {
        base.OnValidate();

        // Zero would make the integer division in LevelIncreaseForRoom throw, so the editor flags
        // it here.
        if(IncreaseLevelEveryNRooms <= 0)
        {
            Debug.LogError($"IncreaseLevelEveryNRooms == 0 in {nameof(DungeonInfinite)} {this}", this);
        }
    }

    protected override void Reset()
    {
        base.Reset();

        IncreaseLevelEveryNRooms = 1;
    }

    public void ClearBuiltRooms()
    {
        if (BuiltRooms != null)
        {
            BuiltRooms.Clear();
        }
    }

    public override KeyValuePair<int, int> EnemiesLevelRange
    {
        get
        {
            var result = base.EnemiesLevelRange;

            // Each entry's offset is added to the current lower bound: a sum below that bound
            // lowers the minimum, and a sum above the maximum raises it. For example, a base range
            // of (5,8) with an offset of 4 gives 9, so the range becomes (5,9).
            foreach (var e in CreaturePool)
            {
                if (e.combatant.levelOffset + result.Key < result.Key) {
                    result = new KeyValuePair<int, int>( e.combatant.levelOffset + result.Key, result.Value );
                } else if( e.combatant.levelOffset + result.Key > result.Value) {
                    result = new KeyValuePair<int, int>(result.Key, e.combatant.levelOffset + result.Key);
                }
            }

            return result;
        }
    }

    public override List<Card.ECardElement> EnemyWeaknesses
    {
        get
        {
            List<Card.ECardElement> Weaknesses = new List<Card.ECardElement>();

            foreach (var e in CreaturePool)
            {
                Weaknesses.AddRange(e.combatant.combatant.WeakAgainstElements);
            }

            return Weaknesses.Distinct().ToList();
        }
    }

    public override List<Card.ECardElement> EnemyElements
    {
        get
        {
            List<Card.ECardElement> elements = new List<Card.ECardElement>();

            foreach (var e in CreaturePool)
            {
                elements.AddRange(e.combatant.combatant.Elements);
            }

            return elements.Distinct().ToList();
        }
    }

    private int LevelIncreaseForRoom(int i)
    {
        // Integer division gives steps: with N = 3, rooms 0-2 add 0 levels and room 7 adds 2.
        return i / IncreaseLevelEveryNRooms;
    }

    [Serializable]
    public class CreaturePoolEntry
    {
        [JsonProperty("probability")]
        public float Probability;
        public CombatantData combatant = new CombatantData();

        public override string ToString()
        {
            var text = String.Format("{0} Prob={1}", combatant.ToString(), Probability);

            return text;
        }
    }

    public Room BuildRoom(int i)
    {
        var room = new Room();
        room.combatants = new List<CombatantData>();
        var additonalLevel = LevelIncreaseForRoom(i);
        for (int j = 0; j < NUM_COMBATANTS_PER_WAVE; ++j)
        {
            CombatantData newCombatant = new CombatantData();

            var randomCombatant = GetRandomCombatant();

            // Keeps drawing until the pick is under its per-room cap; entries without a cap are
            // accepted on the first draw.
            while (!CanAdd(randomCombatant, room))
            {
                randomCombatant = GetRandomCombatant();
            }

            // Only the combatant reference comes from the pool entry; the offset starts from a new
            // CombatantData's value plus the room's level increase.
            newCombatant.combatant = randomCombatant.combatant;
            newCombatant.levelOffset += additonalLevel;

            room.combatants.Add(newCombatant);
        }


        if (BuiltRooms == null)
        {
            BuiltRooms = new List<Room>();
        }
        // The room is appended rather than stored at index i, so GetRoom's cache lines up with
        // room numbers only when rooms are requested in order.
        BuiltRooms.Add(room);
        return room;
    }

    private bool CanAdd(CombatantData c, Room room)
    {
        // A maxInRoom of zero or less means no limit. Otherwise combatants already in the room
        // with the same Id are counted, and Unity's object truth test skips entries whose
        // combatant is unset.
        if (c.maxInRoom > 0)
        {
            var count = 0;
            for (int i = 0; i < room.combatants.Count; i++)
            {
                if (room.combatants[i].combatant && c.combatant && room.combatants[i].combatant.Id == c.combatant.Id)
                {
                    count++;
                }
            }
            return count < c.maxInRoom;
        }
        else
        {
            return true;
        }
    }

    public CombatantData GetRandomCombatant()
    {
        var sum = 0f;
        foreach (CreaturePoolEntry e in CreaturePool)
        {
            sum += e.Probability;
        }

        // This is a weighted pick: a point in [0, sum] is walked through the entries, subtracting
        // each probability until it reaches zero. With probabilities 1 and 3, the sum is 4 and a
        // roll of 0.625 gives 2.5. That is 1.5 after the first entry and -1.5 after the second, so
        // the second entry is chosen.
        float rand = sum * UnityEngine.Random.value;

        foreach (CreaturePoolEntry e in CreaturePool)
        {
            rand -= e.Probability;

            if (rand <= 0)
            {
                return e.combatant;
            }
        }

        // Reached only if rounding leaves the remainder above zero after the last entry.
        return CreaturePool[CreaturePool.Count - 1].combatant;
    }

    public override int GetRoomCount()
    {
        return NumRooms;
    }

    public override Room GetRoom(int i)
    {
        if (BuiltRooms == null || BuiltRooms.Count <= i)
        {
            return BuildRoom(i);
        }
        else
        {
            return BuiltRooms[i];
        }
    }

    public override List<Combatant> GetCombatantPrefabs()
    {
        var combatants = new List<Combatant>();

        foreach (CreaturePoolEntry e in CreaturePool)
        {
            combatants.Add(e.combatant.combatant);
            AddPrefabsFromCards(ref combatants, e.combatant.combatant);
        }

        return combatants;
    }
}
