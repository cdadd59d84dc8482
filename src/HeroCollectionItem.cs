/*
 * Shows one hero archetype as a collection tile. Setting Archetype copies its icon and first
 * element's icon, then calls Refresh, which writes the level text, experience fill and alert badge
 * and clears any desaturation and cross. RateAgainstElements compares the hero's combatant
 * elements with a list of card elements and shows a high or low rating sprite, or hides it on a
 * tie. AnimateLevelUp has iTween call UpdateLevel by name. UpdateLevel shares PreviousLevel with
 * it to detect whole levels crossed, and schedules DisplayLevelCapped and HideLevelUp by name with
 * Invoke.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HeroCollectionItem : MonoBehaviour
{
    public Image Icon;
    public Image IconDesat;
    public Image ElementIcon;
    public TextMeshProUGUI HeroLevel;
    public Image LevelBar;
    public UIDesaturate Desaturate;
    public UIShowHide LevelUp;
    public GameObject levelGroup;
    public GameObject cross;
    public bool showMaxLevel;
    public UnityEngine.UI.Image healthBar;
    public GameObject healthBarParent;
    public GameObject levelBarParent;
    public GameObject alertBadge;
    public Image rating;
    public Sprite ratingHigh;
    public Sprite ratingLow;

    private Archetype _Archetype;

    public System.Func<bool> alertActivator;
    public System.Func<float> coolDownCallback;

    public Archetype Archetype {
        get {
            return _Archetype;
        }
        set {
            _Archetype = value;
            // This is Unity's object truth test, so a null or destroyed archetype skips every
            // update below, including Refresh, and leaves the old visuals in place.
            if (_Archetype)
            {
                Icon.sprite = _Archetype.archetypeIcon;
                if (IconDesat)
                {
                    IconDesat.sprite = _Archetype.archetypeIcon;
                }

                // Only the first element drives the icon. A zero element value leaves the current
                // sprite and keeps the icon active, while an empty list hides the icon object.
                if (_Archetype.elements.Count > 0)
                {
                    Card.ECardElement element = _Archetype.elements[0];
                    if (element != 0)
                    {
                        // The element's integer value indexes ElementSprites directly, so that
                        // list's order must follow the enum's values.
                        ElementIcon.sprite = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
                    }
                }
                else
                {
                    ElementIcon.gameObject.SetActive(false);
                }

                Refresh();
            }
        }
    }

	public void Refresh()
	{
        // The level text, bar and badge update only when both text and bar are assigned; the
        // desaturation and cross reset below run either way.
        if (HeroLevel && LevelBar)
        {
            if (showMaxLevel)
            {
                // Levels are stored zero-based and shown one-based: Level 4 with a cap of 9 shows
                // the localised label followed by "5/10".
                HeroLevel.text = string.Format("{0} {1}/{2}", "CM_LEVEL".Localise(), _Archetype.Level + 1, (Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1));
            }
            else
            {
                HeroLevel.text = (_Archetype.Level + 1).ToString();
            }

            // The fill is the experience gained over the requirement for the current level; 30 of
            // 120 gives 0.25.
            float fill = (float)_Archetype.Experience / (float)_Archetype.GetExperienceToNextLevel(_Archetype.Level);
            LevelBar.fillAmount = fill;

            if(alertBadge)
            {
                // The badge is re-evaluated on each Refresh, and with no activator it stays
                // hidden.
                if(alertActivator != null)
                {
                    alertBadge.SetActive(alertActivator());
                }
                else
                {
                    alertBadge.SetActive(false);
                }
            }
        }

        // This undoes DesaturateAndShowCross.
        UIDesaturate desat = GetComponent<UIDesaturate>();
        if (desat != null)
        {
            desat.SetDesaturation(0.0f);
        }

        if (cross != null)
        {
            cross.SetActive(false);
        }
    }

    /// <summary>
    /// The score counts each pair of a listed element and a hero element. A pair adds 1 when the
    /// listed element is the one the hero's element beats, and subtracts 1 when it is the one that
    /// beats the hero's element. Two listed elements both beaten by a single hero element give +2
    /// and the high sprite. The combatant prefab's elements are used here, not the archetype's
    /// element list used for the icon.
    /// </summary>
    public void RateAgainstElements(System.Collections.Generic.List<Card.ECardElement> elements)
    {
        int rows = 0;
        Archetype archetype = Archetype;

        if (archetype && archetype.combatantPrefab.Elements.Count > 0)
        {
            foreach (Card.ECardElement cardElement in elements)
            {
                foreach (Card.ECardElement archetypeElement in archetype.combatantPrefab.Elements)
                {
                    if (Combatant.GetElementBeatenBy(archetypeElement) == cardElement)
                    {
                        ++rows;
                    }

                    if (Combatant.GetElementWhichBeats(archetypeElement) == cardElement)
                    {
                        --rows;
                    }
                }
            }
        }

        // The rating is switched on first and hidden again only on a net score of zero, which
        // includes having no archetype or no combatant elements.
        rating.gameObject.SetActive(true);
        if (rows > 0)
        {
            rating.sprite = ratingHigh;
        }
        else if (rows < 0)
        {
            rating.sprite = ratingLow;
        }
        else
        {
            rating.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The from and to values are fractional levels: the integer part is the level and the fraction
    /// is the bar fill. iTween calls UpdateLevel by name through "onupdate" while the tween runs,
    /// so renaming that method breaks the animation.
    /// </summary>
    public void AnimateLevelUp(float from, float to, float time, float delay)
    {
        // PreviousLevel is seeded before the first update so the starting value does not count as
        // a level gained.
        PreviousLevel = from;
        UpdateLevel(from);

        iTween.ValueTo(this.gameObject, iTween.Hash(
            "from", from,
            "to", to,
            "easetype", iTween.EaseType.easeOutQuad,
            "time", time,
            "delay", delay,
            "onupdate", "UpdateLevel"
        )
        );
    }

    /// <summary>
    /// This uses the UIDesaturate on this object rather than the Desaturate field, and needs both
    /// it and cross to be present.
    /// </summary>
    public void DesaturateAndShowCross()
    {
        var desat = GetComponent<UIDesaturate>();
        desat.SetDesaturation(1.0f);
        cross.SetActive(true);
    }

    private float PreviousLevel;
    private void UpdateLevel(float new_level)
    {
        // For example, 3.4 gives level 3 with a 0.4 fill. Unlike Refresh, the integer part is
        // shown as is, without adding one.
        int level = (int)Mathf.Floor(new_level);
        float progress = new_level - level;

        // Beyond cap+1 the display is clamped to cap+1 with a full bar. The capped message is
        // scheduled only while the banner is hidden.
        if ((int)level > (Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1))
        {
            progress = 1.0f;
            level = (Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1);
            if(LevelUp.GetState() == UIShowHide.EState.Hidden)
            {
                Invoke("DisplayLevelCapped", 0.1f);
            }
        }

        HeroLevel.text = level.ToString();
        LevelBar.fillAmount = progress;

        // Comparing whole parts means the banner shows when an update crosses into a new whole
        // level, not on every frame of the tween, and it hides after two seconds.
        if(level > (int)Mathf.Floor(PreviousLevel))
        {
            LevelUp.GetComponentInChildren<TextMeshProUGUI>().text = "LEVEL_UP".Localise();
            LevelUp.Show();

            Invoke("HideLevelUp", 2.0f);
        }

        PreviousLevel = new_level;
    }

    /// <summary>
    /// This is invoked by name from UpdateLevel, 0.1 seconds after the level passes the cap.
    /// </summary>
    void DisplayLevelCapped()
    {
        var text = LevelUp.GetComponentInChildren<TextMeshProUGUI>();
        if(text)
        {
            text.text = "LEVEL_CAPPED".Localise();
        }

        LevelUp.Show();

        Invoke("HideLevelUp", 2.0f);
    }

    /// <summary>
    /// This is invoked by name two seconds after either banner is shown.
    /// </summary>
    void HideLevelUp()
    {
        LevelUp.Hide();
    }
    // Use this for initialization
    void Start ()
    {
    }
	
	// Update is called once per frame
	void Update ()
    {

    }
}
