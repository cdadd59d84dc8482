/*
 * Shows the detailed rules panel for an arena week: team size, the battleground element's
 * localised damage text with its tint and icon, the card strength bonus, a countdown to the week's
 * end and full-size copies of the cards of the week. The Week setter fills the text fields at
 * once. Start then wires both buttons to destroy the panel and, if a week is set by then, rebuilds
 * the card slots, waiting frame by frame for each card reference to load. Week must therefore be
 * assigned before Start runs, or only an error is logged. Update rewrites the timer every frame.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaWeekRulesInfoUI : MonoBehaviour
{
    public TextMeshProUGUI teamSize;
    public TextMeshProUGUI battlegroundEffectText;
    public Image battlegroundEffectIcon;
    public Transform cardsOfTheWeekPanel;
    public TextMeshProUGUI cardBuffPercentage;
    public TextMeshProUGUI timer;
    public Button backButton;
    public Button dismissInfoButton;
    public GameObject cardSlotPrefab;
    ArenaWeek week;
    public ArenaWeek Week
    {
        get
        {
            return week;
        }
        set
        {
            week = value;
            if (week == null)
            {
                Debug.LogError("Can't setup Arena week rules. Week == null");
                return;
            }

            // The team size fills both placeholders, so a teamSize of 3 reads "3v3".
            teamSize.text = string.Format("{0}v{0}", week.teamSize);

            // The enum member's name, upper-cased and prefixed with ELEMENT_, forms the
            // localisation key for the element's display name.
            string token = string.Format("ELEMENT_{0}", week.battlegroundEffect.ToString().ToUpper());

            string battleground_element = token.Localise();

            battlegroundEffectText.text = string.Format(StringExtension.Localise("ARENA_WEEKLY_RULES_DAMAGE"), battleground_element, week.elementBuffPercentage);
            // The element's integer enum value indexes ElementSprites, so that array must follow
            // the enum's order.
            battlegroundEffectText.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)week.battlegroundEffect].talentIconTint;

            battlegroundEffectIcon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(week.battlegroundEffect);
            cardBuffPercentage.text = string.Format(StringExtension.Localise("ARENA_WEEKLY_RULES_EXTRA_STRENGTH"), week.cardBuffPercentage);
        }
    }

    IEnumerator Start()
    {
        dismissInfoButton.onClick.RemoveAllListeners();
        dismissInfoButton.onClick.AddListener(() =>
        {
            Destroy(gameObject);
        });

        backButton.onClick.RemoveAllListeners();
        backButton.onClick.AddListener(() =>
        {
            Destroy(gameObject);
        });

        if (week != null)
        {
            // Removes whatever children the panel already holds so only this week's cards are
            // shown.
            foreach (Transform transform in cardsOfTheWeekPanel)
            {
                Destroy(transform.gameObject);
            }

            foreach (var card_reference in week.cardsOfTheWeek)
            {
                // Cards are added in list order, and a reference that never loads holds back every
                // card after it.
                while (card_reference.IsLoaded == false)
                {
                    yield return new WaitForEndOfFrame();
                }

                var card = card_reference.GetReference().GetComponent<Card>();

				GameObject go = Instantiate(cardSlotPrefab);
				go.transform.SetParent(cardsOfTheWeekPanel, false);

				// The copy is what gets its effect objects disabled, leaving the referenced card
				// untouched.
				GameObject card_go = Instantiate(card.gameObject);

				// GetComponentsInChildren also returns components on the copy's root object.
				CardEffectBase[] effects = card_go.GetComponentsInChildren<CardEffectBase>();
				foreach (CardEffectBase e in effects)
				{
					e.gameObject.SetActive (false);
				}

				GameObject card_button_go = Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
				CardButtonNew card_button = card_button_go.GetComponent<CardButtonNew>();

				card_button.SetCard (card_go.GetComponent<Card> ());
				// The resulting hierarchy is slot, then card button, then card copy; passing false
				// keeps each prefab's local layout instead of its world position.
				card_button_go.transform.SetParent(go.transform, false);
				card_go.transform.SetParent (card_button_go.transform, false);
			}
        }
        else
        {
            Debug.LogError("ArenaWeekRulesInfoUI - No current week setup!");
        }
    }

    private void Update()
    {
        // Negative remaining time is clamped to 0 so the TimeSpan is never negative; 90 seconds
        // becomes 00:01:30.
        int seconds_to_end = SingletonConfig<Arena>.Instance.SecondsToEndOfWeek >= 0 ? SingletonConfig<Arena>.Instance.SecondsToEndOfWeek : 0;

        System.TimeSpan timeSpan = new System.TimeSpan(0, 0, seconds_to_end);
        timer.text = string.Format(StringExtension.Localise("ARENA_WEEKLY_RULES_CHANGE"), timeSpan);
    }
}
