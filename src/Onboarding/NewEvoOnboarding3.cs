/*
 * Onboarding step that walks the player through evolving a card, driven by its state machine.
 * Entering EvoThirdStep starts a coroutine that opens the evolution screen and a conversation.
 * Entering Evolve pulses the evolve button and hooks OnClickOk to it. CardEvolved undoes both and
 * shows the next conversation. Finished completes the step, shows rewards in the completion
 * callback and destroys the object.
 */
namespace Onboarding
{
  using UnityEngine;

  public class NewEvoOnboarding3 : OnboardingStep
  {
    public GameObject GodRayPrefab;
    public GameObject evoStep1Prefab;

    private GameObject GodRay;

    public NewEvoOnboarding3()
    {
    }

    public override bool SendEvent(string e)
    {
      // The daily login calendar counts as pending when its config exists and either the calendar
      // can be shown or the player hasn't finished the step it requires.
      var showDailyCalendar =
        SingletonConfig<DailyLogin>.Instance
        && (SingletonConfig<DailyLogin>.Instance.CanShowDailyLoginCalendar() || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<DailyLogin>.Instance.onboardingStepRequirement));

      if (e == "Map")
      {
        // A Map event is refused while the apothecary is unavailable or the calendar is pending,
        // so the step can't advance through the map then.
        if (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || showDailyCalendar)
        {
          return false;
        }
      }

      if (SM.HasTransition(e))
      {
        SM.SendEvent(e);
        return true;
      }

      return false;
    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
      base.OnStateMachineStateChange(change);

      if (change.To == "EvoThirdStep")
      {
        StartCoroutine(RefreshEvoUI());
      }
      else if (change.To == "Evolve")
      {
        AddPulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
        // The same OnClickOk delegate is removed on CardEvolved, so the listener is added and
        // removed as a matching pair.
        Singleton<EvolutionUI>.Instance.evolveButton.onClick.AddListener(OnClickOk);
      }
      else if (change.To == "CardEvolved")
      {
        Singleton<EvolutionUI>.Instance.SetButtonsActive(true);
        RemovePulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
        Singleton<EvolutionUI>.Instance.evolveButton.onClick.RemoveListener(OnClickOk);
        CreateNextConversation(OnClickOk);
      }
      else if (change.To == "Finished")
      {
        DestroyUIElement();
        // The manager runs this callback after the server reply, and waits first for any on-demand
        // reward cards to load, so rewards are shown only once they are ready.
        SingletonConfig<OnboardingManager>.Instance.CompleteStep(this, () => { Singleton<EvoOnboardingUI>.Instance.ShowRewards(null); });
        Destroy(gameObject);
      }
    }

    private System.Collections.IEnumerator RefreshEvoUI()
    {
      if (Singleton<CardManagement>.Instance)
      {
        Singleton<CardManagement>.Instance.RefreshCollectionData();
      }

      // If the evolution screen is already in its Details state, only the UI is refreshed.
      // Otherwise the apothecary is opened from code and the card list is shown.
      if (Singleton<EvolutionUI>.Instance.SM.CurrentState == "Details")
      {
        Singleton<EvolutionUI>.Instance.RefreshUI();
      }
      else
      {
        Card cardToEvo = null;
        var rewards = evoStep1Prefab.GetComponents<RewardContainer>();
        // Takes the first reward on the step-one prefab that is a card or an on-demand card. Other
        // reward kinds are passed over.
        foreach (var reward in rewards)
        {
          if (reward.IsCard())
          {
            cardToEvo = reward.card;
            break;
          }
          else if (reward.IsOnDemandCard())
          {
            if (!reward.onDemandCard.IsLoaded)
            {
              // The connecting overlay stays up while the on-demand card loads, checking IsLoaded
              // once per frame, and is popped when loading ends.
              Singleton<ConnectingUI>.Instance.Push();
              StartCoroutine(reward.onDemandCard.Load(this));
              while (!reward.onDemandCard.IsLoaded)
              {
                yield return new WaitForEndOfFrame();
              }

              Singleton<ConnectingUI>.Instance.Pop();
            }

            cardToEvo = reward.onDemandCard.GetReference().GetComponent<Card>();
            break;
          }
        }

        var apothecary = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
        apothecary.OnClickFromCode(true);
        Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");
      }

      // The evolution buttons stay disabled during the conversation and are turned back on when
      // CardEvolved is entered.
      Singleton<EvolutionUI>.Instance.SetButtonsActive(false);
      CreateNextConversation(OnClickOk);
    }
  }
}
