/*
 * Tracks one side's roster in a battle. Each CombatTeamMember moves through Queued, Active, Dying
 * and Dead, and CombatTeam keeps the members in a list whose order serves as the queue. Members
 * are added as queued, and InitialiseMember binds a spawned Combatant, Performer and slot to the
 * first queued member of a given archetype and makes it active. ResetQueue clears those bindings
 * again. Queries filter the list by state, control mode or bound object, and
 * CycleActiveMemberOrder reorders the active members and then asks the game manager to recompute
 * turn order. Initialise must run before anything else, since it creates the list.
 */
using UnityEngine;
using System.Collections.Generic;

public class AllyData
{
	public int Health;
	public float LimitBreakCharge;

	public AllyData(int health, float lb)
	{
		Health = health;
		LimitBreakCharge = lb;
	}
}

public class CombatTeamMember
{
	/// <summary>
	/// Lifecycle: Queued until InitialiseMember activates it, Active to Dying via SetDying, and
	/// Dying to Dead via SetDead. Reset returns a member in any state to Queued.
	/// </summary>
	public enum State
	{
		Queued,
		Active,
		Dying,
		Dead
	}

	public State CurrentState;
	public bool AutoPlay;
	public Archetype Archetype;
	public Combatant Combatant;
	public Performer Performer;

	public CombatantSlot Slot;
	

	/// <summary>
	/// Only the archetype is taken from the order-window entry; Combatant, Performer and Slot stay
	/// null until InitialiseMember binds them.
	/// </summary>
	public CombatTeamMember(TeamOrderWindow.TeamMember team_member, bool auto_play)
	{
		CurrentState = State.Queued;
		Archetype = team_member.Archetype;
		AutoPlay = auto_play;
		Combatant = null;
	}

	/// <summary>
	/// Clears every binding so the member can be spawned again. Afterwards its Combatant is null,
	/// so GetMember(null) can match it.
	/// </summary>
	public void Reset()
	{
		CurrentState = State.Queued;
		Combatant = null;
		Performer = null;
		Slot = null;
	}

	/// <summary>
	/// Each transition moves only one step. Called in any state other than Active, this logs an
	/// error and leaves the state unchanged.
	/// </summary>
	public void SetDying()
	{
		if (CurrentState == State.Active)
		{
			CurrentState = State.Dying;
		}
		else
		{
			Debug.LogError($"Team member {Archetype.name} being set as dying but isnt active ({CurrentState})");
		}
	}

	/// <summary>
	/// Same guard as SetDying: only a Dying member can become Dead.
	/// </summary>
	public void SetDead()
	{
		if (CurrentState == State.Dying)
		{
			CurrentState = State.Dead;
		}
		else
		{
			Debug.LogError($"Team member {Archetype.name} being set as dead but isnt dying ({CurrentState})");
		}
	}
}

public class CombatTeam
{
	public Player player { get; set; }
	private List<CombatTeamMember> members;
	public List<CombatTeamMember> Members { get { return members; } private set { members = value; } }
	/// <summary>
	/// Cap on how many members are spawned at once; GetNumberToCreate is its only reader.
	/// </summary>
	private int MaxActive;

	public void Initialise(int max_active)
	{
		MaxActive = max_active;
		Members = new List<CombatTeamMember>();
	}

	/// <summary>
	/// Averages HealthPercent over every member, not just living ones. Dead members, and members
	/// without a combatant or HealthComponent, add nothing but still raise the count. For example,
	/// members at 0.5 and 1.0 plus one dead member give ceil((1.5 / 3) * 100) = 50.
	/// </summary>
	public int GetTeamHealthPercent()
	{
		int count = 0;
		float health = 0;
		foreach (CombatTeamMember member in members)
		{
			if (member.CurrentState != CombatTeamMember.State.Dead 
			    && member.Combatant != null 
			    && member.Combatant.GetComponent<HealthComponent>() != null)
			{
				HealthComponent hc = member.Combatant.GetComponent<HealthComponent>();
				health += hc.HealthPercent;
			}
			++count;
		}

		return (int)Mathf.Ceil((health / (float)count) * 100.0f);
	}

	/// <summary>
	/// Matches members in any state, dead ones included.
	/// </summary>
	public bool ContainsMemberOfClass(Archetype.Class c)
	{
		return (Members.Find(x => x.Archetype.archetypeClass == c) != null);
	}

	public void AddTeamMember(Archetype archetype, bool auto_play = false)
	{
		AddTeamMember(new TeamOrderWindow.TeamMember(archetype), auto_play);
	}

	public void AddTeamMember(TeamOrderWindow.TeamMember team_member, bool auto_play = false)
	{
		CombatTeamMember new_member = new CombatTeamMember(team_member, auto_play);
		Members.Add(new_member);
	}
	
	/// <summary>
	/// Activates the first Queued member with this archetype, so two calls fill two members that
	/// share an archetype in turn. Matching members that are not Queued are logged and skipped, and
	/// if none is Queued nothing changes.
	/// </summary>
	public void InitialiseMember(Archetype archetype, Combatant combatant, Performer performer, CombatantSlot slot)
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.Archetype == archetype)
			{
				if (team_member.CurrentState == CombatTeamMember.State.Queued)
				{
					team_member.Combatant = combatant;
					team_member.Performer = performer;
					team_member.Slot = slot;
					team_member.CurrentState = CombatTeamMember.State.Active;
					break;
				}
				else
				{
					Debug.Log($"Team member {archetype.name} is not in Queued state");
				}
			}
		}
	}

	public void ResetQueue()
	{
		foreach (CombatTeamMember team_member in Members)
		{
			team_member.Reset();
		}
	}

	public void SwapArchetypeForCombatant(Combatant c, Archetype a)
	{
		CombatTeamMember mem = GetMember(c);
		if(mem != null)
		{
			mem.Archetype = a;
		}
	}

	/// <summary>
	/// The earliest Queued member in list order comes first.
	/// </summary>
	public CombatTeamMember GetNextInQueue()
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.CurrentState == CombatTeamMember.State.Queued)
			{
				return team_member;
			}
		}
		return null;
	}

	public bool IsMember(Combatant c)
	{
		return (GetMember(c) != null);
	}

	public bool IsMember(Archetype a)
	{
		return Members.FindIndex(x => x.Archetype == a) > -1;
	}

	/// <summary>
	/// Compares by reference and returns the first hit. Queued or reset members have a null
	/// Combatant, so passing null returns the first of those.
	/// </summary>
	public CombatTeamMember GetMember(Combatant c)
	{
		for (int i = 0; i < Members.Count; i++)
		{
			if (Members[i].Combatant == c)
			{
				return Members[i];
			}
		}
		return null;
	}

	public CombatTeamMember GetMember(Performer p)
	{
		for (int i = 0; i < Members.Count; i++)
		{
			if (Members[i].Performer == p)
			{
				return Members[i];
			}
		}
		return null;
	}

	public List<CombatTeamMember> GetActiveMembers()
	{
		return GetMembersInState(CombatTeamMember.State.Active);
	}

	public List<CombatTeamMember> GetDeadMembers()
	{
		return GetMembersInState(CombatTeamMember.State.Dead);
	}

	public List<CombatTeamMember> GetMembersInState(CombatTeamMember.State state)
	{
		List<CombatTeamMember> members = new List<CombatTeamMember>();

		for (int i = 0; i < Members.Count; i++)
		{
			if (Members[i].CurrentState == state)
			{
				members.Add(Members[i]);
			}
		}

		return members;
	}

	/// <summary>
	/// GetMembersInState builds a new list, so the RemoveAll here leaves Members untouched.
	/// </summary>
	public List<CombatTeamMember> GetPlayerControlledHeroes()
	{
		List<CombatTeamMember> heroes = GetActiveMembers();

		heroes.RemoveAll(x => x.AutoPlay);

		return heroes;
	}

	public List<CombatTeamMember> GetAutoPlayHeroes()
	{
		List<CombatTeamMember> heroes = GetActiveMembers();

		heroes.RemoveAll(x => !x.AutoPlay);

		return heroes;
	}

	/// <summary>
	/// Unlike GetAutoPlayHeroes, this checks members in every state, not only active ones.
	/// </summary>
	public bool HasAutoPlayHeroes()
	{
		for (int i = 0; i < Members.Count; i++)
		{
			if (Members[i].AutoPlay)
			{
				return true;
			}
		}
		return false;
	}

	public int GetNumberPlayerControlledHeroes()
	{
		int num = 0;

		List<CombatTeamMember> members = GetActiveMembers();
		foreach(CombatTeamMember member in members)
		{
			if (!member.AutoPlay)
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Moves the first active member to just after the last remaining active member, which rotates
	/// the active group while other members keep their places. For example, [A active, B active, C
	/// queued, D active] becomes [B, C, D, A].
	/// </summary>
	public void CycleActiveMemberOrder()
	{
		CombatTeamMember highest = GetFirstActiveMember();
		Members.Remove(highest);

		int next = -1;

		int count = 0;
		foreach (CombatTeamMember member in Members)
		{
			if (member.CurrentState == CombatTeamMember.State.Active)
			{
				next = count;
			}
			++count;
		}

		if (next >= 0)
		{
			Members.Insert(next + 1, highest);
		}
		else
		{
			// This shouldnt happen because we cant select non selected characters during CASTStart
			Debug.LogError($"Cycling team members but there seems to only be one guy active.");
			Members.Insert(0, highest);
		}

		// Recomputed after the reorder so the game manager sees the new member order.
		Game.Instance.GameManager.CalculateTurnOrder();
	}

	/// <summary>
	/// Returns the first member, in list order, whose combatant the game manager reports as ready
	/// to play a card. With no Game instance, nothing matches.
	/// </summary>
	public CombatTeamMember GetTeamMemberPlayingCard()
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (Game.Instance && Game.Instance.GameManager.IsCombatantReadyToPlayCard(team_member.Combatant, false))
			{
				return team_member;
			}
		}
		return null;
	}

	public CombatTeamMember GetFirstActiveMember()
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.CurrentState == CombatTeamMember.State.Active)
			{
				return team_member;
			}
		}
		return null;
	}

	/// <summary>
	/// True only when m is the first Active member in list order, because the loop returns at the
	/// first Active member it meets.
	/// </summary>
	public bool IsFirstActiveMember(CombatTeamMember m)
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.CurrentState == CombatTeamMember.State.Active)
			{
				if (team_member == m)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		return false;
	}

	public bool IsPlayerControlled(CombatTeamMember m)
	{
		return !m.AutoPlay;
	}

	public bool IsPlayerControlled(Combatant c)
	{
		CombatTeamMember m = GetMember(c);
		if (m != null)
		{
			return IsPlayerControlled(m);
		}
		return false;
	}

	public bool IsWaitingForDeathAnimation()
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.CurrentState == CombatTeamMember.State.Dying)
			{
				return true;
			}
		}
		return false;
	}

	public bool IsWaitingForDeathAnimation(Performer p)
	{
		foreach (CombatTeamMember team_member in Members)
		{
			if (team_member.CurrentState == CombatTeamMember.State.Dying && team_member.Performer == p)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Number of members to spawn: MaxActive 3 with 5 members gives 3, and with 2 members gives 2.
	/// </summary>
	public int GetNumberToCreate()
	{
		return Mathf.Min(MaxActive, Members.Count);
	}

	/// <summary>
	/// The team is alive if any member is neither Dead nor Dying and either has a combatant whose
	/// HealthComponent reports it alive, or has no combatant but is still Queued and waiting to
	/// spawn. Dying members never keep the team alive, and an empty team counts as dead.
	/// </summary>
	public bool IsDead()
	{
		foreach (CombatTeamMember member in Members)
		{
			if (member.CurrentState != CombatTeamMember.State.Dead)
			{
				if (member.CurrentState != CombatTeamMember.State.Dying)
				{
					// Uses Unity's object truth test, so a destroyed combatant counts as absent.
					if (member.Combatant)
					{
						HealthComponent comp = member.Combatant.GetComponent<HealthComponent>();
						if (comp && comp.IsAlive())
						{
							return false;
						}
					}
					else if(member.CurrentState == CombatTeamMember.State.Queued)
					{
						return false;
					}
				}
			}
		}
		return true;
	}


}
