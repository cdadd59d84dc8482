/*
 * A popup announcing newly unlocked archetypes and letting the player pick one. SetProgressEvent
 * must be called before the state machine reaches Active, because Start sends "Activate" and the
 * Active handler builds one icon per archetype from the event. Choosing an archetype adds it to
 * the player, notifies onboarding and sends "Deactivate"; moving from Active to Inactive destroys
 * the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using static ProgressEvents;
using TMPro;

public class NewArchetypesEventUI : MonoBehaviour
{
  public TextMeshProUGUI titleText;
  public TextMeshProUGUI bodyText;
  public GameObject IconList;
  public GameObject IconPrefab;
  public Button OKButton;

  public void SetProgressEvent(ProgressEvent p)
  {
    // The as-cast yields null for any other event type.
    ProgressEvent = (p as ProgressEventNewArchetypesUnlocked);
  }
	
  ProgressEventNewArchetypesUnlocked ProgressEvent { get; set; }

	void Start ()
  {
    GetComponent<StateMachine>().SendEvent("Activate");
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    if (change.To == "Active")
    {
      foreach(var archetype in ProgressEvent.Archetypes)
      {
        var newObj = GameObject.Instantiate<GameObject>(IconPrefab);
        newObj.transform.SetParent(IconList.transform, false);

        var image = newObj.GetComponentInChildren<Image>();
        if (image)
        {
          image.sprite = archetype.archetypeIcon;
        }

        // With one archetype the OK button also picks it; the body text is reassigned each
        // iteration with the same value.
        if(ProgressEvent.Archetypes.Count == 1)
        {
          bodyText.text = "NEW_HERO_UNLOCKED".Localise();
          OKButton.gameObject.SetActive(true);
          OKButton.onClick.AddListener(delegate ()
          {
            // Since C# 5 each foreach iteration has its own variable, so every listener picks its
            // own archetype.
            ChooseArchetype(archetype);
          });
        }
        else
        {
          bodyText.text = "NEW_HEROES_UNLOCKED".Localise();
        }
        

        var button = newObj.GetComponentInChildren<Button>();
        if (button)
        {
          button.onClick.AddListener(delegate ()
          {
            ChooseArchetype(archetype);
          });
        }

        var text = newObj.GetComponentInChildren<TextMeshProUGUI>();
        if (text)
        {
          text.text = archetype.archetypeName.Localise();
        }
      }
    }
    else if (change.To == "Inactive" && change.From == "Active")
    {
      GameObject.Destroy(gameObject);
    }
  }

  public void ChooseArchetype(Archetype a)
  {
    // Onboarding is told before the archetype is added, the reverse of NewClassEventUI.
    SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("NewHeroPicked");

    Singleton<Session>.Instance.Player.AddArchetype(a, false, "add_archetype", null);

    GetComponent<StateMachine>().SendEvent("Deactivate");
  }
}
