/*
 * Shows a popup for a hero-hire event. It follows the same lifecycle as the level-up popup: the
 * creator calls SetProgressEvent, Start sends "Activate", and LateUpdate keeps the popup last
 * among its siblings. On entering "Active", a hire event that has an archetype produces a hero
 * card, a localised name and a tinted banner. Any other event leaves the popup empty. Moving from
 * "Active" to "Inactive" destroys the object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProgressEventHireHero : MonoBehaviour
{
    public LayoutGroup HeroLayout;
    public GameObject HeroPrefab;

    public TextMeshProUGUI heroName;
    public Image heroBanner;

    public void SetProgressEvent(ProgressEvents.ProgressEvent p)
    {
        ProgressEvent = p;
    }

    ProgressEvents.ProgressEvent ProgressEvent { get; set; }
    void Start()
    {
        GetComponent<StateMachine>().SendEvent("Activate");
    }

    void LateUpdate()
    {
        // Runs every frame so the popup stays drawn above its siblings.
        transform.SetAsLastSibling();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Active")
        {
            ProgressEvents.ProgressEventHireHero hireHeroEvent = ProgressEvent as ProgressEvents.ProgressEventHireHero;
            // Events that are not hire events, or that lack an archetype, show nothing.
            if (hireHeroEvent != null && hireHeroEvent.archetype)
            {
                GameObject item = Instantiate(HeroPrefab);

                HeroCollectionItem heroCollectionItem = item.GetComponent<HeroCollectionItem>();
                if (heroCollectionItem)
                {
                    heroCollectionItem.Archetype = hireHeroEvent.archetype;
                }
                item.transform.SetParent(HeroLayout.transform, false);

                heroName.text = hireHeroEvent.archetype.archetypeName.Localise();
                heroBanner.sprite = hireHeroEvent.archetype.achetypeBanner;

                // The banner image is tinted with the archetype's text colour.
                heroBanner.color = hireHeroEvent.archetype.textColor;

            }
        }
        else if (change.To == "Inactive")
        {
            if (change.From == "Active")
            {
                Destroy(gameObject);
            }
        }
    }
}
