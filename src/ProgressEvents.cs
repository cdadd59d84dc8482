/*
 * Collects progress events, groups them by type and shows them one popup at a time. Add stores
 * events in a pending list and keeps only the newest fame level and archetype level event. The
 * Show overloads move matching pending events into a first-in, first-out queue; the overload with
 * no arguments does this in a fixed type order. Update creates the UI prefab for the head of the
 * queue under the front-end or game canvas, but only when no popup is current. If onboarding
 * accepts a fame or hero level-up event instead, the whole queue is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class ProgressEvents : Singleton< ProgressEvents >
{
	/// <summary>
	/// The integer values of this enum index eventSprites and ui, so reordering or inserting
	/// members changes which sprite and prefab each type gets.
	/// </summary>
	public enum EventType
	{
		FameLevel,
		MissionComplete,
		Location,
		ArchetypeLevel,
		ClassUnlocked,
		NewArchetypesUnlocked,
		HireHero
	}

	public abstract class ProgressEvent
	{
		public EventType type;
	}

	public class ProgressEventLocation : ProgressEvent
	{
		public DungeonSequence dungeon;
        public FrontEnd.MapLocation location;
		public GameObject locationObject;
		/// <summary>
		/// When several scene locations match, the last one wins; when none matches, locationObject
		/// stays null. Only the four listed map locations report an introduction to the player.
		/// </summary>
		public ProgressEventLocation(FrontEnd.MapLocation l)
		{
            this.location = l;
			type = EventType.Location;
            foreach (MapLocation loc in Singleton<WorldMap>.Instance.mapLocations)
            {
                if (loc.location == l)
                {
                    this.locationObject = loc.gameObject;
                }
            }

            switch(location)
            {
                case FrontEnd.MapLocation.KingsArena:
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(SingletonConfig<Arena>.Instance.Id);
                    break;
                case FrontEnd.MapLocation.DoomTower:
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(SingletonConfig<Gauntlet>.Instance.Id);
                    break;
                case FrontEnd.MapLocation.Guild:
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(SingletonConfig<GuildController>.Instance.Id);
                    break;
                case FrontEnd.MapLocation.Gauntlet:
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(SingletonConfig<Challenges>.Instance.Id);
                    break;
            }
		}

		public ProgressEventLocation(DungeonSequence d)
		{
			Singleton<Session>.Instance.Player.OnLocationIntroduced(d.Id);
            foreach (DungeonSequenceLocation loc in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
            {
                // The checks skip destroyed location components and locations that have no
                // sequence assigned.
                if (loc && loc.dungeonSequence && loc.dungeonSequence.Id == d.Id)
                {
                    this.locationObject = loc.gameObject;
                }
            }

            dungeon = d;
			type = EventType.Location;
		}

		public override string ToString ()
		{
			return "PE_LOCATION_UNLOCKED".Localise();
		}
	}

	public class ProgressEventFameLevel : ProgressEvent
	{
		public int level;
		public ProgressEventFameLevel(int l)
		{
			level = l;
			type = EventType.FameLevel;
		}

		public override string ToString ()
		{
            string result = string.Format("PE_FAME_LEVEL_UP".Localise(), level+1);
			int before = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(level - 1);
			int after = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(level);

            bool newHeroAvailable = false;
            // A new hero is available when the requirement list has an entry at the index equal to
            // the number of owned archetypes, and FameLevel meets it. With 2 archetypes,
            // requirements [0,2,5] and FameLevel 5, entry 2 is 5, and 5 ≤ 5 gives true.
            if(SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
               SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
            {
                newHeroAvailable = true;
            }

            if (newHeroAvailable || after > before)
			{
                result += "\n";
                if (newHeroAvailable)
                {
					// partySize ends as the last index whose requirement is met, and the loop
					// stops at the first one that is not. With [0,2,5] and FameLevel 3, partySize
					// is 1 and the text gets 1 and 2.
					int partySize = 0;
                    for (int i=0; i<SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count; ++i)
                    {
                        if(Singleton<Session>.Instance.Player.FameLevel >= SingletonConfig<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[i])
                        {
                            partySize = i;
                        }
                        else
                        {
                            break;
                        }
                    }
                    result += string.Format("\n" + "PE_FAME_LEVEL_UP_PARTY_SIZE".Localise(), partySize, partySize+1);
                }
                // The dungeon keys line is added only when the stamina value for this level is
                // higher than the value for the previous level.
                if(after > before)
                {
                    result += string.Format("\n" + "PE_FAME_LEVEL_UP_DUNGEON_KEYS".Localise(), before, after);
                }
            }

            return result;
		}
	}

	public class ProgressEventArchetypeLevel : ProgressEvent
	{
		public Archetype archetype;
		public int level;
		public ProgressEventArchetypeLevel(Archetype a, int l)
		{
			type = EventType.ArchetypeLevel;
			archetype = a;
			level = l;
        }

		public override string ToString ()
		{
            // Shows the health at the previous level and at the new level, joined by sprite 6.
            string result = string.Format("{0} <sprite=6> {1}", archetype.GetHealth(level-1), archetype.GetHealth(level));
            return result;
        }
	}

	public class ProgressEventNewClass : ProgressEvent
	{
		public Archetype.Class archetypeClass;
		public ProgressEventNewClass(Archetype.Class archetype_class)
		{
			type = EventType.ClassUnlocked;
			archetypeClass = archetype_class;
		}
	}

	public class ProgressEventHireHero : ProgressEvent
	{
		public Archetype archetype;
		public ProgressEventHireHero(Archetype a)
		{
			type = EventType.HireHero;
			archetype = a;
		}
	}

	public class ProgressEventNewArchetypesUnlocked : ProgressEvent
	{
		public List<Archetype> Archetypes;
		public ProgressEventNewArchetypesUnlocked( List<Archetype> archetypes)
		{
			type = EventType.NewArchetypesUnlocked;
			// Copying the archetypes into a new list means later changes to the caller's list do
			// not affect the event.
			Archetypes = new List<Archetype>();
			Archetypes.AddRange(archetypes);
		}
	}

	/// <summary>
	/// Holds one entry per EventType, looked up by the enum's integer value.
	/// </summary>
	[CollectionAttribute(typeof(EventType))]
	public List< Sprite > eventSprites;

	[CollectionAttribute(typeof(EventType))]
	public List< GameObject > ui;

	
	/// <summary>
	/// Holds events that have been added but not yet queued for display; current is the popup that
	/// is now showing.
	/// </summary>
	private List< ProgressEvent > events = new List<ProgressEvent>();
	private Queue< ProgressEvent > showQueue = new Queue<ProgressEvent>();
	private GameObject current;

	/// <summary>
	/// Gets the current event UI for other methods
	/// </summary>
	/// <value>The current event UI.</value>
	public GameObject CurrentEventUI { get { return current; } }

	/// <summary>
	/// Gets the number of queued events plus the one currently shown
	/// </summary>
	/// <value>The active events.</value>
	public int ActiveEvents {
		get {
			int curActive = current == null ? 0 : 1;
			return showQueue.Count + curActive;
		}
	}

	public void Add(ProgressEvent p)
	{
		if(p.type == EventType.ArchetypeLevel || p.type == EventType.FameLevel)
		{
			// Only the latest fame or archetype level event stays pending. For example, adding
			// fame level 4 after fame level 3 discards the level 3 event.
			events.RemoveAll( x => x.type == p.type);
		}
		events.Add(p);
	}

	/// <summary>
	/// The call order here decides the display order. Within a type, events keep the order they
	/// were added in.
	/// </summary>
	public void Show()
	{
		Show (EventType.FameLevel);
		Show (EventType.MissionComplete);
		Show (EventType.Location);
		Show (EventType.ArchetypeLevel);
		Show (EventType.ClassUnlocked);
        Show (EventType.NewArchetypesUnlocked);
		Show (EventType.HireHero);
	}

	public void Show(EventType t)
	{
		// This local list hides the field, so the field is reached through this.events.
		List< ProgressEvent > events = this.events.FindAll(x => x.type == t);
		foreach(ProgressEvent e in events)
		{
			showQueue.Enqueue(e);
		}
		this.events.RemoveAll(x => x.type == t);
	}

	public void Show(Func<ProgressEvent, bool> condition)
	{
		// The condition is called once in FindAll and again in RemoveAll. It must give the same
		// answer both times, or an event could be queued but kept pending, or removed without
		// being queued.
		List<ProgressEvent> events = this.events.FindAll (x => condition.Invoke (x));
		foreach(ProgressEvent e in events)
		{
			showQueue.Enqueue(e);
		}
		this.events.RemoveAll(x => condition.Invoke(x));
	}

	public bool IsShowing()
	{
		// This counts queued and shown events; HasPending counts only events not yet queued.
		return showQueue.Count > 0 || current != null;
	}

	public bool HasPending()
	{
		return events.Count > 0;
	}

	void Update ()
	{
		// A new popup starts only after the current one has been destroyed.
		if (current == null && showQueue.Count > 0)
		{
			Canvas mainCanvas = null;
			if (Singleton<FrontEnd>.Instance)
			{
				mainCanvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
			}
			else if (Game.Instance)
			{
				mainCanvas = Game.Instance.MainCanvas;
			}

			// When neither canvas exists, the queue is left as it is and tried again next frame.
			if (mainCanvas != null)
			{
				List<ProgressEvent> pendingList = showQueue.ToList();
				// If onboarding accepts the event (SendEvent returns true), the entire queue is
				// cleared, not only the level-up entry.
				if(pendingList.Find(x => x.type == EventType.FameLevel) != null && SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("FameLevelUp"))
				{
					showQueue.Clear();
				}
				else if(pendingList.Find(x => x.type == EventType.ArchetypeLevel) != null && SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("HeroLevelUp"))
				{
					showQueue.Clear();
				}
				else
				{
					ProgressEvent t = showQueue.Peek();
					current = Instantiate(ui[(int)t.type]) as GameObject;
					// Passing false keeps the prefab's local layout instead of its world position.
					current.transform.SetParent (mainCanvas.transform, false);
					current.SendMessage("SetProgressEvent", t);
					showQueue.Dequeue();
				}
			}
		}
	}
}
