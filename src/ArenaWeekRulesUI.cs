/*
 * Shows a compact summary of an arena week, with team size, element icon, element and card bonuses
 * as "+N%", and small buttons for the cards of the week. Setting Week fills the text. Start wires
 * the info button and, while waiting for the cards to load, keeps a ConnectingUI push open that it
 * pops once all cards are placed. The info button and every card button open the detailed panel
 * through ShowRulesInfo. pushed_connecting_ui records an unpopped push so OnDestroy can balance it
 * if the object goes away mid-load.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaWeekRulesUI : MonoBehaviour
{
    public Button infoButton;
    public TextMeshProUGUI teamSize;
    public TextMeshProUGUI battlegroundEffectText;
    public Image battlegroundEffectIcon;
    public Transform cardsOfTheWeekPanel;
    public TextMeshProUGUI cardBuffPercentage;
    public GameObject rulesInfoPrefab;
    public GameObject cardSuperSmallPrefab;
    public GameObject infoGo;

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

            teamSize.text = string.Format("{0}v{0}", week.teamSize);
            // An elementBuffPercentage of 15 is shown as "+15%".
            battlegroundEffectText.text = string.Format("+{0}%", week.elementBuffPercentage);
            battlegroundEffectIcon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(week.battlegroundEffect);
            cardBuffPercentage.text = string.Format("+{0}%", week.cardBuffPercentage);
        }
    }

    IEnumerator Start()
    {
        infoButton.onClick.RemoveAllListeners();
        infoButton.onClick.AddListener(() =>
        {
            ShowRulesInfo();
        });

        // Only drops the reference; a panel held in this field is not destroyed here.
        infoGo = null;

        if (week != null)
        {
            // The push stays open across the frames spent waiting for card references.
            Singleton<ConnectingUI>.Instance.Push();
            pushed_connecting_ui = true;

            foreach (Transform transform in cardsOfTheWeekPanel)
            {
                Destroy(transform.gameObject);
            }

            foreach (var card_reference in week.cardsOfTheWeek)
            {
                // Yields until the reference reports loaded, one end-of-frame at a time.
                while(card_reference.IsLoaded == false)
                {
                    yield return new WaitForEndOfFrame();
                }

                GameObject go = Instantiate(cardSuperSmallPrefab);
                go.transform.SetParent(cardsOfTheWeekPanel, false);
                CardButtonSuperSmall card_button = go.GetComponent<CardButtonSuperSmall>();

				card_button.SetCard (card_reference.GetReference ().GetComponent<Card> ());                
                // Clears any listeners the prefab brought so a click only opens the rules panel.
                card_button.Button.onClick.RemoveAllListeners();
                card_button.Button.onClick.AddListener(() =>
                {
                    ShowRulesInfo();
                });
            }

            // Popped only after every card is placed; the flag is cleared so OnDestroy does not
            // pop a second time.
            Singleton<ConnectingUI>.Instance.Pop();
            pushed_connecting_ui = false;
        }
        else
        {
            Debug.LogError("ArenaWeekRulesUI - No current week setup!");
        }
    }

    /// <summary>
    /// Picks a canvas in order: the front end's canvas, then the game's main canvas, then any
    /// Canvas in the scene; with none found, nothing opens.
    /// </summary>
    void ShowRulesInfo()
    {
        Canvas canvas = null;

        if (Singleton<FrontEnd>.Instance)
        {
            canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
        }
        else if (Game.Instance)
        {
            canvas = Game.Instance.MainCanvas;
        }
        else
        {
            canvas = FindObjectOfType<Canvas>();
        }

        if (canvas)
        {
            infoGo = Instantiate(rulesInfoPrefab);
            infoGo.transform.SetParent(canvas.transform, false);
            // Week is set right after instantiation, before the new panel's Start runs, so the
            // panel can build its card list.
            infoGo.GetComponent<ArenaWeekRulesInfoUI>().Week = Week;
        }
    }

    /// <summary>
    /// Nulling the field after destroying makes any further call do nothing.
    /// </summary>
    public void CloseRulesInfo()
    {
        if (infoGo != null)
        {
            Destroy(infoGo);
            infoGo = null;
        }
    }

    bool pushed_connecting_ui = false;

    /// <summary>
    /// Balances the ConnectingUI push when the object is destroyed while Start was still waiting on
    /// cards.
    /// </summary>
    void OnDestroy()
    {
        if (pushed_connecting_ui == true)
        {
            Singleton<ConnectingUI>.Instance.Pop();
        }
    }
}
