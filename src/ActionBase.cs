/*
 * Drives one card action through its states: Init or a "BeginCharging" event enters Charging,
 * "PerformAction" moves it to WaitForParticipants, and Update then advances it once no target is
 * transforming, lands the effect, shuts down particles and cleans up back to Complete. Every
 * change goes through the CurrentState setter into OnStateChanged, which spawns the props whose
 * EnableOn matches Charging or PerformingAction. Update and ActionEvent land the effect only while
 * EffectApplied is false; which of them does it depends on whether CustomEvents maps
 * "PerformAction". Spawned instances live in each Prop's lists, and EnabledProps remembers which
 * props RecreateProps may respawn.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A performer's action for a card: charge, wait for targets, perform, clean up; it lands the
/// card's effect and spawns props.
/// </summary>
public class ActionBase : MonoBehaviour
{
	/// <summary>
	/// The action's steps, from charging through the performance to shutting down its props.
	/// </summary>
	public enum State
	{
		Complete,
		Charging,
		WaitForParticipants,
		PerformingAction,
		ShutingDown,
		CleaningUp
	}

	/// <summary>
	/// Props keyed by name; each Prop tracks its spawned instances and their flags in two lists
	/// kept side by side.
	/// </summary>
	public PropDictionary Props;
	/// <summary>
	/// Maps an output event name (key) to the animation event name (value) that fires it; a
	/// "PerformAction" key makes the effect wait for that animation event instead of landing on the
	/// first PerformingAction frame.
	/// </summary>
	public CustomEventDictionary CustomEvents;
	public EnvironmentTheme EnvironmentTheme;
	public bool ControlEnvTheme;
	public float EnvThemeFade;
	public bool ControlLights;
	public float LightsFade;
	public bool CanBeBlocked = true;
	public bool ProjectileAction;
	public float MissTranslationScale = 1.0f;
	public float HitReactDir;
	public float HitReactStrength = 1.0f;

	public Card Card { get; set; }
	public Performer Performer { get; private set; }

	/// <summary>
	/// SetTargets replaces this list rather than editing it, so a reference taken from TargetList
	/// before a retarget no longer follows the action.
	/// </summary>
	private List<Performer> _TargetList = new List<Performer>();
	public List<Performer> TargetList { get { return _TargetList; } }

	private const string PerformActionEvent = "PerformAction";
	/// <summary>
	/// Set by ApplyEffect and reset by Init; it gates both landing the effect and CanFinish.
	/// </summary>
	private bool EffectApplied;
	/// <summary>
	/// Names turned on through SetPropEnabled since the last Init, CleanUp or Terminate;
	/// RecreateProps respawns from this set.
	/// </summary>
	private HashSet<string> EnabledProps = new HashSet<string>();

	private State _CurrentState = State.Complete;
	public State CurrentState
	{
		get { return _CurrentState; }
		set
		{
			// Assigning the current state again does nothing, so OnStateChanged and its prop
			// spawning run only on a real change.
			if (_CurrentState != value)
			{
				State old_state = _CurrentState;
				_CurrentState = value;
				OnStateChanged(old_state, value);
			}
		}
	}

	/// <summary>
	/// True if any PerkActivator on the card is perked up, false with no card; SpawnProp reads it
	/// to choose the perk prefab and sound.
	/// </summary>
	public bool Perked
	{
		get
		{
			if (Card)
			{
				foreach (PerkActivator perk in Card.GetComponents<PerkActivator>())
				{
					if (perk.PerkedUp)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Resets per-run state, then enters Charging; since that is a real change from Complete,
	/// Charging props spawn here, so Props and Card must already be set.
	/// </summary>
	public virtual void Init(Performer performer, List<Performer> targets)
	{
		Performer = performer;
		SetTargets(targets);
		EffectApplied = false;
		EnabledProps.Clear();
		CurrentState = State.Charging;
	}

	public void SetTargets(List<Performer> targets)
	{
		// Copies the caller's list so later edits to it do not retarget the action; null gives an
		// empty list.
		_TargetList = targets != null ? new List<Performer>(targets) : new List<Performer>();
	}

	/// <summary>
	/// Input from the card: "BeginCharging", "PerformAction", or a trigger for the performer's
	/// animator.
	/// </summary>
	public void FireEvent(string name)
	{
		// "BeginCharging" only restarts a finished action that has a performer, "PerformAction"
		// only advances from Charging, and any other name becomes a trigger on the performer's
		// animator.
		if (name == "BeginCharging")
		{
			if (CurrentState == State.Complete && Performer)
			{
				CurrentState = State.Charging;
			}
		}
		else if (name == PerformActionEvent)
		{
			if (CurrentState == State.Charging)
			{
				CurrentState = State.WaitForParticipants;
			}
		}
		else if (Performer)
		{
			Performer.SetTrigger(name);
		}
	}

	public virtual void Update()
	{
		switch (CurrentState)
		{
			case State.WaitForParticipants:
				// Nulls and the performer itself are skipped, so the action goes on once every
				// other target has stopped transforming; an empty list passes at once.
				if (TargetList.TrueForAll(x => x == null || x == Performer || !x.IsTransforming()))
				{
					CurrentState = State.PerformingAction;
				}
				break;
			case State.PerformingAction:
				// Without a custom "PerformAction" mapping the effect lands on the first
				// PerformingAction frame; with one, ActionEvent must land it and this step waits.
				if (!EffectApplied && (CustomEvents == null || !CustomEvents.ContainsKey(PerformActionEvent)))
				{
					ApplyEffect();
				}
				// The state is checked again so that a change made during ApplyEffect is not
				// overwritten with ShutingDown.
				if (CurrentState == State.PerformingAction && IsReadyToFinishPerformingAction())
				{
					CurrentState = State.ShutingDown;
				}
				break;
			case State.ShutingDown:
				// ShutingDown lasts one frame: every prop's particles are shut down, then
				// CleaningUp runs CleanUp on the next frame, which ends in Complete.
				if (Props != null)
				{
					foreach (string prop in Props.Keys)
					{
						ShutdownParticles(prop);
					}
				}
				CurrentState = State.CleaningUp;
				break;
			case State.CleaningUp:
				CleanUp();
				break;
		}
	}

	protected virtual void OnStateChanged(State old_state, State new_state)
	{
		// Any state other than Charging maps to PerformingAction here, but the check below spawns
		// props only on entering Charging or PerformingAction.
		EPropEnableOn enable_on = new_state == State.Charging ? EPropEnableOn.Charging : EPropEnableOn.PerformingAction;
		if (Props != null && (new_state == State.Charging || new_state == State.PerformingAction))
		{
			foreach (KeyValuePair<string, Prop> pair in Props)
			{
				if (pair.Value.EnableOn == enable_on)
				{
					SetPropEnabled(pair.Key, true);
				}
			}
		}
	}

	public virtual void OnAnimationStateChanged(int prev_state, int new_state)
	{
	}

	public bool IsReadyToHitReact()
	{
		return CurrentState == State.PerformingAction;
	}

	public virtual bool IsReadyToFinishPerformingAction()
	{
		return CanFinish();
	}

	protected bool CanFinish()
	{
		// Finishes once the effect has landed and the performer is idle, or at once after the
		// effect when there is no performer.
		return EffectApplied && (!Performer || Performer.IsIdle());
	}

	/// <summary>
	/// Lands the action: the card's sequencer fires its "PerformAction" elements.
	/// </summary>
	public void ApplyEffect()
	{
		// The flag is set before the event goes out, so the guards in Update and ActionEvent
		// already see it if firing the event leads back into this action.
		EffectApplied = true;
		SendOutputEvent(PerformActionEvent);
	}

	private void SendOutputEvent(string name)
	{
		// Looks for the sequencer on the card, or on this object when no card is set; with
		// neither, nothing is sent.
		CardSequencer sequencer = Card ? Card.GetComponent<CardSequencer>() : GetComponent<CardSequencer>();
		if (sequencer)
		{
			sequencer.FireActionTrigger(name);
		}
	}

	/// <summary>
	/// An animation event from the performer; custom events naming it go on to the card. True: the
	/// performer carries on.
	/// </summary>
	public virtual bool ActionEvent(string name)
	{
		if (CustomEvents != null)
		{
			// Every mapping whose value matches fires its key, so several output events can share
			// one animation event.
			foreach (KeyValuePair<string, string> pair in CustomEvents)
			{
				if (pair.Value == name)
				{
					if (pair.Key == PerformActionEvent)
					{
						if (!EffectApplied)
						{
							ApplyEffect();
						}
					}
					else
					{
						SendOutputEvent(pair.Key);
					}
				}
			}
		}
		return true;
	}

	public void GetAcceptedOutputEvents(ref List<string> events)
	{
		// "PerformAction" is always added; custom keys follow, each only if not already in the
		// list.
		events.Add(PerformActionEvent);
		if (CustomEvents != null)
		{
			foreach (string key in CustomEvents.Keys)
			{
				if (!events.Contains(key))
				{
					events.Add(key);
				}
			}
		}
	}

	public void OnTauntStateChanged()
	{
		// A single enemy target still being charged at turns to a taunting enemy.
		if (CurrentState != State.Charging || !Performer || !Performer.Combatant || TargetList.Count != 1
			|| !TargetList[0] || !TargetList[0].Combatant || TargetList[0].Combatant.Faction == Performer.Combatant.Faction)
		{
			return;
		}
		// Picks the first enemy with a performer and an active Taunt; with none, the targets stay
		// as they are.
		foreach (Combatant enemy in Game.Instance.GetEnemies(Performer.Combatant.Faction))
		{
			if (enemy.Performer && enemy.GetActiveEffectsOfType<Taunt>(true).Count > 0)
			{
				SetTargets(new List<Performer> { enemy.Performer });
				return;
			}
		}
	}

	public void SetPropEnabled(string name, bool enabled)
	{
		// An unknown name is logged and ignored.
		if (Props == null || !Props.ContainsKey(name))
		{
			Debug.LogError(string.Format("Action {0} does not have a prop called {1}", this, name), this);
			return;
		}
		if (enabled)
		{
			// Enabling again spawns another set of instances, while the set still holds the name
			// once.
			EnabledProps.Add(name);
			SpawnProp(Props[name]);
		}
		else
		{
			EnabledProps.Remove(name);
			// Disabling shuts down every tracked instance of the prop.
			ShutdownParticles(name);
		}
	}

	private void SpawnProp(Prop prop)
	{
		bool perked = Perked;
		// Direct references win over on-demand ones; the perk prefab replaces the normal one only
		// when perked and it resolves to a prefab.
		GameObject prefab = prop.PropPrefab ? prop.PropPrefab : prop.onDemandPropPrefab.GetReference();
		GameObject perk_prefab = prop.PerkPropPrefab ? prop.PerkPropPrefab : prop.onDemandPerkPropPrefab.GetReference();
		if (perked && perk_prefab)
		{
			prefab = perk_prefab;
		}
		List<Performer> anchors = new List<Performer>();
		// Anchors are the targets or the performer; a Party prop expands each anchor to every ally
		// of its faction that has a performer, so two targets of one faction add that faction's
		// allies twice.
		foreach (Performer anchor in prop.AttachToTarget ? TargetList : new List<Performer> { Performer })
		{
			if (!anchor)
			{
				continue;
			}
			if (prop.Party && anchor.Combatant && Game.Instance)
			{
				anchors.AddRange(Game.Instance.GetAllies(anchor.Combatant.Faction).FindAll(x => x.Performer).ConvertAll(x => x.Performer));
			}
			else
			{
				anchors.Add(anchor);
			}
		}
		// Both lists are created together because InstanceFlags stays parallel to PropInstances:
		// entry i of one describes entry i of the other.
		if (prop.PropInstances == null)
		{
			prop.PropInstances = new List<GameObject>();
			prop.InstanceFlags = new List<Prop.InstanceFlagSet>();
		}
		// The sound plays at the last anchor attachment found, or at the performer's (or this
		// object's) position when there is none.
		Vector3 sound_pos = Performer ? Performer.transform.position : transform.position;
		foreach (Performer anchor in anchors)
		{
			Transform at = anchor.GetAttachment(prop.AttachTo);
			if (prefab && at)
			{
				GameObject inst = Instantiate(prefab);
				if (prop.ParentedToAttachment)
				{
					inst.transform.SetParent(at, false);
				}
				else
				{
					inst.transform.position = at.position;
					inst.transform.rotation = at.rotation;
				}
				prop.PropInstances.Add(inst);
				Prop.InstanceFlagSet flags = new Prop.InstanceFlagSet();
				// Miss and Blocked record the anchor's state at the moment of spawning.
				flags.Miss = anchor.Combatant && anchor.Combatant.Dodging;
				flags.Blocked = anchor.HasBlockedAttack;
				prop.InstanceFlags.Add(flags);
			}
			if (at)
			{
				sound_pos = at.position;
			}
		}
		AudioClip sound = prop.SoundEffect ? prop.SoundEffect : prop.onDemandSoundEffect.GetReference();
		AudioClip perk_sound = prop.PerkSoundEffect ? prop.PerkSoundEffect : prop.onDemandPerkSoundEffect.GetReference();
		// The normal sound plays unless perked with a perk sound and PlayBothSoundsWhenPerked off;
		// when perked the perk sound also plays. Example: perked, perk sound set, flag off gives
		// only the perk sound.
		if (!perked || !perk_sound || prop.PlayBothSoundsWhenPerked)
		{
			Performer.PlaySound(sound, sound_pos);
		}
		if (perked)
		{
			Performer.PlaySound(perk_sound, sound_pos);
		}
	}

	public void ShutdownParticles(string name)
	{
		if (Props == null || !Props.ContainsKey(name) || Props[name].PropInstances == null)
		{
			return;
		}
		// Each instance goes through ShutdownEffect, then both lists are emptied so the instances
		// are no longer tracked here.
		foreach (GameObject inst in Props[name].PropInstances)
		{
			CardButtonMovement.ShutdownEffect(inst);
		}
		Props[name].PropInstances.Clear();
		Props[name].InstanceFlags.Clear();
	}

	public void PlayPropAnimation(string name)
	{
		if (Props != null && Props.ContainsKey(name) && Props[name].PropInstances != null)
		{
			foreach (GameObject inst in Props[name].PropInstances)
			{
				// Enables the first Animator found in each instance, inactive children included.
				Animator anim = inst ? inst.GetComponentInChildren<Animator>(true) : null;
				if (anim)
				{
					anim.enabled = true;
				}
			}
		}
	}

	public void PlayWeaponAnimation(string name)
	{
		if (Performer && Performer.ActiveWeapon)
		{
			Performer.ActiveWeapon.SetAnimationState(name);
		}
	}

	/// <summary>
	/// Props that end with the action are destroyed; the rest finish on their own.
	/// </summary>
	public void CleanupProps()
	{
		if (Props == null)
		{
			return;
		}
		foreach (Prop prop in Props.Values)
		{
			if (prop.DestroyOnActionEnd)
			{
				prop.DestroyInstances();
			}
			else if (prop.PropInstances != null)
			{
				prop.PropInstances.Clear();
				prop.InstanceFlags.Clear();
			}
		}
	}

	/// <summary>
	/// Destroys every prop's instances, whatever DestroyOnActionEnd says.
	/// </summary>
	public void DestroyProps()
	{
		if (Props != null)
		{
			foreach (Prop prop in Props.Values)
			{
				prop.DestroyInstances();
			}
		}
	}

	public void RecreateProps()
	{
		foreach (string name in EnabledProps)
		{
			// Only props with no tracked instances are respawned, so a second call does not double
			// them.
			if (Props != null && Props.ContainsKey(name) && (Props[name].PropInstances == null || Props[name].PropInstances.Count == 0))
			{
				SpawnProp(Props[name]);
			}
		}
	}

	/// <summary>
	/// CleanUp lets props without DestroyOnActionEnd finish on their own, while Terminate destroys
	/// all; both end in Complete, which spawns nothing.
	/// </summary>
	public virtual void CleanUp()
	{
		CleanupProps();
		EnabledProps.Clear();
		CurrentState = State.Complete;
	}

	public void Terminate()
	{
		DestroyProps();
		EnabledProps.Clear();
		CurrentState = State.Complete;
	}
}
