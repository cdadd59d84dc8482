/*
 * Drives one card's on-screen widget. SetCard binds a Card, puts the icon image into the Loading
 * state and calls UpdateAppearance, which fills the texts, icons, colours and particle effects
 * from the card's values. Update then starts the on-demand icon load and, once the icon is at
 * least half opaque, fades MasterGroup in. OnEnable, OnDisable and OnDestroy move a four-state
 * loading machine, so the image is released one frame after a disable unless the card is enabled
 * again first. LateUpdate eases the greyscale, shows the back face when the card is turned away
 * and toggles the new-card badge.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[AdvancedInspector(InspectDefaultItems = true)]
public class CardButton : MonoBehaviour, IOnDemandDisplayStatus
{
    /// <summary>
    /// Multiplier applied to the fade: MasterGroup.alpha is PostLoadFader * DesiredCardAlpha, so
    /// 0.5 caps a fully loaded card at half opacity.
    /// </summary>
    public float DesiredCardAlpha { get; set; }

    /// <summary>
    /// Fade-in progress from 0 to 1. The load paths set it to 1, it is reset to 0 while the icon is
    /// under half opacity, and it is ramped up again in Update.
    /// </summary>
    float PostLoadFader { get; set; }

    /// <summary>
    /// Life cycle of the icon image. Loading means a load is pending for the next Update, and
    /// Unloading means a release is queued for the end of the frame.
    /// </summary>
    private enum LoadingState
    {
        Loading,
        Loaded,
        Unloading,
        Unloaded
    }

    public TextMeshProUGUI Title;

    public TextMeshProUGUI ValueText;

    public TextMeshProUGUI SpeedText;

    public TextMeshProUGUI BuffText;

    public Image Icon;

    public Image TypeIcon;

    public Image Shadow;

    public Image TopTip;

    public Image Tip;

    public Image Base;

    public Image Banner;

    public Image BannerBG;

    public Image BannerBGBrag;

    public Image BragEmblem;

    public Image SSRBorder;

    public GameObject Corners;

    public Image CornerTL;

    public Image CornerTR;

    public Image CornerBL;

    public Image CornerBR;

    public Image CardBorder;

    public Image IconBorder;

    public Image ElementBorder;

    public Image Element;

    public Image StarBase;

    public Image InfoBG;

    public Image SpeedBorder;

    public Image RarityIcon;

    public Image RarityIconBG;

    public Image BuffDirection;

    public Image RequiresHeroIcon;

    public Color DefaultValueColor;

    public Color BuffedValueColor;

    public Color DebuffedValueColor;

    public Color DefaultBuffValueColor;

    public CanvasGroup MasterGroup;

    public CanvasGroup LevelAndXPGroup;

    public CanvasGroup BuffGroup;

    public CanvasGroup CardValueGroup;

    public LayoutGroup StatusIcons;

    public LayoutGroup TargetingIcons;

    public GameObject StatusIconPrefab;

    public GameObject PerkIconPrefab;

    /// <summary>
    /// Starts Unloaded, so a first OnEnable with no card yet still moves it to Loading.
    /// </summary>
    private CardButton.LoadingState cardImageLoadingState = CardButton.LoadingState.Unloaded;

    [Expandable]
    public CardParticleDictionary Particles;

    /// <summary>
    /// Built once in Awake from Particles.Values for per-frame iteration. It holds the same
    /// CardParticleItem objects, so Instance changes made through Particles are seen here, but keys
    /// added to Particles later are not.
    /// </summary>
    public List<CardParticleItem> ParticlesFastList;

    public GameObject levelAndXP;

    public TextMeshProUGUI levelText;

    public Image experienceBar;

    public GameObject quantity;

    public Button removeButton;

    public GameObject selected;

    public GameObject note;

    public TextMeshProUGUI noteText;

    public GameObject AlertContainer;

    public GameObject AlertBadge;

    [HideInInspector]
    public Card Card;

    [HideInInspector]
    public GameObject PerkHighlight;

    public GameObject Front;

    public GameObject Back;

    public bool Desaturate;

    public float DesaturateAmount = 1f;

    public AudioClip PickUpSound;

    public AudioClip DropSound;

    public Transform ParticlePos;

    /// <summary>
    /// When true, Update flips the card face up once the icon becomes visible and then clears this
    /// flag.
    /// </summary>
    public bool FaceDownUntilLoaded = false;

    /// <summary>
    /// Set by ShowPerked and cleared by HidePerked. While true, UpdateAppearance leaves the status
    /// and perk icons alone instead of rebuilding them.
    /// </summary>
    bool LockedPerkIcons { get; set; }

    public UIDesaturate DesaturationHelper { get; set; }

    public bool WantsToShowDeckEffect { get; set; }

    public bool DisableDrag { get; set; }

    public Button Button { get; set; }

    /// <summary>
    /// Also false while the card is turned away, because LateUpdate forces MasterGroup.alpha to 0
    /// then.
    /// </summary>
    public bool IsFaceUp
    {
        get
        {
            return MasterGroup.alpha > 0;
        }
    }

    /// <summary>
    /// True only once the image state is Loaded and the fade has reached 1.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            return cardImageLoadingState == LoadingState.Loaded && PostLoadFader >= 1.0f;
        }
    }

    public ICardFeeder Feeder
    {
        get
        {
            return Card;
        }
    }

    void Awake()
    {
        // Reuses an existing UIDesaturate or adds one, so later code can mostly rely on
        // DesaturationHelper being set.
        DesaturationHelper = GetComponent<UIDesaturate>();
        if (DesaturationHelper == null)
        {
            DesaturationHelper = gameObject.AddComponent<UIDesaturate>();
        }

        ParticlesFastList = Particles.Values.ToList();
        Button = GetComponent<Button>();

        // Icon and whole card start invisible; Update reveals them only after a sprite is loaded.
        Icon.sprite = null;
        Icon.color = new Color(1, 1, 1, 0);
        MasterGroup.alpha = 0;
        if (LevelAndXPGroup)
        {
            LevelAndXPGroup.alpha = MasterGroup.alpha;
        }

        DesiredCardAlpha = 1;
        PostLoadFader = 0;

        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
        }
    }

    void OnEnable()
    {
        // A load that never started becomes pending again, and a release still queued is cancelled
        // by going straight back to Loaded.
        if (cardImageLoadingState == LoadingState.Unloaded)
        {
            cardImageLoadingState = LoadingState.Loading;
        }
        else if (cardImageLoadingState == LoadingState.Unloading)
        {
            cardImageLoadingState = LoadingState.Loaded;
        }
    }

    void OnDisable()
    {
        // Disabling before the load ran drops the pending load; disabling a loaded card queues the
        // image release.
        if (cardImageLoadingState == LoadingState.Loading)
        {
            cardImageLoadingState = LoadingState.Unloaded;
        }
        else if (cardImageLoadingState == LoadingState.Loaded)
        {
            cardImageLoadingState = LoadingState.Unloading;
            if (Singleton<Session>.Instance != null)
            {
                // The coroutine is hosted on the Session because this object is being disabled; if
                // there is no Session, the state stays Unloading until re-enabled or destroyed.
                Singleton<Session>.Instance.StartCoroutine(UnloadCardImageNextFrame());
            }
        }
    }

    IEnumerator UnloadCardImageNextFrame()
    {
        // Waiting to the end of the frame lets an OnEnable in the same frame set the state back to
        // Loaded, which makes the check below skip the unload.
        yield return new WaitForEndOfFrame();
        if (Card != null && cardImageLoadingState == LoadingState.Unloading)
        {
            if (Card.OnDemandIconImage.IsNull == false)
            {
                Card.OnDemandIconImage.Unload(true);
            }

            cardImageLoadingState = LoadingState.Unloaded;

            Icon.sprite = null;
            Icon.color = new Color(1, 1, 1, 0);
            MasterGroup.alpha = 0;
            if (LevelAndXPGroup)
            {
                LevelAndXPGroup.alpha = MasterGroup.alpha;
            }

            PostLoadFader = 0;
        }
    }

    public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity)
    {
        // Both lookups index arrays by the enum's integer value, so CardManager must hold one
        // entry per element and per rarity.
        Base.sprite = SingletonConfig<CardManager>.Instance.BHHCardComponents[(int)element].Base;

        RarityIcon.gameObject.SetActive(true);
        RarityIcon.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)rarity];
    }

    [Inspect]
    public void UpdateAppearance(bool particles = true, bool force = false)
    {
        // Inactive cards are skipped unless force is set, so callers must pass force to refresh a
        // hidden card.
        if (!gameObject.activeSelf && !force)
        {
            return;
        }

        if (Card)
        {
            // With particles off, the Maxed effect is destroyed at once rather than left to fade
            // out.
            if (!particles)
            {
                if (Particles.ContainsKey("Maxed"))
                {
                    ShutdownParticleEffect("Maxed", true);
                }
            }


            if (levelText != null)
            {
                // Level is stored zero-based: Level 0 shows as "1".
                levelText.text = string.Format("{0}", (Card.Level + 1));
            }

            if (experienceBar != null)
            {
                if (Card.CanLevelUp)
                {
                    // Fraction of the way to the next level, e.g. 30 experience of 120 needed
                    // gives 0.25; a card that cannot level shows a full bar.
                    experienceBar.fillAmount = (float)Card.Experience / (float)Card.GetExperienceToNextLevel();
                }
                else
                {
                    experienceBar.fillAmount = 1;
                }
            }

            Card.UpdateBuffs();


            SetCardGraphics(Card.CardElement, Card.CardRarity);

            // Old icons are destroyed and rebuilt each time. Unity defers Destroy to the end of
            // the frame, so iterating the children while destroying them is fine.
            if (StatusIcons && !LockedPerkIcons)
            {
                foreach (Transform trans in StatusIcons.transform)
                {
                    Destroy(trans.gameObject);
                }
                foreach (Transform trans in TargetingIcons.transform)
                {
                    Destroy(trans.gameObject);
                }

                // At most one targeting icon is created, and only when the card supplies a sprite.
                Sprite targeting_sprite = null;
                Card.GetTargetingIcon(ref targeting_sprite);
                if (targeting_sprite)
                {
                    GameObject tstatus = Instantiate(StatusIconPrefab);
                    tstatus.transform.SetParent(TargetingIcons.transform, false);

                    var timage_component = tstatus.GetComponent<Image>();
                    if (timage_component && targeting_sprite)
                    {
                        timage_component.sprite = targeting_sprite;
                    }
                }

                List<Sprite> status_icons = Card.GetStatusIcons();
                foreach (var status_icon in status_icons)
                {
                    var status = Instantiate(StatusIconPrefab);
                    status.transform.SetParent(StatusIcons.transform, false);

                    var image_component = status.GetComponent<Image>();
                    if (image_component && status_icon)
                    {
                        image_component.sprite = status_icon;
                    }
                }

                // Perk icons share the StatusIcons layout but use PerkIconPrefab.
                List<Sprite> perk_icons = Card.GetPerkIcons();
                for (int j = 0; j < perk_icons.Count; ++j)
                {
                    var status_icon = perk_icons[j];

                    var perk = Instantiate(PerkIconPrefab);
                    perk.transform.SetParent(StatusIcons.transform, false);

                    var image_component = perk.GetComponent<Image>();
                    if (image_component)
                    {
                        image_component.sprite = status_icon;
                    }
                }
            }

            if (Title)
            {
                Title.text = Card.Title.Localise();
            }

            if (SpeedText)
            {
                // display_notches keeps the card's base notch count so the owner-modified count
                // can be compared with it.
                int real_notches = Card.GetChargeNotches();
                int display_notches = real_notches;

                if (Card && Card.Owner)
                {
                    real_notches = Card.Owner.GetModifiedNotches(real_notches, Card);
                }

                SpeedText.text = real_notches.ToString();

                Color speedColor = Color.white;

                if (real_notches < display_notches)
                {
                    speedColor = Color.green;
                }
                else if (real_notches > display_notches)
                {
                    speedColor = Color.red;
                }
                else
                {
                    speedColor = Color.white;
                }

                // Blends the chosen colour halfway with white, e.g. green (0,1,0) becomes
                // (0.5,1,0.5).
                speedColor = Color.Lerp(Color.white, speedColor, 0.5f);

                if (DesaturationHelper)
                {
                    DesaturationHelper.SetDefaultColor(SpeedText, speedColor);
                }
            }

            int default_value = 0;
            int value = 0;
            bool value_percent = false;
            // Fills the base value, the current value and whether the value is a percentage.
            Card.GetValue(ref default_value, ref value, ref value_percent);

            Color Color_CardValue = DefaultValueColor;

            bool allow_buff_particles = true;

            // find if the card in manage upgrade is this card
            if (Singleton<CardManagement>.Instance
                && Singleton<CardManagement>.Instance.upgradeUI
                && Singleton<CardManagement>.Instance.upgradeUI.Card
                && Singleton<CardManagement>.Instance.upgradeUI.Card.CardButton == this
                )
            {
                allow_buff_particles = false;
            }

            // Only the buff effect is suppressed for the card open in the upgrade screen; the
            // debuff check below runs regardless.
            if (allow_buff_particles)
            {
                if (value > default_value)
                {
                    // A higher current value than the default turns on the Buffed effect and
                    // colour, e.g. default 10 and value 14.
                    CreateParticleEffect("Buffed", true, true);
                    Color_CardValue = BuffedValueColor;
                }
                else
                {
                    ShutdownParticleEffect("Buffed");
                }
            }


            if (value < default_value)
            {
                CreateParticleEffect("Debuffed");
                Color_CardValue = DebuffedValueColor;
            }
            else
            {
                ShutdownParticleEffect("Debuffed");
            }

            

            // Buff and DeBuff cards show BuffGroup with a text line instead of the plain number
            // group.
            if (Card.CardType == Card.ECardType.Buff || Card.CardType == Card.ECardType.DeBuff)
            {

                BuffGroup.alpha = 1;
                CardValueGroup.alpha = 0;

                if (BuffText)
                {
                    if (value_percent)
                    {
                        // Percentage values get no sign, e.g. "Attack 20%"; other values get + or
                        // - from BuffDirection.
                        BuffText.text = Card.BuffText + " " + value.ToString() + "%";
                    }
                    else
                    {
                        if (Card.BuffDirection == Card.EBuffDirection.Up)
                        {
                            BuffText.text = Card.BuffText + " +" + value.ToString();
                        }
                        else
                        {
                            BuffText.text = Card.BuffText + " -" + value.ToString();
                        }
                    }
                        
                }

                if (BuffDirection)
                {
                    // Indexed by the BuffDirection enum value, so one icon per direction is
                    // needed.
                    BuffDirection.sprite = SingletonConfig<CardManager>.Instance.BuffDirectionIcons[(int)Card.BuffDirection];
                }

                if (ValueText)
                {
                    ValueText.text = string.Empty;
                }
            }
            else
            {
                BuffGroup.alpha = 0;
                CardValueGroup.alpha = 1;

                if (ValueText)
                {
                    // Colour is Buffed, Debuffed or default as chosen above; a debuff wins when
                    // both checks apply.
                    ValueText.text = value.ToString();

                    if (DesaturationHelper)
                    {
                        DesaturationHelper.SetDefaultColor(ValueText, Color_CardValue);
                    }
                    else
                    {
                        ValueText.color = Color_CardValue;
                    }
                }

                if (TypeIcon)
                {
                    Sprite type_icon = Card.GetCardTypeIcon();
                    if (type_icon)
                    {
                        TypeIcon.enabled = true;
                        TypeIcon.sprite = Card.GetCardTypeIcon();
                    }
                    else
                    {
                        TypeIcon.enabled = false;
                    }
                }
            }
        }

        if (DesaturationHelper)
        {
            // Records default colours for any graphics the helper has not seen yet, including
            // newly created icons.
            DesaturationHelper.AddMissingDefaultStateItems();
        }
    }

    /// <summary>
    /// Writes the card's value at its last level for the current evolution level straight into
    /// ValueText, without colour or buff handling.
    /// </summary>
    public void ShowMaxValueForCurrentEvoLevel()
    {
        // GetTotalLevels returns a count, so subtracting 1 gives the zero-based index of the last
        // level.
        int card_level = Singleton<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel)-1;
        int value = 0;
        int default_value = 0;
        bool value_percent = false;
        Card.GetValue(card_level,  ref value, ref default_value, ref value_percent);

        ValueText.text = value.ToString();
    }

    void Update()
    {
        if (Card != null)
        {
            // Runs only once per Loading state, since the state is set to Loaded below whether or
            // not an image exists.
            if (cardImageLoadingState == LoadingState.Loading)
            {
                if (Card.OnDemandIconImage.IsNull == false)
                {
                    IEnumerator load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);

                    // When the sprite is already available it is used at once while the load
                    // coroutine still runs; otherwise LoadCardImageAndSetSprite waits for the load
                    // to finish.
                    if (Card.OnDemandIconImage.GetReference() != null)
                    {
                        Singleton<Session>.Instance.StartCoroutine(load_coroutine);
                        Icon.sprite = Card.OnDemandIconImage.GetReference();
                        DesaturationHelper.SetDefaultColor(Icon, Color.white);
                        DesaturationHelper.UpdateAppearance();
                        PostLoadFader = 1;
                    }
                    else
                    {
                        Singleton<Session>.Instance.StartCoroutine(LoadCardImageAndSetSprite(load_coroutine, Card));
                    }
                }

                cardImageLoadingState = LoadingState.Loaded;
            }

            bool card_is_dragged = false;
            // The card counts as dragged only when its owner's card UI reports it as the dragged
            // card.
            if (Card.Owner && Card.Owner.CardUI)
            {
                card_is_dragged = Card.Owner.CardUI.DraggedCard == Card;
            }

            // update highlight effect to only show if not dragging
            for (int i = 0; i < ParticlesFastList.Count; ++i)
            {
                CardParticleItem item = ParticlesFastList[i];

                if (item.Instance)
                {
                    if (item.CanShowWhileDragging)
                    {
                        item.Instance.SetActive(true);
                    }
                    else
                    {
                        item.Instance.SetActive(!card_is_dragged);
                    }
                }
            }
        }

        if (MasterGroup)
        {
            // While the icon is under half opacity, the fader stays at 0 and MasterGroup is not
            // updated, so the card stays hidden.
            if (Icon.color.a < 0.5f)
            {
                PostLoadFader = 0;
            }
            else
            {
                if (FaceDownUntilLoaded)
                {
                    FaceDownUntilLoaded = false;
                    // Flips a card that SetFaceDownUntilLoaded turned away back to face up, once
                    // and without sound.
                    RotateTo(0, 0, false);
                }

                if (PostLoadFader < 1)
                {
                    // Ramps the fade at 12 per second, so it takes about 1/12 s; at 60 fps each
                    // frame adds about 0.2.
                    PostLoadFader += Time.deltaTime * 12;
                    PostLoadFader = Mathf.Clamp01(PostLoadFader);
                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }
                else
                {
                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }

                // Keeps the level and XP group at the same alpha as the card.
                if (LevelAndXPGroup)
                {
                    LevelAndXPGroup.alpha = MasterGroup.alpha;
                }
            }
        }
    }

    void LateUpdate()
    {
        // update grayscale
        if (DesaturationHelper)
        {
            // The target is DesaturateAmount when Desaturate is set or the button cannot be
            // clicked, and 0 otherwise. Lerping by 10 * deltaTime each frame moves part of the way
            // toward it, so the change eases out.
            var button = GetComponent<Button>();
            if (button)
            {


                if (Desaturate || !button.interactable)
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, DesaturateAmount, Time.deltaTime * 10f));
                }
                else
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, 0, Time.deltaTime * 10f));
                }
            }
        }

        // hack for back joint
        if (MasterGroup && Back)
        {
            // eulerAngles.y lies in 0 to 360, so angles between 90 and 270 mean the card faces
            // away.
            float y_angle = transform.eulerAngles.y;
            if (Mathf.Abs(y_angle) < 90 || Mathf.Abs(y_angle) > 270)
            {
                Back.SetActive(false);
            }
            else
            {
                // Runs after Update, so while the card is turned away this hides the front even if
                // the fade just set it visible.
                MasterGroup.alpha = 0;
                Back.SetActive(true);
            }
        }

        if (Card && AlertContainer && AlertBadge)
        {
            // The badge shows only while the card is marked new.
            AlertBadge.SetActive(Card.IsNew);
        }
    }

    public void RotateTo(float angle, float delay = 0f, bool play_sound = false)
    {
        // Halves the requested delay for both the tween and the sound, e.g. a delay of 1 starts
        // the 0.5 s ease-out-back rotation after 0.5 s.
        var timeMod = 0.5f;

        iTween.RotateTo(
                gameObject, iTween.Hash("rotation", new Vector3(0, angle, 0),
                "islocal", true,
                "easetype", iTween.EaseType.easeOutBack,
                "delay", delay * timeMod,
                "time", 0.5f
            )
        );

        if (play_sound)
        {
            // The flip sound is scheduled with the same scaled delay so it starts with the
            // rotation.
            Invoke("PlayFlipSound", delay * timeMod);
        }
    }

    void PlayFlipSound()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_FLIP);
    }





    public void SetFaceDownUntilLoaded(bool face_down = true)
    {
        if (face_down)
        {
            // Turns the card 180 degrees about Y to face away; Update turns it back once the icon
            // is visible.
            gameObject.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            FaceDownUntilLoaded = true;
        }
        
        else
        {
            gameObject.transform.localRotation = Quaternion.AngleAxis(0, Vector3.up);
            FaceDownUntilLoaded = false;
        }
    }


    public void SetCard(Card card)
    {
        // Setting the same card again does nothing, so it does not reload the image.
        if (Card == card)
        {
            return;
        }

        if (Card != null)
        {
            // The old card's image is released only if it was fully loaded.
            if (cardImageLoadingState == LoadingState.Loaded)
            {
                if (Card.OnDemandIconImage.IsNull == false)
                {
                    Card.OnDemandIconImage.Unload(true);
                }
            }

            cardImageLoadingState = LoadingState.Unloaded;
        }

        // The new image load starts on the next Update, or on a later Update if the object is
        // disabled now.
        cardImageLoadingState = LoadingState.Loading;
        Icon.sprite = null;
        Icon.color = new Color(1, 1, 1, 0);

        Card = card;
        // Reads components from the new card, so card must not be null here.
        PerkActivator[] perks = this.Card.GetComponents<PerkActivator>();
        bool has_perked = false;
        foreach (PerkActivator perk in perks)
        {
            if (perk && perk.PerkedUp)
            {
                has_perked = true;
            }
        }

        if (has_perked)
        {
            OnCardPerkedUp();
        }

        UpdateAppearance();

        // Any active effect with a deck particle name other than empty or "None" creates that
        // particle on this card.
        List<GameObject> effects = card.GetActiveEffects();
        foreach (GameObject e in effects)
        {
            CardTargeting effect = e.GetComponent<CardTargeting>();

			if( effect && effect.DeckEffectorParticles != null && effect.DeckEffectorParticles != string.Empty && 
                effect.DeckEffectorParticles != "None"
			  )
            {
                CreateParticleEffect(effect.DeckEffectorParticles);
            }
        }

        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);

            if (Singleton<Session>.Instance && Singleton<Session>.Instance.Player
                && !Singleton<Session>.Instance.Player.CanEquip(card))
            {
                // Melee Air cards look up the archetype by name, while other cards use the first
                // check of each archetype. With several matches, the last match's icon is shown.
                if (card.archetypeClass == Archetype.Class.Melee
                    && card.CardElement == Card.ECardElement.Air)
                {
                    foreach (Archetype a in SingletonConfig<ArchetypeManager>.Instance.archetypes)
                    {
                        if (a.archetypeName == "HERO_MIGHT_AIR_PALADIN")
                        {
                            RequiresHeroIcon.sprite = a.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }else
                {
                    foreach (Archetype a in SingletonConfig<ArchetypeManager>.Instance.archetypes)
                    {
                        if (a.CanEquip(card))
                        {
                            RequiresHeroIcon.sprite = a.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

    void OnDestroy()
    {
        if (Card != null)
        {
            // Unloading is included because a release queued by OnDisable may not have run yet.
            if (cardImageLoadingState == LoadingState.Loaded || cardImageLoadingState == LoadingState.Unloading)
            {
                if (Card.OnDemandIconImage.IsNull == false)
                {
                    Card.OnDemandIconImage.Unload(true);
                }
            }

            cardImageLoadingState = LoadingState.Unloaded;
        }
    }

    IEnumerator LoadCardImageAndSetSprite(IEnumerator load_coroutine, Card card)
    {
        yield return load_coroutine;
        // Checks that this object still exists and still shows the same card, so a finished load
        // does not overwrite a card set later.
        if (this != null && Card == card && card.OnDemandIconImage.GetReference() != null)
        {
            Icon.sprite = card.OnDemandIconImage.GetReference();
			DesaturationHelper.SetDefaultColor(Icon, Color.white);
			DesaturationHelper.UpdateAppearance();
            PostLoadFader = 1;
        }
    }

    public void DestroyPerkHighlight()
    {
        if (PerkHighlight != null)
        {
            Destroy(PerkHighlight);
        }
    }

    public void ShowPerked()
    {
        // Passing true includes inactive children, so hidden perk effects are found and shown.
        var statuses = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        for (int i = 0; i < statuses.Length; ++i)
        {
            var status = statuses[i];
            status.gameObject.SetActive(true);
        }

        LockedPerkIcons = true;
    }

    public void HidePerked()
    {
        var statuses = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        for (int i = 0; i < statuses.Length; ++i)
        {
            var status = statuses[i];
            status.gameObject.SetActive(false);
        }

        LockedPerkIcons = false;
    }
    
    
    /// <summary>
    /// Returns null for unknown names and for entries with no live instance.
    /// </summary>
    GameObject GetParticleEffectInstance(string name)
    {
        if (Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            return Particles[name].Instance;
        }
        else
        {
            return null;
        }
    }

    public bool HasParticleEffect(string name)
    {
        return GetParticleEffectInstance(name) != null ? true : false;
    }

    /// <summary>
    /// For a persistent effect that already exists this returns null instead of the existing one. A
    /// non-persistent call always makes a new instance and stores only the newest one in the entry.
    /// </summary>
    public GameObject CreateParticleEffect(string name, bool persistent = true, bool use_slot_scale = true)
    {
        // The Tap sound plays before the lookup, so it plays even when Tap is not in Particles.
        if (name == "Tap")
        {
            AudioSource.PlayClipAtPoint(PickUpSound, transform.position);
        }

        if (Particles.ContainsKey(name))
        {
            if (Particles[name].Instance == null || persistent == false)
            {
                if (Particles[name].ParticlePrefab == null)
                {
                    Debug.LogError("Card particle " + name + " has no prefab set");
                }
                else
                {
                    if (name == "Targeted" || name == "TargetedFriendly")
                    {
                        WantsToShowDeckEffect = true;
                    }

                    Particles[name].Instance = Instantiate(Particles[name].ParticlePrefab);
                    if (ParticlePos)
                    {
                        // Parents under ParticlePos when it is set, otherwise under the card,
                        // keeping the prefab's local layout.
                        Particles[name].Instance.transform.SetParent(ParticlePos, false);
                    }
                    else
                    {
                        Particles[name].Instance.transform.SetParent(transform, false);
                    }

                    return Particles[name].Instance;
                }
            }
        }
        else
        {
            Debug.LogError("Uknown card particle type: " + name);
        }

        return null;
    }

    public GameObject CreateDetatchedParticleEffect(string name, bool persistent = true)
    {
        // A null result (unknown name, no prefab, or a live persistent instance) is returned as is.
        GameObject gameObject = CreateParticleEffect(name, persistent);
        if (gameObject == null)
        {
            return null;
        }
        // Reparenting with worldPositionStays true keeps the effect where it is on screen while
        // separating it from the card.
        gameObject.transform.SetParent(Game.Instance.MainCanvas.transform, true);

        if (Particles.ContainsKey(name))
        {
            // Clears the entry so a later Shutdown does not touch the detached effect and a later
            // persistent create makes a new one.
            Particles[name].Instance = null;
        }

        return gameObject;
    }

    public void ShutdownParticleEffect(string name, bool immediate = false)
    {
        if (Particles != null && Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            GameObject effect = Particles[name].Instance;
            if (effect)
            {
                // immediate destroys the effect at once; otherwise ParticleSystemAutoDestroy,
                // added if missing, shuts it down.
                if (immediate)
                {
                    Destroy(effect.gameObject);
                }
                else
                {
                    ParticleSystemAutoDestroy auto_destroy = effect.GetComponent<ParticleSystemAutoDestroy>();
                    if (auto_destroy == null)
                    {
                        auto_destroy = effect.AddComponent<ParticleSystemAutoDestroy>();
                        auto_destroy.ShutDown();
                    }
                    else
                    {
                        auto_destroy.ShutDown();
                    }
                }

                // The entry is cleared in both cases, so the name can be created again at once.
                Particles[name].Instance = null;
            }
        }
    }

    public void OnCardPerkedUp()
    {
    }

    public void OnClick()
    {
    }

    [Inspect]
    public void Target()
    {
        CreateParticleEffect("Targeted");
    }
}
