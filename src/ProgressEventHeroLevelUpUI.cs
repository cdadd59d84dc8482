/*
 * Shows a one-shot popup for either a fame level-up or a hero (archetype) level-up. The creator
 * passes in the event through SetProgressEvent, and Start then sends "Activate" to the
 * StateMachine. On entering "Active", the handler picks element art, the title and the level text,
 * and instantiates info rows from InfoItemPrefab that describe what changed. LateUpdate moves the
 * popup to the last sibling every frame so it draws above the others. Moving from "Active" to
 * "Inactive" destroys the popup. Before that, after a hero level-up, it asks an open hero
 * management screen to celebrate.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProgressEventHeroLevelUpUI : MonoBehaviour
{
    public GameObject InfoItemPrefab;

    public GameObject ParticleContainer;

    /// <summary>
    /// Both arrays are indexed by (int)Card.ECardElement. They need entries for Water (fame) and
    /// for every element a hero's first element can be, or Neutral.
    /// </summary>
    [AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public GameObject[] ParticlePrefabs;
    [AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public Sprite[] BGSprites;

    public Image BG;
    public Image TitleBanner;
    public TextMeshProUGUI TitleText;
    public TextMeshProUGUI LevelText;

    public Transform InfoItemContainer;

    public LayoutGroup HeroLayout;
    public GameObject HeroPrefab;

    public GameObject FameIcon;

    public TextMeshProUGUI maxedOut = null;
    public Button upgradeButton;

    /// <summary>
    /// Must be called before the state machine reaches "Active", since Start sends "Activate" and
    /// the handler reads ProgressEvent then.
    /// </summary>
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
        // Runs after every Update each frame, so the popup stays on top even when siblings are
        // added later.
        transform.SetAsLastSibling();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Active")
        {
            ProgressEvents.ProgressEventArchetypeLevel archetypeLevelUpEvent = ProgressEvent as ProgressEvents.ProgressEventArchetypeLevel;
            ProgressEvents.ProgressEventFameLevel fameLevelUpEvent = ProgressEvent as ProgressEvents.ProgressEventFameLevel;

            if (fameLevelUpEvent != null)
            {
                // Fame level-ups always use the Water banner, background and particles.
                Card.ECardElement element = Card.ECardElement.Water;

                TitleBanner.sprite = CardManager.Instance.ElementSprites[(int)element].Banner;

                TitleText.text = "LEVEL_UP_FAME".Localise();
                // The event level is 0-based, so a level of 5 is shown as "6".
                LevelText.text = (fameLevelUpEvent.level + 1).ToString();
                BG.sprite = BGSprites[(int)element];

                GameObject particle = Instantiate(ParticlePrefabs[(int)element]);
                particle.transform.SetParent(ParticleContainer.transform, false);

                FameIcon.SetActive(true);

                // Key counts come from the stamina table for the previous and the new level. The
                // keys row is added only when the count rises, for example "5 → 6" with the arrow
                // sprite.
                int prevKeys = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(fameLevelUpEvent.level - 1);
                int currentKeys = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(fameLevelUpEvent.level);

                bool partySizeIncreased = false;
                // The requirements list gives, for each hire index, the fame level needed.
                // Indexing it by the current archetype count reads the requirement for the next
                // hire. The Count guard keeps that index in range. For example, with 3 heroes and
                // a requirement of 4 at index 3, FameLevel 4 sets the flag.
                if (ArchetypeManager.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count)
                {
                    if (ArchetypeManager.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
                    {
                        partySizeIncreased = true;
                    }
                }

                // ADD EVENT DESCRIPTIONS
                GameObject infoLevelObject0 = Instantiate(InfoItemPrefab);
                infoLevelObject0.transform.SetParent(InfoItemContainer.transform, false);
                ProgressEventLevelUpInfo infoLevel0 = infoLevelObject0.GetComponent<ProgressEventLevelUpInfo>();
                infoLevel0.Title.text = "PROFILE_MAX_HERO_LEVEL".Localise();
                // This row is always added. The format receives the event level and 1.
                infoLevel0.Description.text = string.Format("FAME_UP_HERO_LEVEL_INCREASE".Localise(), fameLevelUpEvent.level, 1);

                if (currentKeys > prevKeys)
                {
                    GameObject infoLevelObject = Instantiate(InfoItemPrefab);
                    infoLevelObject.transform.SetParent(InfoItemContainer.transform, false);
                    ProgressEventLevelUpInfo infoLevel = infoLevelObject.GetComponent<ProgressEventLevelUpInfo>();
                    infoLevel.Title.text = "PE_FAME_LEVEL_UP_DUNGEON_KEYS".Localise();
                    infoLevel.Description.text = prevKeys + " <sprite name=\"arrow\"> " + currentKeys;

                }

                if (partySizeIncreased)
                {
                    GameObject infoLevelObject = Instantiate(InfoItemPrefab);
                    infoLevelObject.transform.SetParent(InfoItemContainer.transform, false);
                    ProgressEventLevelUpInfo infoLevel = infoLevelObject.GetComponent<ProgressEventLevelUpInfo>();
                    infoLevel.Title.text = "PE_FAME_LEVEL_UP_PARTY_SIZE".Localise();
                    infoLevel.Description.text = string.Empty;
                }
            }


            if (archetypeLevelUpEvent != null)
            {

                // Uses the hero's first element, or Neutral when the hero has no elements.
                Card.ECardElement element = archetypeLevelUpEvent.archetype.elements.Count > 0 ? archetypeLevelUpEvent.archetype.elements[0] : Card.ECardElement.Neutral;

                TitleBanner.sprite = CardManager.Instance.ElementSprites[(int)element].Banner;

                TitleText.text = "LEVEL_UP_HERO".Localise();
                LevelText.text = (archetypeLevelUpEvent.archetype.Level + 1).ToString();
                BG.sprite = BGSprites[(int)element];

                GameObject particle = Instantiate(ParticlePrefabs[(int)element]);
                particle.transform.SetParent(ParticleContainer.transform, false);

                // The "maxed out" label needs both the hero at or above the archetype cap and a
                // fame level above 0.
                if (archetypeLevelUpEvent.archetype.Level >= Session.Instance.Player.ArchetypeLevelCap && Session.Instance.Player.FameLevel > 0)
                {
                    maxedOut.gameObject.SetActive(true);
                }
                else
                {
                    maxedOut.gameObject.SetActive(false);
                }


                // The hero card is shown with its level group hidden.
                GameObject item = Instantiate(HeroPrefab);

                HeroCollectionItem heroCollectionItem = item.GetComponent<HeroCollectionItem>();
                if (heroCollectionItem)
                {
                    heroCollectionItem.Archetype = archetypeLevelUpEvent.archetype;
                    heroCollectionItem.levelGroup.SetActive(false);
                }
                item.transform.SetParent(HeroLayout.transform, false);


                GameObject infoItemObject = Instantiate(InfoItemPrefab);
                infoItemObject.transform.SetParent(InfoItemContainer, false);

                ProgressEventLevelUpInfo infoItem = infoItemObject.GetComponent<ProgressEventLevelUpInfo>();
                if (infoItem)
                {
                    infoItem.Title.text = "TAVERN_HP".Localise();
                    // The HP row text is the event's own ToString output.
                    infoItem.Description.text = ProgressEvent.ToString();
                }

                GameObject infoItemObject2 = Instantiate(InfoItemPrefab);
                infoItemObject2.transform.SetParent(InfoItemContainer, false);

                ProgressEventLevelUpInfo infoItem2 = infoItemObject2.GetComponent<ProgressEventLevelUpInfo>();
                if (infoItem2)
                {
                    infoItem2.Title.text = "TAVERN_TALENT_POINTS".Localise();
                    infoItem2.Description.text = string.Format("TAVERN_TALENT_POINTS_INCREASE".Localise(), 1);
                }

                // SHOW ABILITY DESCRIPTION
                ArchetypeAbility ability = archetypeLevelUpEvent.archetype.Abilities[0];
                if (ability && ability.abilityType == ArchetypeAbility.AbilityType.Trait && ability.performerPrefab)
                {
                    ArchetypeAbilityLimitBreak limitBreak = ability.performerPrefab as ArchetypeAbilityLimitBreak;
                    if (limitBreak)
                    {
                        string text = limitBreak.GetLevelUpDescription(limitBreak.Card, (int)archetypeLevelUpEvent.archetype.Level - 1, (int)archetypeLevelUpEvent.archetype.Level);

                        GameObject infoItemObject3 = Instantiate(InfoItemPrefab);
                        infoItemObject3.transform.SetParent(InfoItemContainer, false);


                        ProgressEventLevelUpInfo infoItem3 = infoItemObject3.GetComponent<ProgressEventLevelUpInfo>();
                        if (infoItem3)
                        {
                            infoItem3.Title.text = ability.abilityName.Localise();
                            infoItem3.Description.text = text;
                        }
                    }
                }

                // UPGRADE BUTTON
                // NOTE: Hiding upgrade button while hero management is showing as pressing upgrade causes the hero management it to show beneath progress event window
                if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.IsActive())
                {
                    upgradeButton.gameObject.SetActive(false);
                }
                else
                {
                    upgradeButton.gameObject.SetActive(true);
                    // Old listeners are removed before the new one is added, so one click never
                    // fires more than one handler.
                    upgradeButton.onClick.RemoveAllListeners();
                    upgradeButton.onClick.AddListener(() =>
                     {
                         // Opens the talent tree for this hero and then destroys the popup
                         // directly, without going through the "Inactive" transition.
                         Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.TalentTree, archetypeLevelUpEvent.archetype);
                         Destroy(gameObject);
                     });
                }
            }

            RectTransform f = this.transform as RectTransform;
            // Forces the layout to rebuild now, so the rows added above are sized and placed in
            // this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(f);
        }
        else if (change.To == "Inactive")
        {
            if (change.From == "Active")
            {
                ProgressEvents.ProgressEventArchetypeLevel archetypeLevelUpEvent = ProgressEvent as ProgressEvents.ProgressEventArchetypeLevel;
                if (archetypeLevelUpEvent != null)
                {
                    // Only hero level-ups trigger the celebration, and only while hero management
                    // is open.
                    if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.IsOpen())
                    {
                        Singleton<HeroManagementUI>.Instance.DoHeroCelebrate();
                    }
                }

                Destroy(gameObject);
            }
        }
    }
}
