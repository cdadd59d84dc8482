/*
 * Entry in the debugger's character list: SetCombatant stores a list index, the combatant and the
 * owning panel, and a click hands the index back to the panel's SelectCharacter. Update filters
 * the entry every frame against the panel's combatant filter text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ActionDebuggerCharacterListItem : MonoBehaviour
{
    public int combatantIndex { get; set; }
    public Combatant combatant { get; set; }
    public ActionDebuggerCharacter character { get; set; }

    public TextMeshProUGUI title;
    public Image bg;
    public Button button;

    public Color selectedColor;
    public Color unselectedColor;

    LayoutElement layout;
    CanvasGroup canvas;
    float DefaultHeight;

    /// <summary>
    /// Needs a LayoutElement and a CanvasGroup on the same object; the starting preferred height is
    /// saved so a hidden entry can be restored.
    /// </summary>
    void Awake()
    {
        layout = GetComponent<LayoutElement>();
        canvas = GetComponent<CanvasGroup>();
        DefaultHeight = layout.preferredHeight;
        bg.color = unselectedColor;
    }

    void Update()
    {
        if (character)
        {
            // An empty filter shows every entry; otherwise a case-insensitive substring match on
            // either the label or the localised title keeps it shown.
            if (character.CombatantFilterText.text == string.Empty ||
                title.text.ToLower().Contains(character.CombatantFilterText.text.ToLower()) ||
                combatant.Title.Localise().ToLower().Contains(character.CombatantFilterText.text.ToLower()))
            {
                layout.preferredHeight = DefaultHeight;
                canvas.alpha = 1;
            }
            else
            {
                // Hiding collapses the height and makes the entry transparent instead of
                // deactivating it, so Update keeps running and the entry reappears when the filter
                // matches again.
                layout.preferredHeight = 0;
                canvas.alpha = 0;
            }
        }
    }

    public void SetCombatant(int i, Combatant c, ActionDebuggerCharacter adc)
    {
        combatantIndex = i;
        combatant = c;
        character = adc;

        title.text = c.Title.Localise();
        title.text = c.name;

        //Onclick
        button.onClick.RemoveAllListeners();
        // Listeners are cleared first so calling SetCombatant again does not stack clicks; the
        // delegate reads combatantIndex at click time.
        button.onClick.AddListener(delegate { character.SelectCharacter(combatantIndex); });
    }
}
