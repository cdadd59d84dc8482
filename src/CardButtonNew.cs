/*
 * Drives one on-screen card: SetCard binds a Card, and UpdateAppearance redraws its level, XP bar,
 * value or buff text, speed, targeting, perk and status icons and value particles from that Card.
 * The card icon image is loaded on demand through a small state machine: SetCard and OnEnable
 * request Loading, Update starts the load and marks Loaded, OnDisable marks Unloading and releases
 * one frame later, and OnDestroy releases directly. Once Icon's alpha is at least 0.5, Update
 * fades MasterGroup in through PostLoadFader, while LateUpdate eases desaturation and blanks the
 * front whenever the card is turned away. Named particle effects live one per slot in Particles,
 * filled by CreateParticleEffect and cleared by ShutdownParticleEffect.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;

[AdvancedInspector.AdvancedInspectorAttribute( InspectDefaultItems=true )]
public class CardButtonNew : MonoBehaviour, IOnDemandDisplayStatus
{
    private enum LoadingState { Loading, Loaded, Unloading, Unloaded }
    /// <summary>
    /// Starts Unloaded; OnEnable or SetCard moves it to Loading, and Update then starts the actual
    /// load.
    /// </summary>
    private LoadingState cardImageLoadingState = LoadingState.Unloaded;

    public bool DontShowHeroIcon { get; set; }
    /// <summary>
    /// Multiplier on MasterGroup.alpha once the fade-in runs; Awake sets it to 1, and it is ignored
    /// until PostLoadFader is above 0.
    /// </summary>
    public float DesiredCardAlpha { get; set; }
    // after the card icon image sprite is set, fades the card in from alpha 0
    private float PostLoadFader { get; set; }

	public Card Card { get; set; }
    public GameObject PerkHighlight { get; set; }
	public UIDesaturate DesaturationHelper { get; set; }
    public bool WantsToShowDeckEffect { get; set; }

    public bool DisableDrag { get; set; }

    /// <summary>
    /// Reads as face down both before the fade-in starts and while LateUpdate forces alpha to 0
    /// because the card is turned past 90 degrees.
    /// </summary>
    public bool IsFaceUp {
		get {
			return MasterGroup.alpha > 0.0f;
		}
	}

    /// <summary>
    /// Loaded alone is not enough, because Update sets Loaded as soon as it starts a load; the
    /// fader only reaches 1 after the sprite is visible.
    /// </summary>
    public bool isReadyToDisplay {
        get {
            return cardImageLoadingState == LoadingState.Loaded && PostLoadFader >= 1.0f;
        }
    }

    public Button Button { get; set; }

	public TextMeshProUGUI ValueText;
	public TextMeshProUGUI SpeedText;
	public TextMeshProUGUI BuffText;

	public Image Icon;
	public Image TypeIcon;
	public Image Base;
	public Image CardBorder;
	public Image SpeedBorder;
	public List<Image> RarityIcons;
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

	/// <summary>
	/// Null means CreatePerkIcons must rebuild every icon; otherwise entries line up by index with
	/// Card.GetAllPerkIcons.
	/// </summary>
	private List<CardPerkUI> PerkIconInstances;
	/// <summary>
	/// Set by ShowPerked and cleared by HidePerked; while set, UpdateAppearance leaves the perk
	/// icons untouched.
	/// </summary>
	private bool LockedPerkIcons { get; set; }

	public GameObject TargetingIcon;
	public GameObject StatusIconPrefab;
	public GameObject PerkIconPrefab;

	[AdvancedInspector.Expandable]
	public CardParticleDictionary Particles;
	/// <summary>
	/// Filled from Particles.Values in Awake, so Update walks a list each frame.
	/// </summary>
	public List<CardParticleItem> ParticlesFastList;

    public GameObject levelAndXP;
    public TextMeshProUGUI levelText;
    public Image experienceBar;
	public GameObject selected;
	public GameObject note;
	public TextMeshProUGUI noteText;

	public GameObject AlertContainer;
    public GameObject AlertBadge;

	public bool Desaturate;
	public float DesaturateAmount = 1.0f;

	public GameObject Front;
	public GameObject Back;


    public AudioClip PickUpSound;
    public AudioClip DropSound;

    public Transform ParticlePos;

    /// <summary>
    /// While true, Update turns the card face up as soon as Icon's alpha reaches 0.5, then clears
    /// the flag.
    /// </summary>
    public bool FaceDownUntilLoaded = false;

    /// <summary>
    /// Makes sure a UIDesaturate is present and starts the card fully invisible (icon alpha 0,
    /// MasterGroup 0), so nothing shows until an image is loaded and faded in.
    /// </summary>
    void Awake()
    {
        DesaturationHelper = GetComponent<UIDesaturate>();
        if (DesaturationHelper == null)
        {
            DesaturationHelper = gameObject.AddComponent<UIDesaturate>();
        }
        // Particles must be assigned before Awake, because its values are read here.
        ParticlesFastList = Particles.Values.ToList();
        Button = GetComponent<Button>();
        Icon.sprite = null;
        Icon.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
        MasterGroup.alpha = 0.0f;
        if (LevelAndXPGroup)
        {
            LevelAndXPGroup.alpha = MasterGroup.alpha;
        }
        DesiredCardAlpha = 1.0f;
        PostLoadFader = 0.0f;
        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only the two idle states change: Unloaded becomes Loading so Update reloads the image, and
    /// Unloading returns to Loaded so the pending release does nothing.
    /// </summary>
    void OnEnable()
    {
        // if we get re-enabled while waiting to unload, cancel the unload
        if (cardImageLoadingState == LoadingState.Unloaded)
        {
            cardImageLoadingState = LoadingState.Loading;
        }
        else if (cardImageLoadingState == LoadingState.Unloading)
        {
            cardImageLoadingState = LoadingState.Loaded;
        }
    }

    /// <summary>
    /// A Loaded image is not freed here. It is marked Unloading and freed one frame later by a
    /// coroutine hosted on the Session instance, because this object may now be inactive. If there
    /// is no Session, the state stays Unloading until OnEnable or OnDestroy.
    /// </summary>
    void OnDisable()
    {
        // destroy card image resources ASAP to minimize memory use
        if (cardImageLoadingState == LoadingState.Loading)
        {
            // a load has been requested but we never loaded it
            cardImageLoadingState = LoadingState.Unloaded;
        }
        else if (cardImageLoadingState == LoadingState.Loaded)
        {
            cardImageLoadingState = LoadingState.Unloading;
            if (Singleton<Session>.Instance != null)
            {
                Singleton<Session>.Instance.StartCoroutine(UnloadCardImageNextFrame()); // defer the destruction by 1 frame to allow code to access image while condiered disabled
            }
        }
    }

    /// <summary>
    /// Acts only if the state is still Unloading at the end of the frame, so an OnEnable or SetCard
    /// in between cancels the release.
    /// </summary>
    IEnumerator UnloadCardImageNextFrame()
    {
        yield return new WaitForEndOfFrame();

        if (Card != null && cardImageLoadingState == LoadingState.Unloading)
        {
            if (! Card.OnDemandIconImage.IsNull)
            {
                 Card.OnDemandIconImage.Unload();
            }
            // Resets the icon, MasterGroup and fader so the next load fades in from 0 again.
            cardImageLoadingState = LoadingState.Unloaded;
            Icon.sprite = null;
            Icon.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
            MasterGroup.alpha = 0.0f;
            if (LevelAndXPGroup)
            {
                LevelAndXPGroup.alpha = MasterGroup.alpha;
            }
            PostLoadFader = 0.0f;
        }
    }

    public ICardFeeder Feeder { get { return Card; } }

    /// <summary>
    /// Looks up the element's sprite set by casting the enum to an index, then sets the base sprite
    /// and the rarity pips. With EvolutionLevel 0 or more, icons 0 through (int)rarity are shown,
    /// all using the evolution icon for that level. For example, rarity 2 shows the first three
    /// pips. A negative EvolutionLevel hides every pip.
    /// </summary>
    public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity)
    {
        bool intense = element != Card.ECardElement.Neutral;

        var icon_set = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element];
        if (icon_set != null)
        {
            if (SpeedBorder && Card)
            {
                SpeedBorder.sprite = icon_set.SpeedPip;
            }
            CardBorder.color = icon_set.cardBorderTint;
        }
        Sprite cur_base = Card.GetCardTypeBase();
        if (cur_base)
        {
            Base.sprite = cur_base;
        }

        if (DesaturationHelper)
        {
            // Records the colors just applied as the helper's defaults for these graphics, since
            // desaturation is applied through the helper.
            DesaturationHelper.SetDefaultColor(Base, Color.white);
            DesaturationHelper.SetDefaultColor(CardBorder, CardBorder.color);
        }

        if (Card && Card.EvolutionLevel >= 0)
        {
            for (int i = 0; i < RarityIcons.Count; i++)
            {
                Image icon = RarityIcons[i];
                if (i <= (int) rarity)
                {
                    icon.gameObject.SetActive(true);
                    icon.sprite = SingletonConfig<CardManager>.Instance.evolutionIcons[Card.EvolutionLevel];
                }
                else
                {
                    icon.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            foreach (var icon in RarityIcons)
            {
                icon.gameObject.SetActive(false);
            }
        }
    }

    [AdvancedInspector.Inspect]
    public void TestUpdateAppearance()
    {
        UpdateAppearance(true);
    }

    /// <summary>
    /// Does nothing on an inactive object unless force is set. Passing particles as false kills a
    /// running Maxed effect at once. The final AddMissingDefaultStateItems call runs even when no
    /// Card is bound.
    /// </summary>
    public void UpdateAppearance(bool particles = true, bool force = false)
	{
		if(!gameObject.activeSelf && !force)
			return;

		if (Card)
		{
            if (!particles && Particles.ContainsKey("Maxed"))
            {
                // we don't want to display it in a maxed manner, kill the effect if it's running.
                ShutdownParticleEffect("Maxed", true);
            }

            if (levelText != null)
            {
                // Level is zero-based on the card, so Level 0 is shown as "1".
                levelText.text = string.Format("{0}", Card.Level + 1);
            }

            if (experienceBar != null)
            {
                if (Card.CanLevelUp)
                {
                    // The float casts avoid integer division. For example, 30 of 120 experience
                    // gives 0.25. A card that cannot level up shows a full bar.
                    experienceBar.fillAmount = (float)Card.Experience / (float)Card.GetExperienceToNextLevel();
                }
                else
                {
                    experienceBar.fillAmount = 1;
                }
            }

            Card.UpdateBuffs(); // set current level for buffs

			SetCardGraphics(Card.CardElement, Card.CardRarity);
			Color card_type_color = Card.GetCardTypeTint();

            // Builds the icons on the first pass after SetCard, and on later passes only toggles
            // which perks are lit.
            if (StatusIcons && !LockedPerkIcons)
			{
                CreatePerkIcons();
			}

			Sprite targeting_icon = null;
			// The card fills the sprite through the ref argument; if it leaves it null, the
			// targeting icon is hidden.
			Card.GetTargetingIcon(ref targeting_icon);
            if (targeting_icon)
            {
                TargetingIcon.SetActive(true);
                Image targeting_image = TargetingIcon.GetComponentInChildren<Image>();
                if (targeting_image && targeting_icon)
                {
                    targeting_image.sprite = targeting_icon;
                    targeting_image.color = card_type_color;
                }
            }
            else
            {
                TargetingIcon.SetActive(false);
            }

			if (SpeedText)
			{
				// The owner may change the card's base notch count. Fewer notches tints green and
				// more tints red, then the tint is lerped halfway to white. For example, green
				// (0,1,0) becomes (0.5,1,0.5). Without a DesaturationHelper, the text color is
				// never set.
				int cur_speed_level = Card.GetChargeNotches();
				int base_level = cur_speed_level;

				if (Card && Card.Owner)
				{
					cur_speed_level = Card.Owner.GetModifiedNotches(cur_speed_level, Card);
				}

				SpeedText.text = cur_speed_level.ToString();

				Color notch_change_color = Color.white;
				if (cur_speed_level < base_level)
				{
					notch_change_color = Color.green;
				}
				else if (cur_speed_level > base_level)
				{
					notch_change_color = Color.red;
				}
				else
				{
					notch_change_color = Color.white;
				}
				notch_change_color = Color.Lerp(Color.white, notch_change_color, 0.5f);

				if (DesaturationHelper)
				{
					DesaturationHelper.SetDefaultColor(SpeedText, notch_change_color);
				}
			}


			int base_value = 0;
			int card_value = 0;
			bool is_percent = false;

            // The ref outputs give the unmodified and current values; comparing them picks the
            // color and the Buffed or Debuffed particle.
            Card.GetValue(ref base_value, ref card_value, ref is_percent);

			Color card_value_color = DefaultValueColor;

            bool showBuffedValues = true;
            if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.cardUpgrade
                && Singleton<HeroManagementUI>.Instance.cardUpgrade.Card
                && Singleton<HeroManagementUI>.Instance.cardUpgrade.Card.CardButton == this)
            {
                // hide buffed colors when in upgrade view
                showBuffedValues = false;
            }

            // In the upgrade view the Buffed check is skipped entirely, so any existing Buffed
            // effect is left as it is. Debuffed is always checked.
            if (showBuffedValues)
            {
                if (card_value > base_value)
                {
                    CreateParticleEffect("Buffed");
                    card_value_color = BuffedValueColor;
                }
                else
                {
                    ShutdownParticleEffect("Buffed");
                }
            }

            if (card_value < base_value)
			{
                CreateParticleEffect("Debuffed");
				card_value_color = DebuffedValueColor;
			}
			else
			{
                ShutdownParticleEffect("Debuffed");
			}

            // Buff and debuff cards show BuffGroup text instead of a number. For example, BuffText
            // "Attack" with value 5 gives "Attack 5%" when is_percent is set, "Attack +5" when the
            // direction is Up, and "Attack -5" otherwise.
            if (Card.CardType == Card.ECardType.Buff || Card.CardType == Card.ECardType.DeBuff)
			{
				BuffGroup.alpha = 1;
				CardValueGroup.alpha = 0;

				if (BuffText)
				{
					if (is_percent)
					{
						BuffText.text = Card.BuffText + " " + card_value.ToString() + "%";
					}
                    else if (Card.BuffDirection == Card.EBuffDirection.Up)
					{
						BuffText.text = Card.BuffText + " +" + card_value.ToString();
					}
					else
					{
						BuffText.text = Card.BuffText + " -" + card_value.ToString();
					}
				}

				if (BuffDirection)
				{
					// BuffDirectionIcons is indexed by the BuffDirection enum value.
					BuffDirection.sprite = SingletonConfig<CardManager>.Instance.BuffDirectionIcons[(int)Card.BuffDirection];
				}

				if (ValueText)
				{
					ValueText.text = string.Empty;
				}
			}
			else
			{
				// Every other card type shows the plain value in its buff or debuff color, plus a
				// tinted type icon; the type icon is hidden when the card has none.
				BuffGroup.alpha = 0;
				CardValueGroup.alpha = 1;

				if (ValueText)
				{
					ValueText.text = card_value.ToString();

					if (DesaturationHelper)
					{
						DesaturationHelper.SetDefaultColor(ValueText, card_value_color);
					}
					else
					{
						ValueText.color = card_value_color;
					}
				}

				if (TypeIcon)
				{
					Sprite card_type_icon = Card.GetCardTypeIcon();
					if (card_type_icon)
					{
						TypeIcon.enabled = true;
						TypeIcon.sprite = Card.GetCardTypeIcon();

						if (DesaturationHelper)
						{
							DesaturationHelper.SetDefaultColor(TypeIcon, card_type_color);
						}
						else
						{
							TypeIcon.color = card_type_color;
						}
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
			DesaturationHelper.AddMissingDefaultStateItems();
		}
	}

	/// <summary>
	/// On the first call after SetCard, every child of StatusIcons is destroyed. It then adds one
	/// status icon per status sprite and one perk icon per sprite from GetAllPerkIcons, and records
	/// only the perk icons. Later calls just relight the perk icons by index, so they rely on the
	/// perk list keeping its length and order.
	/// </summary>
	private void CreatePerkIcons()
	{
		if (PerkIconInstances == null)
		{
			PerkIconInstances = new List<CardPerkUI>();
            foreach (Transform child in StatusIcons.transform)
            {
                Destroy(child.gameObject);
            }

            List<Sprite> status_icons = Card.GetStatusIcons();
            foreach (Sprite icon in status_icons)
            {
				GameObject perk_icon = Instantiate(StatusIconPrefab);
				perk_icon.transform.SetParent(StatusIcons.transform, false);
				// The status prefab is expected to carry its Image on its first child.
				Image status_image = perk_icon.transform.GetChild(0).GetComponent<Image>();
				if (status_image && icon)
				{
					status_image.sprite = icon;
				}
			}

			List<Sprite> all_icons = Card.GetAllPerkIcons();
			List<Sprite> perk_icons = Card.GetPerkIcons();

			for (int i = 0; i < all_icons.Count; i++)
			{
				Sprite perk_icon = all_icons[i];
				GameObject perk_icon_object = Instantiate(PerkIconPrefab);
				perk_icon_object.transform.SetParent(StatusIcons.transform, false);
				CardPerkUI card_perk = perk_icon_object.GetComponent<CardPerkUI>();
				card_perk.perkIcon.sprite = perk_icon;
				// Matches by sprite reference. For example, if all perks are [A,B,C] and the
				// active ones are [B], only the second icon is lit.
				card_perk.SetPerkIconActive(perk_icons.Contains(perk_icon));
                PerkIconInstances.Add(card_perk);
			}
		}
		else
		{
			List<Sprite> all_icons = Card.GetAllPerkIcons();
			List<Sprite> perk_icons = Card.GetPerkIcons();

			for (int i = 0; i < all_icons.Count; i++)
			{
				Sprite perk_icon = all_icons[i];
				PerkIconInstances[i].SetPerkIconActive(perk_icons.Contains(perk_icon));
			}
		}
	}

	/// <summary>
	/// Asks for the value at the last level of the current evolution (total levels minus one, as a
	/// zero-based level) and shows its base value.
	/// </summary>
	public void ShowMaxValueForCurrentEvoLevel()
	{
		int card_value = 0;
		int base_value = 0;
		bool is_percent = false;
        Card.GetValue(SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel) - 1, ref base_value, ref card_value, ref is_percent);
        ValueText.text = base_value.ToString();
	}

	void Update()
	{
        if (Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loading)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    // Load returns an enumerator that must be run as a coroutine. When
                    // GetReference already holds a sprite, it is shown at once with the fader at
                    // 1. The fade block below still resets the fader to 0 that frame if Icon's
                    // alpha is below 0.5.
                    var load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);
                    if (Card.OnDemandIconImage.GetReference() != null)
                    {
                        // image already loaded...
                        // let the load coroutine run it's course through the update loop, but use the sprite image now.
                        Singleton<Session>.Instance.StartCoroutine(load_coroutine);
                        Icon.sprite = Card.OnDemandIconImage.GetReference();
                        DesaturationHelper.SetDefaultColor(Icon, Color.white);
                        DesaturationHelper.UpdateAppearance();
                        PostLoadFader = 1.0f;
                    }
                    else
                    {
                        // need to load image, use a coroutine to set the sprite when the texture is ready
                        Singleton<Session>.Instance.StartCoroutine(LoadCardImageAndSetSprite(load_coroutine, Card));
                    }
                }
                // Marked Loaded as soon as the load is started, or when there is no image at all;
                // the sprite may still arrive later.
                cardImageLoadingState = LoadingState.Loaded;
            }

            // Effects are hidden while this card is being dragged by its owner's card UI, unless
            // the effect allows showing while dragging.
            bool show_dragging = false;
            if (Card.Owner && Card.Owner.CardUI)
            {
                show_dragging = Card.Owner.CardUI.DraggedCard == Card;
            }

            for (int i = 0; i < ParticlesFastList.Count; i++)
            {
                CardParticleItem particle_item = ParticlesFastList[i];
                if (particle_item.Instance)
                {
                    if (particle_item.CanShowWhileDragging)
                    {
                        particle_item.Instance.SetActive(true);
                    }
                    else
                    {
                        particle_item.Instance.SetActive(!show_dragging);
                    }
                }
            }

        }

        if (MasterGroup)
        {
            // The fader climbs by deltaTime times 12, about 1/12 s in total. At 60 fps it adds 0.2
            // per frame and reaches 1 in 5 frames. Alpha is the fader times DesiredCardAlpha, so a
            // fader of 0.4 with a desired alpha of 0.5 gives 0.2. While Icon's alpha is under 0.5,
            // MasterGroup.alpha is not touched here.
            if (Icon.color.a < 0.5f)
            {
                PostLoadFader = 0.0f;
            }
            else
            {
                if (FaceDownUntilLoaded)
                {
                    FaceDownUntilLoaded = false;
                    RotateTo(0.0f, 0.0f, false);
                }
                if (PostLoadFader < 1.0f)
                {
                    PostLoadFader += Time.deltaTime * 12.0f;
                    PostLoadFader = Mathf.Clamp01(PostLoadFader);
                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }
                else
                {
                    MasterGroup.alpha = PostLoadFader * DesiredCardAlpha;
                }
                if (LevelAndXPGroup)
                {
                    LevelAndXPGroup.alpha = MasterGroup.alpha;
                }
            }
        }

   }


    /// <summary>
    /// Desaturation moves toward DesaturateAmount when Desaturate is set or the button is not
    /// interactable, and toward 0 otherwise. Lerp with t = deltaTime × 10 (about 0.17 at 60 fps)
    /// gives an easing approach. None of this runs without a Button on this object.
    /// </summary>
    void LateUpdate()
    {
        if (DesaturationHelper)
        {
            Button button = GetComponent<Button>();
            if (button)
            {
                if (Desaturate || !button.interactable)
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, DesaturateAmount, Time.deltaTime * 10.0f));
                }
                else
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, 0.0f, Time.deltaTime * 10.0f));
                }
            }
        }

        // Control front/back face visibility
        if (MasterGroup && Back)
        {
            // Local y from 0 to just under 90 or just over 270 counts as the front. Anything
            // between, such as the 180 set by SetFaceDownUntilLoaded, shows Back and forces
            // MasterGroup.alpha to 0. Because this runs after Update, it overrides that frame's
            // fade alpha.
            float y_Rot = transform.eulerAngles.y;

            if (Mathf.Abs(y_Rot) < 90 || Mathf.Abs(y_Rot) > 270)
            {
                Back.SetActive(false);
            }
            else
            {
                MasterGroup.alpha = 0.0f;
                Back.SetActive(true);
            }
        }

        if (Card && AlertContainer && AlertBadge)
        {
            AlertBadge.SetActive(Card.IsNew);
        }
    }

    /// <summary>
    /// Used both as the tween duration and as the unit for RotateTo's delay, so a delay of 2 waits
    /// 1 second.
    /// </summary>
    public static readonly float FLIP_TIME = 0.5f;

    /// <summary>
    /// Tweens local y rotation with an easeOutBack overshoot, ignoring timescale. The optional flip
    /// sound is scheduled for the same delay.
    /// </summary>
    public void RotateTo(float angle, float delay = 0.0f, bool play_sound = false)
    {
        iTween.RotateTo(gameObject, iTween.Hash("rotation", new Vector3(0.0f, angle, 0.0f), "islocal", true, "easetype", iTween.EaseType.easeOutBack, "delay", delay * FLIP_TIME, "ignoretimescale", true, "time", FLIP_TIME));
        if (play_sound)
        {
            Invoke("PlayFlipSound", delay * FLIP_TIME);
        }
    }

    void PlayFlipSound()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_FLIP);
    }

    /// <summary>
    /// Snaps the rotation at once with no tween; Update flips the card back up once its image is
    /// visible.
    /// </summary>
    public void SetFaceDownUntilLoaded(bool face_down = true)
    {
        if (face_down)
        {
            transform.localRotation = Quaternion.AngleAxis(180.0f, Vector3.up);
            FaceDownUntilLoaded = true;
        }
        else
        {
            transform.localRotation = Quaternion.AngleAxis(0.0f, Vector3.up);
            FaceDownUntilLoaded = false;
        }
    }

    /// <summary>
    /// Rebinding the same card is a no-op, so no reload happens. The previous card's image is
    /// released only if it was Loaded, and the new one is loaded by Update next frame. card must
    /// not be null, and Card.CardButton is set back to this button, which the upgrade-view check in
    /// UpdateAppearance relies on.
    /// </summary>
    public void SetCard(Card card)
    {
        if (Card == card)
        {
            return;
        }

        PerkIconInstances = null;   // force recreation of perk icons

        if (Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loaded)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    Card.OnDemandIconImage.Unload();
                }
                cardImageLoadingState = LoadingState.Unloaded;
            }
        }

        cardImageLoadingState = LoadingState.Loading;
        Icon.sprite = null;
        Icon.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);

        Card = card;
        Card.CardButton = this;

        PerkActivator[] perkers = Card.GetComponents<PerkActivator>();
        bool perked = false;
        foreach (PerkActivator perk in perkers)
        {
            if (perk && perk.PerkedUp)
            {
                perked = true;
            }
        }
        // OnCardPerkedUp is called if any PerkActivator on the card reports PerkedUp.
        if (perked)
        {
            OnCardPerkedUp();
        }

        UpdateAppearance();

        List<GameObject> active_effects = card.GetActiveEffects();
        foreach (GameObject effect in active_effects)
        {
            var targeter = effect.GetComponent<CardTargeting>();
            // Active effects whose targeting component names a deck particle start that particle
            // here; null, empty or "None" are skipped.
            if (targeter && targeter.DeckEffectorParticles != null && targeter.DeckEffectorParticles != string.Empty && targeter.DeckEffectorParticles != "None")
            {
                CreateParticleEffect(targeter.DeckEffectorParticles);
            }
        }

        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
            // Every archetype that can equip the card overwrites the sprite, so the last match in
            // the list wins. The icon stays hidden when DontShowHeroIcon is set.
            foreach (var archetype in SingletonConfig<ArchetypeManager>.Instance.archetypes)
            {
                if (archetype.CanEquip(card))
                {
                    RequiresHeroIcon.sprite = archetype.archetypeIcon;
                    RequiresHeroIcon.gameObject.SetActive(!DontShowHeroIcon);
                }
            }
        }

    }

    /// <summary>
    /// Releases the image if it is Loaded or still waiting in Unloading. Setting Unloaded
    /// afterwards makes any pending UnloadCardImageNextFrame skip, so it is not released a second
    /// time.
    /// </summary>
    void OnDestroy()
    {
        if (Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loaded || cardImageLoadingState == LoadingState.Unloading)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    Card.OnDemandIconImage.Unload();
                }
            }
            cardImageLoadingState = LoadingState.Unloaded;
        }
    }

    /// <summary>
    /// Runs on the Session instance. The sprite is applied only if this button still exists and
    /// still shows the same card, so a card swapped in mid-load does not receive the old image.
    /// </summary>
    IEnumerator LoadCardImageAndSetSprite(IEnumerator load_coroutine, Card card)
    {
        yield return load_coroutine;

        if (this != null && Card == card && card.OnDemandIconImage.GetReference() != null)
        {
            Icon.sprite = card.OnDemandIconImage.GetReference();
            DesaturationHelper.SetDefaultColor(Icon, Color.white);
            DesaturationHelper.UpdateAppearance();
            PostLoadFader = 1.0f;
        }
    }

    public void DestroyPerkHighlight()
    {
        if (PerkHighlight != null)
        {
            Destroy(PerkHighlight);
        }
    }

    /// <summary>
    /// Turns on the particle system of every perked icon and locks the icons, so UpdateAppearance
    /// cannot relight them until HidePerked.
    /// </summary>
    public void ShowPerked()
    {
        CardPerkUI[] cards = StatusIcons.GetComponentsInChildren<CardPerkUI>();
        foreach (CardPerkUI card in cards)
        {
            if (card.IsPerked())
            {
                card.ps.gameObject.SetActive(true);
            }
        }
        LockedPerkIcons = true;
    }

    public void HidePerked()
    {
        CardPerkUI[] cards = StatusIcons.GetComponentsInChildren<CardPerkUI>();
        foreach (CardPerkUI card in cards)
        {
            if (card.IsPerked())
            {
                card.ps.gameObject.SetActive(false);
            }
        }
        LockedPerkIcons = false;
    }

    /// <summary>
    /// Returns null both for an unknown name and for a known slot with no live instance.
    /// </summary>
    private GameObject GetParticleEffectInstance(string name)
    {
        if (Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            return Particles[name].Instance;
        }
        return null;
    }

    public bool HasParticleEffect(string name)
    {
        return GetParticleEffectInstance(name) != null;
    }

    /// <summary>
    /// "Tap" plays the pick-up sound on every call. When persistent is true and the slot already
    /// holds an instance, nothing is created and null is returned. When persistent is false, a new
    /// instance is always created and stored, and the slot stops referring to any earlier one.
    /// Effects attach under ParticlePos if set, otherwise under this transform.
    /// </summary>
    public GameObject CreateParticleEffect(string name, bool persistent = true, bool use_slot_scale = true)
    {
        if (name == "Tap")
        {
            AudioSource.PlayClipAtPoint(PickUpSound, transform.position);
        }

        if (Particles.ContainsKey(name))
        {
            if (Particles[name].Instance == null || !persistent)
            {
                if (Particles[name].ParticlePrefab == null)
                {
                    Debug.LogError("Card particle " + name + " has no prefab set");
                }
                else
                {
                    // Targeting effects also set WantsToShowDeckEffect.
                    if (name == "Targeted" || name == "TargetedFriendly")
                    {
                        WantsToShowDeckEffect = true;
                    }

                    Particles[name].Instance = Instantiate(Particles[name].ParticlePrefab);

                    if (ParticlePos)
                    {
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
        GameObject effect = CreateParticleEffect(name, persistent);
        // The effect is reparented to the main canvas with its world position kept. The dictionary
        // slot is then cleared so that shutdown calls never touch it. A null result from
        // CreateParticleEffect is returned as is.
        if (effect == null)
        {
            return null;
        }
        effect.transform.SetParent(Game.Instance.MainCanvas.transform, true);
        if (Particles.ContainsKey(name))
        {
            Particles[name].Instance = null;
        }
        return effect;
    }

    /// <summary>
    /// If immediate is set, the instance is destroyed at once; otherwise it is handed to a
    /// ParticleSystemAutoDestroy, added if missing, to shut it down. Either way the slot is
    /// cleared, so the next CreateParticleEffect builds a fresh instance.
    /// </summary>
    public void ShutdownParticleEffect(string name, bool immediate = false)
    {
        if (Particles != null && Particles.ContainsKey(name) && Particles[name].Instance != null)
        {
            GameObject instance = Particles[name].Instance;
            if (instance)
            {
                if (immediate)
                {
                    Destroy(instance.gameObject);
                }
                else
                {
                    ParticleSystemAutoDestroy destroy_helper = instance.GetComponent<ParticleSystemAutoDestroy>();

                    if (destroy_helper == null)
                    {
                        destroy_helper = instance.AddComponent<ParticleSystemAutoDestroy>();
                        destroy_helper.ShutDown();
                    }
                    else
                    {
                        destroy_helper.ShutDown();
                    }
                }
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

	/// <summary>
	/// Inspector test hook that spawns the Targeted effect, which also sets WantsToShowDeckEffect.
	/// </summary>
	[AdvancedInspector.Inspect]
	public void Target()
	{
		CreateParticleEffect("Targeted");
	}
}
