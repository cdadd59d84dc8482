/*
 * A popup shown when a class unlocks, offering up to two archetypes of that class. Start sends
 * "Activate"; entering Active sets localised text for the class, fills the first two buttons and
 * images from the ArchetypeManager archetypes of that class, and sends "NewClassUnlocked" to
 * onboarding. Picking adds the archetype, sends "NewHeroPicked" and deactivates; moving from
 * Active to Inactive destroys the popup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ProgressEvents;
using TMPro;

public class NewClassEventUI : MonoBehaviour
{
  public List<Button> buttons;
  public List<Image> images;
  public TextMeshProUGUI text;

	public void SetProgressEvent(ProgressEvent p)
  {
    ProgressEvent = (p as ProgressEventNewClass); 
  }
	
	ProgressEventNewClass ProgressEvent { get; set; }
  
	void Start ()
  {
    GetComponent<StateMachine>().SendEvent("Activate");
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    if (change.To == "Active")
    {
      switch (ProgressEvent.archetypeClass)
      {
        case Archetype.Class.Melee:
        {
          // The English sentence itself is the localisation lookup key.
          text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Melee class! Who will you be?");
        }
        break;

        case Archetype.Class.Ranged:
        {
          text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Ranged class! Who will you be?");
        }
        break;

        case Archetype.Class.Magic:
        {
          text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Magic class! Who will you be?");
        }
        break;
      }

      // The configured list order decides which two are offered; with fewer than two candidates
      // the spare slot keeps its prefab state.
      var candidate_archetypes = SingletonConfig<ArchetypeManager>.Instance.archetypes.FindAll(x => x.archetypeClass == ProgressEvent.archetypeClass);

      for (int a = 0; a < 2; a++)
      {
        if (candidate_archetypes.Count > a)
        {
          buttons[a].onClick.RemoveAllListeners();
          // A per-iteration copy, so each listener captures its own archetype rather than the loop
          // counter, which is 2 by the time of a click.
          var archetype = candidate_archetypes[a];
          buttons[a].onClick.AddListener(delegate () { ChooseArchetype(archetype); });
          images[a].sprite = archetype.archetypeIcon;
        }
      }

      SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("NewClassUnlocked");
    }
    else if (change.To == "Inactive" && change.From == "Active")
    {
      GameObject.Destroy(gameObject);
    }
  }

  public void ChooseArchetype(Archetype a)
  {
    Singleton<Session>.Instance.Player.AddArchetype(a, false, "add_archetype", null);

    SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("NewHeroPicked");

    GetComponent<StateMachine>().SendEvent("Deactivate");
  }
}
