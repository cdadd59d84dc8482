/*
 * Dungeon used for a duel. Its single room is DungeonFlow's arena room, and the enemy elements,
 * weaknesses and prefabs to load are all taken from that room.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The dungeon of a player-versus-player fight: one room, whose enemies are the opponent team's
/// heroes.
/// </summary>
public class PVPDungeon : DungeonBase
{
	public override int GetRoomCount()
	{
		return 1;
	}

	public override Room GetRoom(int i)
	{
		// The index is ignored; DungeonFlow is asked for the arena room on every call, including
		// each property read below.
		return Singleton<DungeonFlow>.Instance.CreateArenaRoom();
	}

	public override List<Card.ECardElement> EnemyWeaknesses
	{
		// Union over all enemy combatants, with each element listed once.
		get { return GetRoom(0).combatants.SelectMany(x => x.combatant.WeakAgainstElements).Distinct().ToList(); }
	}

	public override List<Card.ECardElement> EnemyElements
	{
		get { return GetRoom(0).combatants.SelectMany(x => x.combatant.Elements).Distinct().ToList(); }
	}

	public override List<Combatant> GetCombatantPrefabs()
	{
		List<Combatant> l = new List<Combatant>();
		foreach (CombatantData data in GetRoom(0).combatants)
		{
			l.Add(data.combatant);
			// Each combatant is followed in the list by the prefabs its cards need.
			AddPrefabsFromCards(ref l, data.combatant);
		}
		return l;
	}
}
