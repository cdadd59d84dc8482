/*
 * A concrete dungeon backed by a serialized list of rooms, each listing its combatant prefabs. The
 * overrides answer room lookups and gather enemy data by walking every room and every combatant in
 * it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using Newtonsoft.Json;

public class Dungeon : DungeonBase
{
	[SerializeField]
	[JsonProperty]
	public List<Room> rooms;

	//pre-calculated power score for enemies as a whole
	[Collection(typeof(EDungeonDifficulty))]
	[JsonProperty]
	[JsonConverter(typeof(ListToDictionaryConverter<EDungeonDifficulty, int>))]
	public List<int> enemyPowerScore;

	public override int GetRoomCount()
	{
		return rooms.Count;
	}

	public override Room GetRoom(int i)
	{
		return rooms[i];
	}

	/// <summary>
	/// Collects the weakness elements of every enemy in every room, then drops duplicates so each
	/// element appears once.
	/// </summary>
	public override List<Card.ECardElement> EnemyWeaknesses
	{
		get
		{
			List<Card.ECardElement> w = new List<Card.ECardElement>();
			foreach(var r in rooms)
			{
				foreach(var d in r.combatants)
				{
					w.AddRange(d.combatant.WeakAgainstElements);
				}
			}

			//trim duplicates 
			return w.Distinct().ToList();
		}
	}

	public override List<Card.ECardElement> EnemyElements
	{
		get
		{
			List<Card.ECardElement> e = new List<Card.ECardElement>();
			foreach(var r in rooms)
			{
				foreach(var d in r.combatants)
				{
					e.AddRange(d.combatant.Elements);
				}
			}

			//trim duplicates 
			return e.Distinct().ToList();
		}
	}

	/// <summary>
	/// Returns at the first combatant whose MonsterInfo matches; combatants without MonsterInfo are
	/// skipped.
	/// </summary>
	public override bool ContainsMonster(MonsterInfo.MonsterInfoData data)
	{
		foreach(Room room in rooms)
		{
			foreach(CombatantData pair in room.combatants)
			{
				MonsterInfo i = pair.combatant.GetComponent<MonsterInfo>();
				if(i != null)
				{
					if(data.Match(i.Data))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Adds each room's combatant, then passes the same list by ref to AddPrefabsFromCards so it
	/// can append to it. Repeats across rooms are not removed.
	/// </summary>
	public override List<Combatant> GetCombatantPrefabs()
	{
		List<Combatant> l = new List<Combatant>();
		foreach(Room room in rooms)
		{
			foreach(CombatantData pair in room.combatants)
			{
				l.Add(pair.combatant);
				AddPrefabsFromCards(ref l, pair.combatant);
			}
		}
		return l;
	}

	/// <summary>
	/// Indexes enemyPowerScore by the difficulty's enum value. An empty list, or a difficulty
	/// beyond the list's length, yields 0 instead of throwing.
	/// </summary>
	public int GetEnemyPowerScore(EDungeonDifficulty difficulty)
	{
		if(enemyPowerScore.Count > 0 && (int)difficulty < enemyPowerScore.Count)
		{
			return enemyPowerScore[(int)difficulty];
		}
		else
		{
			return 0;
		}
	}
}
