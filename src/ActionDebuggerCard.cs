/*
 * Shows one card as a selectable row in a character's card list, where clicking makes it that
 * character's selected card. Each frame the row highlights itself when selected and collapses when
 * the character's filter text does not match.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static DungeonBase;

public class ActionDebuggerCard : MonoBehaviour
{

    public TextMeshProUGUI title;
    public Image bg;
    public Button button;
    public Color selectedColor;
    public Color unselectedColor;
    public Card card { get; set; }
    public ActionDebuggerCharacter character { get; set; }

    LayoutElement layout;
    CanvasGroup canvas;
    float DefaultHeight;

    private void Awake()
    {
        layout = GetComponent<LayoutElement>();
        canvas = GetComponent<CanvasGroup>();
        // The height is cached before any filtering, so a hidden row can be restored to its prefab
        // height.
        DefaultHeight = layout.preferredHeight;
    }

    private void Update()
    {
        if(character)
        {
            bg.color = character.SelectedCard == card ? selectedColor : unselectedColor;

            // Matching is a case-insensitive substring test on the localised title or the card
            // GameObject's name, so a filter of "fire" keeps a row titled "Fireball".
            if(character.CardFilterText.text == string.Empty ||
               title.text.ToLower().Contains(character.CardFilterText.text.ToLower()) ||
               card.gameObject.name.ToLower().Contains(character.CardFilterText.text.ToLower()))
            {
                layout.preferredHeight = DefaultHeight;
                canvas.alpha = 1;
            }
            else
            {
                layout.preferredHeight = 0;
                canvas.alpha = 0;
            }
        }
    }

    public void SetCard(Card c, ActionDebuggerCharacter adc)
    {
        card = c;
        character = adc;

        title.text = c.Title.Localise();
        // Clearing listeners first keeps a reused row from firing several selections on one click.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            character.SetSelectedCard(card);
        });
    }
}
