/*
 * Runs the turn flow of a battle as a state machine over three queues of participants: those who
 * must choose a card, those whose played card is charging notches, and those whose card is charged
 * and waiting to act. Each frame, Update plays any card an ability forces, moves participants
 * between the queues and switches state once a queue empties. OnFullyCharged, called during
 * Charging, advances every unfrozen charge by one notch, counts a turn and releases charged
 * participants. Combatants report back through OnCombatantPlayed, OnCombatantPassed and
 * OnCombatantReady, which in normal play act only on the head of a queue as ordered by SortLists.
 * InitialiseRound clears the queues, so it has to run before the round's RegisterCombatant calls
 * and BeginRound.
 */
using UnityEngine;
using System.Collections.Generic;

public class SynchronizedGame : MonoBehaviour, ICombatantActivityManager
{
	/// <summary>
	/// Phases of a battle round. SelectingCards, Charging and PerformingActions cycle through
	/// Update and OnFullyCharged, and they are the only states Update's switch handles. The other
	/// states are entered only through the public methods, for example Intro through
	/// InitialiseRound and WaitingForReplacement through WaitForReplacement.
	/// </summary>
	public enum State
	{        
		Invalid = 0,
		Intro,
		SelectingCards,
		Charging,
		PerformingActions,
		WaitingForDeathAnimations,
		WaitingForCelebrationAnimations,
		CompletionScreen,
		WaitingForReplacement
	}
	
	State _CurrentState = State.Invalid;
	/// <summary>
	/// Every assignment, even of the same state, recomputes the notch duration through
	/// SetDynamicTurnTime before the new value is stored. Leaving PerformingActions for any other
	/// state also clears PerformingStartOfRoundActions, so that flag lasts only for the one action
	/// phase BeginRound opens.
	/// </summary>
	public State CurrentState
	{
		get { return _CurrentState; }
		private set {
			SetDynamicTurnTime ();
			if( _CurrentState == State.PerformingActions && _CurrentState != value )
			{
				PerformingStartOfRoundActions = false;
			}
			_CurrentState = value; 
		}
	}

    /// <summary>
    /// Passing this as the context lets the Unity console link each message to this object.
    /// </summary>
    void Log( object message )
    {            
		Debug.Log( message, this );
    }
    void LogError( object message )
    {
		Debug.LogError( message, this );
    }

	/// <summary>
	/// Participants waiting to choose a card. After sorting by ComparePlayOrder, index 0 is the one
	/// whose turn it is.
	/// </summary>
	List<SynchronizedGameParticipant> CardPlayList;
	/// <summary>
	/// Participants whose played card is still gaining notches. They move to PerformActionList once
	/// their NotchCharge reaches 1 and they are not frozen.
	/// </summary>
	List<SynchronizedGameParticipant> ChargeList;
	/// <summary>
	/// Participants whose card is ready to act. Index 0 is the one acting; it leaves through
	/// OnCombatantReady, RemoveCombatant, or when Update sends it back to another queue.
	/// </summary>
	List<SynchronizedGameParticipant> PerformActionList;
	/// <summary>
	/// Shared timer for one notch. Update holds it at zero outside Charging, and its EndValue is
	/// the notch duration set by SetDynamicTurnTime.
	/// </summary>
	TimeCharge Timer;

	/// <summary>
	/// Set by OnFullyCharged when it moved charged participants to act instead of advancing
	/// notches. Update runs the deferred notch advance once the action queue has emptied.
	/// </summary>
	bool NotchAdvanced = false;

	/// <summary>
	/// True while the actions forced by BeginRound are being performed. It suppresses the
	/// OnActionComplete broadcast in OnCombatantReady.
	/// </summary>
	bool PerformingStartOfRoundActions = false;

	/// <summary>
	/// Returns 0 when there is no timer. Update turns this value into the turn fill UI.
	/// </summary>
	public float RemainingNotchCharge
	{
		get
		{
			if( Timer )
			{
				return Timer.Value;
			}
			return 0.0f;
		}
	}

	/// <summary>
	/// Onboarding step that may hide cards. It is null when the manager's step is not an
	/// ICardController, and every check below treats null as no restriction.
	/// </summary>
	public Onboarding.ICardController OnboardingCardController = null;

	/// <summary>
	/// Setting CurrentState before Timer exists is harmless, because the setter's
	/// SetDynamicTurnTime does nothing while Timer is null. A TimeCharge already on the object
	/// keeps its own EndValue; only a newly added one is set to SecondsPerNotch.
	/// </summary>
	void Awake()
	{
		CurrentState = State.Invalid;
		CardPlayList = new List<SynchronizedGameParticipant>();
		ChargeList = new List<SynchronizedGameParticipant>();
		PerformActionList = new List<SynchronizedGameParticipant>();

		Timer = GetComponent<TimeCharge>();

		if( Timer == null )
		{
			Timer = gameObject.AddComponent<TimeCharge>();
			Timer.ChargeCounter.EndValue = SingletonConfig<CardSpeeds>.Instance.SecondsPerNotch;
		}


		OnboardingCardController = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.ICardController)) as Onboarding.ICardController;
	}

	/// <summary>
	/// Anything registered before this call is dropped along with the queues.
	/// </summary>
	public void InitialiseRound()
	{
		CardPlayList.Clear();
		ChargeList.Clear();
		PerformActionList.Clear();

		CurrentState = State.Intro;

		UpdateTurnsUI();
	}

	public void WaitForReplacement()
	{
		CurrentState = State.WaitingForReplacement;
	}

	/// <summary>
	/// Enters SelectingCards, then gives every waiting participant its once-per-room abilities. A
	/// play-card ability fires only if it applies each round, has not fired for the current room
	/// number, is not held back by skipFirstRound on the initial wave, and its combatant has no
	/// card in play. Forced cards are played at once. If any were played, the round opens with
	/// PerformingActions; otherwise it opens with card selection and its timeline icons.
	/// </summary>
	public void BeginRound()
	{
		SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("BeginFight");
		CurrentState = State.SelectingCards;

		List<SynchronizedGameParticipant> StartOfRoundActionList = new List<SynchronizedGameParticipant>();

		foreach( SynchronizedGameParticipant s in CardPlayList )
		{
			ArchetypeAbilityPlayCard play_card = s.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();

			if( play_card && play_card.IsAppliedEachRound() && !play_card.HasTriggeredForRound(Singleton<DungeonFlow>.Instance.CurrentRoomNumber))
			{
				if( play_card.skipFirstRound == false || Singleton<DungeonFlow>.Instance.IsInitialWave == false )
				{
					if( s.Combatant.CardInPlay == null && play_card.Ability && play_card.Ability.Level >= 0 )
					{
						play_card.TriggerForRound(Singleton<DungeonFlow>.Instance.CurrentRoomNumber);
						StartOfRoundActionList.Add(s);
					}
				}
			}

			ArchetypeAbilityPassiveBuff[] buff_cards = s.Combatant.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();
			for( int b=buff_cards.Length-1; b>=0; --b )
			{
				ArchetypeAbilityPassiveBuff buff_card = buff_cards[b];
				if(  buff_card.HasTriggeredForRound(Singleton<DungeonFlow>.Instance.CurrentRoomNumber) == false )
				{
					bool should_trigger = true;
					// On a later wave, a buff with applyEachRound false that already fired for
					// room 0 stays inactive. A buff with applyEachRound true fires again in each
					// new room.
					if( buff_card.applyEachRound == false && !Singleton<DungeonFlow>.Instance.IsInitialWave && buff_card.HasTriggeredForRound(0) )
					{
						should_trigger = false;
					}
					if( buff_card.skipFirstRound && Singleton<DungeonFlow>.Instance.IsInitialWave )
					{
						should_trigger = false;
					}

					if( should_trigger )
					{
						buff_card.TriggerForRound(Singleton<DungeonFlow>.Instance.CurrentRoomNumber);
						buff_card.ApplyToTargets();
					}
				}
			}
		}

		// Moves the forced participants to the front of CardPlayList, in the order they were
		// found. Outside the action debugger, OnCombatantPlayed acts only on the head of the list,
		// so this order puts each forced participant at the head in turn as its card is used,
		// provided each play is reported before the next.
		int pos = 0;
		foreach(SynchronizedGameParticipant s in StartOfRoundActionList )
		{
			CardPlayList.Remove(s);
			CardPlayList.Insert(pos, s);
			++pos;
		}

		// Set before the cards are used, so action completions reported during this phase do not
		// broadcast OnActionComplete.
		PerformingStartOfRoundActions = true;

		foreach(SynchronizedGameParticipant s in StartOfRoundActionList )
		{
			ArchetypeAbilityPlayCard play_card = s.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();

			if( play_card && s.Combatant.CardInPlay == null && play_card.Ability && play_card.Ability.Level >= 0 )
			{
				// The card is built from the ability's card prefab and given the ability's level.
				// Each ICardLevelUp component recomputes its values for the prefab's evolution
				// level and that level, and every effect is tied back to the ability before the
				// combatant uses the card.
				GameObject o = s.Combatant.CreateAndSetUpCard(play_card.Card.gameObject);
				Card c = o.GetComponent<Card>();
				if( play_card.Ability )
				{
					c.Level = play_card.Ability.Level;
					Component[] levelUps = c.GetComponents(typeof(ICardLevelUp));
					foreach( ICardLevelUp level_up in levelUps )
					{
						Debug.Log("Level up: "+level_up);
						level_up.ComputeLevelValues(play_card.Card.EvolutionLevel, play_card.Ability.Level);
					}
					List<CardEffectBase> effects = c.GetEffectsToCast<CardEffectBase>();
					foreach( CardEffectBase effect in effects )
					{
						effect.Ability = play_card.Ability;
					}
				}
				s.Combatant.UseCard(c);
			}
		}

		// SortLists restores comparison order after the forced plays, and PerformingActions lets
		// Update run those actions. Without forced plays, the flag is cleared at once and the
		// selection timeline is built.
		if( StartOfRoundActionList.Count > 0 )
		{
			SortLists ();
			CurrentState = State.PerformingActions;
		}
		else
		{
			PerformingStartOfRoundActions = false;
			CreatePlayCardTimeLineEntries();
		}
	}

	public bool IsWaitingToStart()
	{
		return CurrentState == State.Intro;
	}

	/// <summary>
	/// When a celebration will follow, this also hides the card UI of player-controlled heroes.
	/// Update does no phase work in this state.
	/// </summary>
	public void WaitForDeathAnimations()
	{
		CurrentState = State.WaitingForDeathAnimations;

		if( Game.Instance.BattleProgressUI )
		{
			Game.Instance.BattleProgressUI.SetActive(false);
		}

		if( Game.Instance.ShouldDoCelebration() )
		{
			List<CombatTeamMember> players = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
			foreach( CombatTeamMember member in players )
			{
				// Hide cards
				if( member.Combatant && member.Combatant.CardUI )
				{
					member.Combatant.CardUI.SetTrigger("Hide");
				}
			}
		}
	}

	/// <summary>
	/// Returns straight to the action phase and leaves the queues as they were.
	/// </summary>
	public void EndResurrecting()
	{
		CurrentState = State.PerformingActions;
	}

	public bool IsPlayingRound()
	{
		return 
			CurrentState == State.SelectingCards ||
			CurrentState == State.Charging ||
			CurrentState == State.PerformingActions;
	}

	/// <summary>
	/// Card i is shown only when cards are shown at all (the info box counts) and the onboarding
	/// step, if any, allows that index.
	/// </summary>
	public bool ShouldShowCard( int i )
	{
		if( ShouldShowCards(true) == false )
		{
			return false;
		}

		if( OnboardingCardController != null && OnboardingCardController.CanShowCard(i) == false )
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns false while the action debugger is active, while onboarding hides cards, while the
	/// info box shows a combatant (only when include_info_box is true), during the intro of room 0
	/// or below, in the three end-of-round states, and in Invalid. Every other state shows cards.
	/// </summary>
	public bool ShouldShowCards( bool include_info_box = true )
	{
		if( ActionDebugger.IsActive() )
		{
			return false;
		}

		if( OnboardingCardController != null && OnboardingCardController.CanShowCards() == false )
		{
			return false;
		}

		if( include_info_box && InfoBoxUI.Instance && InfoBoxUI.Instance.InfoCombatant )
		{
			return false;
		}

		if( CurrentState == State.Intro && Singleton<DungeonFlow>.Instance.CurrentRoomNumber <= 0 )
		{
			return false;
		}

		if( CurrentState == State.CompletionScreen || CurrentState == State.WaitingForCelebrationAnimations || CurrentState == State.WaitingForDeathAnimations )
		{
			return false;
		}

		if( CurrentState == State.CompletionScreen && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet )
		{
			return false;
		}

		if( CurrentState == State.Invalid )
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Enters the celebration wait and clears every timeline icon.
	/// </summary>
	public void WaitForCelebrationAnimations()
	{
		CurrentState = State.WaitingForCelebrationAnimations;

		if( Game.Instance.TimeLineUI )
		{
			Game.Instance.TimeLineUI.RemoveAllIcons();
		}		
	}

	/// <summary>
	/// On the last battle only the state changes; cards in play and timeline icons are left as they
	/// are. Otherwise every combatant's card in play goes back to its hand.
	/// </summary>
	public void FinishRound()
	{
        CurrentState = State.CompletionScreen;

        if ( Singleton<DungeonFlow>.Instance.IsLastBattle() == false)
        {
            foreach (Combatant c in Game.Instance.Combatants)
            {
                CombatantAI ai = c.GetComponent<CombatantAI>();
                if (c.CardInPlay)
                {
                    c.ReturnInPlayCardToHand();
                }
            }

            if (Game.Instance.TimeLineUI)
            {
                Game.Instance.TimeLineUI.RemoveAllIcons();
            }
		}
	}

	public bool IsShowingCompletion()
	{
		return CurrentState == State.CompletionScreen;
	}

	public bool IsWaitingForCelebrationAnimations()
	{
		return CurrentState == State.WaitingForCelebrationAnimations;
	}

	/// <summary>
	/// Places a new participant in a queue by its card. No card in play means it must choose one. A
	/// card whose NotchCharge is 1 or more is ready to act, and anything else, including a card
	/// with no NotchCharge, charges. The queues are not sorted here; CalculateTurnOrder does that.
	/// </summary>
	public void RegisterCombatant( Combatant c )
	{
		SynchronizedGameParticipant new_participant = new SynchronizedGameParticipant(c);
		if( c.CardInPlay )
		{
			if( c.NotchCharge && c.NotchCharge.Value >= 1.0f )
			{
				PerformActionList.Add( new_participant );
			}
			else
			{
				ChargeList.Add( new_participant );
			}
		}
		else
		{
			CardPlayList.Add( new_participant );
		}
	}

	/// <summary>
	/// Fills each participant's ActionOrder and CardPlayOrder through Game.GetTurnOrder by
	/// reference, then sorts all three queues.
	/// </summary>
	public void CalculateTurnOrder()
	{
		foreach( SynchronizedGameParticipant s in CardPlayList )
		{
			Game.Instance.GetTurnOrder( s.Combatant, ref s.ActionOrder, ref s.CardPlayOrder );
		}
		foreach( SynchronizedGameParticipant s in PerformActionList )
		{
			Game.Instance.GetTurnOrder( s.Combatant, ref s.ActionOrder, ref s.CardPlayOrder );
		}
		foreach( SynchronizedGameParticipant s in ChargeList )
		{
			Game.Instance.GetTurnOrder( s.Combatant, ref s.ActionOrder, ref s.CardPlayOrder );
		}
		SortLists();
	}

	/// <summary>
	/// Searches the choosing queue, then the action queue, then the charge queue, and returns the
	/// first match. Returns null when the combatant is in none of them.
	/// </summary>
	SynchronizedGameParticipant FindParticpant( Combatant c )
	{
		foreach( SynchronizedGameParticipant s in CardPlayList )
		{
			if( s.Combatant == c )
			{
				return s;
			}
		}
		foreach( SynchronizedGameParticipant s in PerformActionList )
		{
			if( s.Combatant == c )
			{
				return s;
			}
		}
		foreach( SynchronizedGameParticipant s in ChargeList )
		{
			if( s.Combatant == c )
			{
				return s;
			}
		}
		return null;
	}

	/// <summary>
	/// Cards still finishing are unparented first. Then the timeline item of the first participant
	/// FindParticpant finds is removed, and every entry for the combatant is dropped from all three
	/// queues.
	/// </summary>
	public void RemoveCombatant( Combatant c )
	{
		c.UnparentCardsWaitingToFinish();

		if( Game.Instance.TimeLineUI )
		{
			SynchronizedGameParticipant p = FindParticpant(c);
			if( p != null )
			{
				Game.Instance.TimeLineUI.KillItem(p);
			}
		}
		CardPlayList.RemoveAll( x => x.Combatant == c );
		PerformActionList.RemoveAll( x => x.Combatant == c );
		ChargeList.RemoveAll( x => x.Combatant == c );
	}

	/// <summary>
	/// Each queue has its own comparison: play order for choosing, action order for acting and
	/// charge order for charging. The head of each sorted list is what the turn checks below treat
	/// as current.
	/// </summary>
	public void SortLists()
	{
		CardPlayList.Sort((x,y)=>x.ComparePlayOrder(y));
		PerformActionList.Sort((x,y)=>x.CompareActionOrder(y));
		ChargeList.Sort((x,y)=>x.CompareChargeOrder(y));
	}

	/// <summary>
	/// Writes each queue to the console, with each participant's CardPlayOrder and ActionOrder.
	/// </summary>
	public void PrintState()
	{
		Log("===============================================");
		Log("================= To Play ====================");
		foreach( var el in CardPlayList )
		{
			Log( string.Format("{0}: [{1} - {2}]", el.Combatant, el.CardPlayOrder, el.ActionOrder) );
		}
		Log("============ To Perform Action ===============");
		foreach( var el in PerformActionList )
		{
			Log( string.Format("{0}: [{1} - {2}]", el.Combatant, el.CardPlayOrder, el.ActionOrder) );
		}
		Log("================= Charging ====================");
		foreach( var el in ChargeList )
		{
			Log( string.Format("{0}: [{1} - {2}]", el.Combatant, el.CardPlayOrder, el.ActionOrder) );
		}
		Log("===============================================");
	}

	/// <summary>
	/// Called when the acting combatant has finished. It is accepted only for the head of
	/// PerformActionList during PerformingActions; anything else just logs an error. The finished
	/// participant goes back to choosing a card, and its timeline icon is replaced with a
	/// ChooseCard one. The state does not change here; Update moves on once the action queue is
	/// empty.
	/// </summary>
	public void OnCombatantReady( Combatant c )
	{
		if( CurrentState == State.PerformingActions )
		{  
			if( PerformActionList.Count > 0 && PerformActionList[0].Combatant == c )
			{   
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("AttackFinished");

				// Other combatants hear of the completed action only in normal play. Forced
				// start-of-round actions and the action debugger skip the broadcast.
				if( ActionDebugger.IsActive() == false && !PerformingStartOfRoundActions )
				{
					foreach( Combatant each in Game.Instance.Combatants )
					{
						each.BroadcastMessage("OnActionComplete", c, SendMessageOptions.DontRequireReceiver );
					}
				}

				SynchronizedGameParticipant ready_for_play = PerformActionList[0];
				PerformActionList.Remove(ready_for_play );
				CardPlayList.Add (ready_for_play );
				SortLists ();

				// If the same combatant still has another entry waiting to act, its notch charge
				// is left alone; otherwise its NotchCharge end value becomes 1.
				bool should_fade_notch = true;
				foreach( SynchronizedGameParticipant p in PerformActionList )
				{
					if( p.Combatant == c )
					{
						// The combatant is already there ready to perform an action 
						should_fade_notch = false;
					}
				}

				if( should_fade_notch )
				{
					if( ready_for_play.Combatant.NotchCharge ) 
					{
						ready_for_play.Combatant.NotchCharge.EndValue = 1.0f;
					}
				}
				if( Game.Instance.TimeLineUI )
				{
					Game.Instance.TimeLineUI.KillItem( ready_for_play );
					Game.Instance.TimeLineUI.AddItem( ready_for_play, TimeLineIcon.State.ChooseCard );
				}
			}
            else
            {
                LogError("Action completion is being reported out of turn");
            }
	    }
        else
        {
            LogError("Combatant is ready but game is in wrong state");
        }
	}

	/// <summary>
	/// Returns null outside the action phase or when no one is queued to act.
	/// </summary>
	public Combatant GetCombatantPerformingAction()
	{
		if( CurrentState == State.PerformingActions && PerformActionList.Count > 0 )
		{
			return PerformActionList[0].Combatant;
		}
		return null;
	}

	public Combatant GetCombatantReadyToPlayCard()
	{
		if( CurrentState == State.SelectingCards && CardPlayList.Count > 0 )
		{
			return CardPlayList[0].Combatant;
		}
		return null;
	}

	/// <summary>
	/// The onboarding step must allow cards and, when wait_for_camera is set, the camera must
	/// report that it is ready. A true answer for a faction 0 combatant also sends the
	/// ReadyToPlayCard onboarding event, so every positive call for such a combatant sends it
	/// again.
	/// </summary>
	public bool IsCombatantReadyToPlayCard( Combatant c, bool wait_for_camera = false )
	{
		if( OnboardingCardController != null && OnboardingCardController.CanShowCards() == false )
		{
			return false;
		}

		if( wait_for_camera && Game.Instance && Game.Instance.MainCamera )
		{
			GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();
			if( cam && cam.IsReadyForPlayCard() == false )
			{
				return false;
			}
		}
		if( CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant == c )
		{
			if( CardPlayList[0].Combatant.Faction == 0 )
			{
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("ReadyToPlayCard");
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// True only during SelectingCards, when the head of the choosing queue belongs to faction.
	/// </summary>
	public bool IsFactionReadyToPlayCard(int faction)
	{
		if( CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant.Faction == faction )
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Gives the same result as GetCombatantReadyToPlayCard.
	/// </summary>
	public Combatant GetCombatantWhoIsPlayingCard()
	{
		if( CurrentState == State.SelectingCards && CardPlayList.Count > 0 )
		{
			return CardPlayList[0].Combatant;
		}
		return null;
	}

	/// <summary>
	/// True when another combatant of c's faction is at the head of the choosing queue; false for c
	/// itself.
	/// </summary>
	public bool IsTeamMatePlayingCard( Combatant c )
	{
		if( CurrentState == State.SelectingCards && CardPlayList.Count > 0 && CardPlayList[0].Combatant != c && CardPlayList[0].Combatant.Faction == c.Faction )
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Counts every queued chooser of the faction, not just the head. Returns 0 outside
	/// SelectingCards.
	/// </summary>
	public int GetNumberOfCombatantsReadyToPlayCards( int faction )
	{
		int READY_TO_PLAY_COUNT = 0;

		if( CurrentState == State.SelectingCards )
		{
			foreach( SynchronizedGameParticipant p in CardPlayList )
			{
				if( p.Combatant.Faction == faction )
				{
					++READY_TO_PLAY_COUNT;
				}
			}
			return READY_TO_PLAY_COUNT;
		}
		return READY_TO_PLAY_COUNT;
	}

	/// <summary>
	/// Looks at all participants in the order acting, choosing, charging, and stops at the first
	/// one of c's faction. If no participant wants to show a deck effect, only that first ally's
	/// hand is shown. Otherwise the answer is whether c itself wants to show one, whatever its
	/// position. For example, with ally A acting, c choosing and no deck effects, c gets false; if
	/// c's card UI wants a deck effect, c gets true. A combatant with no queued ally gets false.
	/// </summary>
	public bool IsAllyWhoseHandShouldBeShown(Combatant c)
	{
		int ally_faction = c.Faction;

		List<SynchronizedGameParticipant> players = new List<SynchronizedGameParticipant>();
		players.AddRange(PerformActionList);
		players.AddRange(CardPlayList);
		players.AddRange(ChargeList);

		List<SynchronizedGameParticipant> deck_effect_navigators = players.FindAll(x=>x.Combatant.CardUI && x.Combatant.CardUI.WantsToShowDeckEffect() );

		foreach( SynchronizedGameParticipant p in players )
		{
			if( p.Combatant.Faction == ally_faction )
			{
				if( deck_effect_navigators.Count == 0 )
				{
					return (p.Combatant == c);
				}
				else
				{
					return (deck_effect_navigators.Find(x=>x.Combatant==c) != null);
				}
			}
		}

		return false;
	}

	public bool IsCombatantPerformingAction( Combatant c )
	{
		if( CurrentState == State.PerformingActions && PerformActionList.Count > 0 && PerformActionList[0].Combatant == c )
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Logs an error outside SelectingCards but carries on. Only the head of the choosing queue can
	/// pass: it shows a passed floater unless silent and moves to the charge queue, which is not
	/// re-sorted here. A call for anyone else is ignored without a message.
	/// </summary>
	public void OnCombatantPassed( Combatant c, bool silent = false )
	{
		if( CurrentState != State.SelectingCards )
		{
			LogError("Playing cards when game is in the wrong state");
		}

		if( CardPlayList.Count > 0 && CardPlayList[0].Combatant == c )
		{
			SynchronizedGameParticipant participant = CardPlayList[0];

			if( !silent )
			{
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, c, 
					("TURN_PASSED").Localise());
			}

			CardPlayList.Remove( participant );
			ChargeList.Add( participant );
		}
	}

	/// <summary>
	/// Moves a combatant that just played a card out of the choosing queue. A card whose
	/// NotchCharge end value is 0 needs no charging and goes straight to the action queue. Any
	/// other card, or one without NotchCharge, goes to the charge queue. Outside SelectingCards an
	/// error is logged, but the move still happens.
	/// </summary>
	public void OnCombatantPlayed( Combatant c )
	{
		if( CurrentState != State.SelectingCards )
		{
			LogError("Playing cards when game is in the wrong state");
		}

		if( ActionDebugger.IsActive() )
		{
			// Move between playing list and charging list any list
			if( CardPlayList.Count > 0 )
			{
				// Under the action debugger any combatant in the choosing queue may play, not just
				// the head. If it appears more than once, its last entry is moved.
				SynchronizedGameParticipant participant = null;
				foreach( SynchronizedGameParticipant s in CardPlayList )
				{
					if( s.Combatant == c )
					{
						participant = s;
					}
				}

				if( participant != null )
				{
					CardPlayList.Remove(participant);

					NotchCharge charge = c.NotchCharge;

					if( charge && charge.EndValue == 0.0f )
					{
						PerformActionList.Add( participant );
					}
					else
					{
						ChargeList.Add( participant );
					}
				}
			}
		}
		else
		{
			// In normal play only the head may play, and its timeline preview is made final before
			// it moves on.
			if( CardPlayList.Count > 0 && CardPlayList[0].Combatant == c )
			{
				SynchronizedGameParticipant participant = CardPlayList[0];
				CardPlayList.Remove( participant );

				if( Game.Instance.TimeLineUI )
				{
					Game.Instance.TimeLineUI.FinalisePreview(c);
				}

				if( c.NotchCharge && c.NotchCharge.EndValue == 0.0f )
				{
					PerformActionList.Add( participant );
					bool perform_immediately = false;
					if( perform_immediately && !PerformingStartOfRoundActions )
					{
						CurrentState = State.PerformingActions;
						SortLists();
					}
				}
				else
				{
					ChargeList.Add( participant );
				}

				// The camera then turns to the next chooser, if any.
				if( CardPlayList.Count > 0 )
				{
					LookAtTarget = CardPlayList[0].Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
				}
			}
			else
			{
				LogError("Combatant playing when its not thier turn - how did that happen?");
			}
		}
	}

	/// <summary>
	/// Skips card selection and sorts the queues so Update acts on the right head.
	/// </summary>
	public void JumpStraightToPerformingActions()
	{
		CurrentState = State.PerformingActions;
		SortLists();
	}

	/// <summary>
	/// Gives the frozen charge if the combatant has one, otherwise its notch charge, plus the
	/// current timer value divided by that charge's ChargeCounter end value. For example, a charge
	/// at 2 with the timer at 0.5 and an end value of 2 gives 2.25. Returns 0 when there is no
	/// NotchCharge, even if a frozen charge exists.
	/// </summary>
	public float GetCombatantCharge( Combatant c )
	{
		if( c.NotchCharge )
		{
			NotchCharge charge = (c.FrozenCharge == null) ? c.NotchCharge : c.FrozenCharge;
			return charge.Value + (Timer.Value / charge.ChargeCounter.EndValue);
		}
		return 0.0f;
	}

	/// <summary>
	/// True only during Charging, for a combatant in the charge queue.
	/// </summary>
	public bool CanCombatantCharge( Combatant c )
	{
		if( CurrentState == State.Charging )
		{
			foreach( SynchronizedGameParticipant p in  ChargeList )
			{
				if( p.Combatant == c )
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool IsInCardChargingPhase()
	{
		return (CurrentState == State.Charging);
	}

	public bool IsInActionPhase()
	{
		return CurrentState == State.PerformingActions;
	}

	public void Reset()
	{
	}

	public int GetActiveCombatants()
	{
		return 0;
	}

	Transform _LookAtTarget;
	/// <summary>
	/// A new target turns the camera to it using the camera's character look time, or back to
	/// neutral with its neutral time when the target is null. Assigning the current target again
	/// does nothing, so Update can set it every frame without restarting the camera move.
	/// </summary>
	public Transform LookAtTarget 
	{
		get
		{
			return _LookAtTarget;
		}
		set
		{
			if( _LookAtTarget != value )
			{
				_LookAtTarget = value;

				GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();
				if( cam )
				{
					if( _LookAtTarget != null )
					{
						cam.LookAt( _LookAtTarget, cam.TimeToLookAtCharacter );
					}
					else
					{
						cam.LookAt( _LookAtTarget, cam.TimeToLookAtNeutral );
					}
				}
			}
		}
	}

	/// <summary>
	/// Works like the LookAtTarget setter but with a duration the caller chooses, and it also does
	/// nothing when the target is unchanged.
	/// </summary>
	public void SetLookAtTarget( Transform t, float time )
	{
		if( _LookAtTarget != t )
		{
			_LookAtTarget = t;
			GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();
			if( cam )
			{
				cam.LookAt(t, time );
			}
		}
	}

	/// <summary>
	/// Resets the notch timer outside Charging, so time builds up only while charging. It then
	/// refreshes the turn fill and advances whichever active phase is current. Charging has no
	/// per-frame work and moves on only through OnFullyCharged.
	/// </summary>
	void Update()
	{
		if( CurrentState != State.Charging && Timer )
		{
			Timer.Value = 0.0f;
		}
		
		// The fill is 1 minus the remaining notch charge and the outline is the charge itself. A
		// value of 0.25 gives a fill of 0.75 and an outline of 0.25.
		if( Game.Instance && Game.Instance.TurnsFill )
		{
			float turnsFillAmount = Game.Instance.GameManager.RemainingNotchCharge;
            turnsFillAmount = 1.0f - turnsFillAmount;
            Game.Instance.TurnsFill.fillAmount = turnsFillAmount;
            Game.Instance.TurnsFillOutline.fillAmount = 1.0f - turnsFillAmount;
		}

		switch( CurrentState )
		{
		case State.SelectingCards:
			{
				bool force_play_card = false;

				// Looks for a chooser whose reactive play-card ability has become due. That is an
				// OnAllyDead ability whose target has been set, or a HealthBelow ability whose
				// combatant's health fraction is under healthPercent percent (30 fires below 0.3).
				// Only abilities of level 0 or above count, and at most one card is played per
				// frame.
				foreach( SynchronizedGameParticipant p in CardPlayList )
				{
					ArchetypeAbilityPlayCard play_card = null;

					if( p.Combatant )
					{
						ArchetypeAbilityPlayCard[] play_cards = p.Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
						foreach( ArchetypeAbilityPlayCard c in play_cards )
						{
							if( c.Ability.Level >= 0 )
							{
								if( c.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead && c.target != null )
								{
									play_card = c;
									break;
								}
								else if( c.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.HealthBelow )
								{
									HealthComponent health = p.Combatant.GetComponent<HealthComponent>();
									if( health != null && health.HealthPercent < c.healthPercent*0.01f )
									{
										play_card = c;
										// A HealthBelow card targets its own combatant.
										play_card.target = p.Combatant;
										break;
									}
								}
							}
						}
					}
					// The due card is built and levelled, its participant is moved to the head,
					// and the card is used. The ability component is then destroyed, so it cannot
					// fire again. The break is also required because the queue was just changed
					// inside this foreach, and continuing would throw.
					if( play_card )
					{
						GameObject o = p.Combatant.CreateAndSetUpCard(play_card.Card.gameObject);
						Card c = o.GetComponent<Card>();
						if( play_card.Ability )
						{
							c.Level = play_card.Ability.Level;
							Component[] levelUps = c.GetComponents(typeof(ICardLevelUp));
							foreach( ICardLevelUp level_up in levelUps )
							{
								Debug.Log("Level up: "+level_up);
								level_up.ComputeLevelValues(c.EvolutionLevel, play_card.Ability.Level);
							}
						}
						p.Combatant.TargetCombatant = play_card.target;

						CardPlayList.Remove( p );
						CardPlayList.Insert(0,p);

						p.Combatant.UseCard(c);
						GameObject.Destroy(play_card);

						break;
					}
				}

				if( !force_play_card )
				{
					// Once nobody is left to choose, the round acts if anyone is ready; otherwise
					// it starts charging with the notch timer at zero.
					if( CardPlayList.Count == 0 )
					{
						if( PerformActionList.Count > 0 )
						{
							CurrentState = State.PerformingActions;
						}
						else
						{
							CurrentState = State.Charging;
							Timer.Value = 0.0f;
						}
						SortLists();
					}
					else if( CardPlayList[0].Combatant.CardUI && CardPlayList[0].Combatant.CardUI.DraggedCard != null )
					{
						GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();
						if( cam )
						{
							SetLookAtTarget(null, cam.TimeToLookAtNeutralWhenDragging );
						}
					}
					else if( CardPlayList[0].Combatant && CardPlayList[0].Combatant.Performer )
					{
						LookAtTarget = CardPlayList[0].Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
					}
				}
			}
			break;
		case State.Charging:
			{
			}
			break;

		case State.PerformingActions:
			{
				// Only the head of the action queue is processed, and the camera follows it.
				if( PerformActionList.Count > 0 )
				{
					SynchronizedGameParticipant perform_card = PerformActionList[0];
					if( perform_card != null && perform_card.Combatant && perform_card.Combatant.Performer )
					{
						LookAtTarget = perform_card.Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
					}
					// Under the action debugger, a head whose card has gone goes back to choosing.
					// A head that still has a card starts its action once the camera is ready.
					if( ActionDebugger.IsActive() )
					{
						if( perform_card.Combatant.CardInPlay == null )
						{
							PerformActionList.Remove( perform_card );
							CardPlayList.Add( perform_card );
							SortLists();
						}
						else if( perform_card.Combatant && !perform_card.Combatant.PerformingCardAction )
						{
							GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();

							if( cam && cam.IsReadyForAction() )
							{
								perform_card.Combatant.PerformCardAction();
							}
						}
					}
					else
					{
						GameCamera cam = Game.Instance.MainCamera.GetComponent<GameCamera>();

						// Normal play waits for the camera and for any running action to finish. A
						// head that is not fully charged, or is frozen, goes back to the charge
						// queue. A faction 1 head waits until the EnemyReadyToAttack onboarding
						// step is complete and is retried each frame until then.
						if( cam && cam.IsReadyForAction() )
						{
							if( perform_card.Combatant && !perform_card.Combatant.PerformingCardAction )
							{
								if( perform_card.Combatant.NotchCharge.Value < 1.0f )
								{
									PerformActionList.Remove(perform_card);
									ChargeList.Add(perform_card);
								}
								else if( IsFrozen(perform_card.Combatant) )
								{
									PerformActionList.Remove(perform_card);
									ChargeList.Add(perform_card);
								}
								else
								{
									bool should_perform_card = true;

									if( perform_card.Combatant.Faction == 1 && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("EnemyReadyToAttack")== false )
									{
										should_perform_card = false;
									}
									if( should_perform_card )
									{
										perform_card.Combatant.PerformCardAction();
									}
								}
							}
						}							
					}
				}
				else
				{
					// With the action queue empty, charged and unfrozen chargers are released
					// first. Frozen ones are noted for a second check, and the action debugger
					// releases nobody here.
					List<SynchronizedGameParticipant> to_move = new List<SynchronizedGameParticipant>();
					List<SynchronizedGameParticipant> frozen_list = new List<SynchronizedGameParticipant>();
					if( ActionDebugger.IsActive() == false )
					{
						foreach( SynchronizedGameParticipant p in ChargeList )
						{
							if( IsFrozen(p.Combatant) )
							{
								frozen_list.Add(p);
							}
							if( IsFrozen(p.Combatant) == false && p.Combatant.NotchCharge && p.Combatant.NotchCharge.Value >= 1.0f )
							{
								to_move.Add( p );
							}
						}
					}
					if( to_move.Count > 0 )
					{
						foreach( SynchronizedGameParticipant p in to_move )
						{
							ChargeList.Remove( p );
							PerformActionList.Add( p );
						}
						CurrentState = State.PerformingActions;
						SortLists();
					}
					else
					{
						// When OnFullyCharged moved participants to act instead of advancing
						// notches, that notch advance and the turn label update happen now, after
						// their actions.
						if( NotchAdvanced )
						{
							if( Singleton<DungeonFlow>.Instance )
							{
								UpdateTurnsUI();
								AdvanceNotches();
							}
							
							NotchAdvanced = false;
						}

                        // The frozen chargers noted earlier are checked again after any deferred
                        // advance. Those that are now unfrozen and charged act before selection
                        // resumes. If there are none, the round returns to card selection with
                        // fresh timeline icons.
                        to_move.Clear();
						if( ActionDebugger.IsActive() == false )
						{
							foreach( SynchronizedGameParticipant p in frozen_list )
							{
								if( IsFrozen(p.Combatant) == false && p.Combatant.NotchCharge && p.Combatant.NotchCharge.Value >= 1.0f )
								{
									to_move.Add( p );
								}
							}
						}
						if( to_move.Count > 0 )
						{
							foreach( SynchronizedGameParticipant p in to_move )
							{
								ChargeList.Remove( p );
								PerformActionList.Add( p );
							}
							CurrentState = State.PerformingActions;
							SortLists();
						}
						else
						{
							CurrentState = State.SelectingCards;
							SortLists();

							CreatePlayCardTimeLineEntries();
						}
					}
				}
			}
			break;
		}
	}

	/// <summary>
	/// Adds a ChooseCard icon for each chooser except those whose HealthComponent reports them
	/// dead. Participants without a combatant or without health are still added.
	/// </summary>
	void CreatePlayCardTimeLineEntries()
	{
		if( Game.Instance.TimeLineUI )
		{
			for( int c=0; c<CardPlayList.Count; ++c )
			{
				bool include_combatant = true;

				if( CardPlayList[c].Combatant )
				{
					HealthComponent health = CardPlayList[c].Combatant.GetComponent<HealthComponent>();
					if( health != null && health.IsAlive() == false )
					{
						include_combatant = false;
					}
				}

				if( include_combatant )
				{
					Game.Instance.TimeLineUI.AddItem( CardPlayList[c], TimeLineIcon.State.ChooseCard );
				}
			}
		}
	}

	/// <summary>
	/// Adds a ChooseCard icon for every entry of c in the choosing queue, with no health check.
	/// </summary>
	public void CreatePlayCardTimeLineEntry( Combatant c )
	{
		if( Game.Instance.TimeLineUI )
		{
			for( int p=0; p<CardPlayList.Count; ++p )
			{
				if( CardPlayList[p].Combatant == c )
				{
					Game.Instance.TimeLineUI.AddItem( CardPlayList[p], TimeLineIcon.State.ChooseCard );
				}
			}
		}
	}

	/// <summary>
	/// Frozen means a FrozenCharge exists and has not reached 1. A null combatant is never frozen.
	/// </summary>
	bool IsFrozen( Combatant c )
	{
		if( c && c.FrozenCharge != null && c.FrozenCharge.Value < 1.0f )
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Covers charging and choosing participants only; the action queue is left out.
	/// </summary>
	public void DispatchReactableEventsToAbilities()
	{
		foreach( SynchronizedGameParticipant s in ChargeList )
		{
			s.Combatant.DispatchReactableEventsToAbilities();
		}

		foreach( SynchronizedGameParticipant s in CardPlayList )
		{
			s.Combatant.DispatchReactableEventsToAbilities();
		}
	}

	/// <summary>
	/// Sends AdvanceNotches to the active effects of the same two queues, after their pending
	/// events are dispatched.
	/// </summary>
	void AdvanceNotches()
	{
		DispatchReactableEventsToAbilities();

		foreach( SynchronizedGameParticipant c in ChargeList )
		{
			c.Combatant.SendMessageToActiveEffects("AdvanceNotches");
		}
		foreach( SynchronizedGameParticipant c in CardPlayList )
		{
			c.Combatant.SendMessageToActiveEffects("AdvanceNotches");
		}
	}

	/// <summary>
	/// Writes the current turn number into the localised HUD_TURN format string.
	/// </summary>
	void UpdateTurnsUI()
	{
		if( Singleton<DungeonFlow>.Instance && Game.Instance && Game.Instance.CurrentTurnText )
		{
			Game.Instance.CurrentTurnText.text = string.Format( "HUD_TURN".Localise(),Singleton<DungeonFlow>.Instance.CurrentTurn);
		}
	}

	/// <summary>
	/// Ends one notch of charging and is ignored outside Charging. Each unfrozen participant with a
	/// NotchCharge advances one notch unless the action debugger holds it. Then the turn counter
	/// goes up, brag and crescendo updates run, and participants now at 1 or more move to the
	/// action queue. The timer then starts the next notch from zero.
	/// </summary>
	public void OnFullyCharged( Charge charge )
	{
		if( CurrentState == State.Charging )
		{
			foreach( SynchronizedGameParticipant p in  ChargeList )
			{
				if( IsFrozen(p.Combatant) )
				{					
				}
				else if( p.Combatant.NotchCharge )
				{
					bool advance_charge = true;
					if( ActionDebugger.IsActive() && ActionDebugger.Instance.PreventCharging( p.Combatant) )
					{
						advance_charge = false;
					}

					if( advance_charge )
					{
						p.Combatant.NotchCharge.Advance();						
					}
				}				
			}
			
			// Collected after all advances, so every participant that reaches full charge on this
			// notch moves together.
			List<SynchronizedGameParticipant> cards_to_move = new List<SynchronizedGameParticipant>();
			foreach( SynchronizedGameParticipant p in ChargeList )
			{
				if( IsFrozen(p.Combatant) )
				{
					continue;
				}
				if( p.Combatant.NotchCharge && p.Combatant.NotchCharge.Value >= 1.0f )
				{
					cards_to_move.Add( p );
				}
			}

			Singleton<DungeonFlow>.Instance.CurrentTurn += 1;			
			UpdateTurnsUI();

			Singleton<BragManager>.Instance.OnTurnsElapsed( Singleton<DungeonFlow>.Instance.CurrentTurn );

			// Crescendo
			if( SingletonConfig<BattleCrescendoManager>.Instance.IsValidGameMode( Singleton<DungeonFlow>.Instance.GameMode ) )
			{
				// Each combatant with both a crescendo ability and a buff gets the ability level
				// for the new turn. The buff's percentage is zeroed before ComputeLevelValues
				// rebuilds it for that level.
				List<Combatant> combatants = Game.Instance.Combatants;
				for( int i = 0; i < combatants.Count; i++ )
				{
					Combatant c = combatants[i];
					if( c.CrescendoAbility != null && c.CrescendoBuff != null )
					{
						int level = SingletonConfig<BattleCrescendoManager>.Instance.GetAbilityLevelForCurrentTurn();

						// We must recompute the buff
						c.CrescendoBuff.PercentageValue = 0.0f;
						c.CrescendoAbility.Level = level;
						c.CrescendoBuff.ComputeLevelValues( 0, level );

						// We need to upate the card
						c.RefreshCardValues = true;
					}
				}
			}

			// If anyone is charged, the notch advance is deferred through NotchAdvanced until
			// their actions are done; otherwise it runs now. In that case the state does not
			// change, so the setter never recomputes the turn time, and it is recomputed
			// explicitly here.
			if( cards_to_move.Count > 0 )
			{
				NotchAdvanced = true;
				foreach( SynchronizedGameParticipant p in cards_to_move )
				{
					ChargeList.Remove( p );
					PerformActionList.Add( p );
				}
				CurrentState = State.PerformingActions;
				SortLists();
			}
			else
			{
				if( Singleton<DungeonFlow>.Instance )
				{
					AdvanceNotches();
				}

				SetDynamicTurnTime(); 
			}

			if( Game.Instance.TimeLineUI )
			{
			}

			Timer.Value = 0.0f;
		}
	}

	/// <summary>
	/// Sets the notch duration between SecondsPerNotch and 30 percent of it, by GetTurnChargeSpeed.
	/// With SecondsPerNotch 2 and a speed of 0.4, the notch lasts 2 + (0.6 - 2) * 0.4 = 1.44
	/// seconds. Mathf.Lerp clamps the speed to 0..1, so a negative speed gives the full duration.
	/// </summary>
	void SetDynamicTurnTime()
	{
		if( Timer != null )
		{
			float percentage = GetTurnChargeSpeed();

			Timer.ChargeCounter.EndValue = Mathf.Lerp( 
				SingletonConfig<CardSpeeds>.Instance.SecondsPerNotch, 
				SingletonConfig<CardSpeeds>.Instance.SecondsPerNotch*0.3f, 
				percentage);
		}
	}

	/// <summary>
	/// The speed is 0 whenever anyone is choosing or acting. Otherwise it is the smallest val - end
	/// from GetChargeNotches over the chargers, capped at 5, divided by some_large_number (5).
	/// Chargers with 3 and 1 give 0.2, and an empty charge queue gives 1, the shortest notch.
	/// </summary>
	public float GetTurnChargeSpeed()
	{
		if( PerformActionList != null && CardPlayList != null && ChargeList != null && Timer != null )
		{
			if( PerformActionList.Count > 0 || CardPlayList.Count > 0 )
			{
				return 0.0f;
			}

			int min_notches = 5;
			int some_large_number = 5;
			foreach( SynchronizedGameParticipant participant in ChargeList )
			{
				int val = 0;
				int end = 0;
				participant.Combatant.GetChargeNotches(ref val, ref end);				
				int desc = val - end;
				if( desc < min_notches )
				{
					min_notches = desc;
				}
			}
			
			return min_notches/(float)some_large_number;
		}
		return 0.0f;
	}

	/// <summary>
	/// Lets the action debugger play a card out of turn. It is allowed in SelectingCards, or in
	/// Charging when the debugger prevents charging for every charger, which holds trivially with
	/// no chargers. The state becomes SelectingCards before the card is used, the state
	/// OnCombatantPlayed expects. Afterwards it becomes Charging if anyone is charging, otherwise
	/// PerformingActions.
	/// </summary>
	public void DebugPlayCard( Combatant combatant, Card card )
	{
		bool allow_play = false;
		if( CurrentState == State.SelectingCards )
		{
			allow_play = true;
		}
		else if( CurrentState == State.Charging )
		{
			allow_play = true;
			foreach( SynchronizedGameParticipant s in ChargeList )
			{
				if( ActionDebugger.Instance.PreventCharging(s.Combatant) == false )
				{
					allow_play = false;
				}
			}
			if( allow_play )
			{
				CurrentState = State.SelectingCards;
			}
		}

		if( allow_play )
		{
			combatant.UseCard(card);

			if( ChargeList.Count > 0 )
			{
				CurrentState = State.Charging;
			}
			else
			{
				CurrentState = State.PerformingActions;
			}
		}
	}

	/// <summary>
	/// Shows a Preview icon for c's last entry in the choosing queue, if there is one.
	/// </summary>
	public void PreviewCardTiming( Combatant c )
	{
		SynchronizedGameParticipant x = null;
		foreach( SynchronizedGameParticipant p in CardPlayList )
		{
			if( p.Combatant == c )
			{
				x = p;
			}
		}

		if( x != null && Game.Instance.TimeLineUI )
		{
			Game.Instance.TimeLineUI.AddItem( x, TimeLineIcon.State.Preview );
		}
	}
	
	public bool HasRunOutOfTurns()
	{
		return false;
	}
}
