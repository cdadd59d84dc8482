/*
 * Drives a combatant's floating battle HUD. Each LateUpdate reads the bound Combatant and the game
 * manager to fade the panel, place it under the performer on the UI canvas, animate the
 * limit-break, shield and turn-progress fills, toggle a weakness effect on faction-1 combatants,
 * and update the remaining-notch counter. Awake must run first: it creates the status list,
 * registers the Hidden animator state and attaches a CombatantLog that points back at this UI.
 * SetCardInPlay refreshes the action text, buff arrow and element icons, and SetTarget, ShowInfo
 * and HideInfo open or close the info box. HealthComponent writes the health bar fill, text and
 * preview colour on this object.
 */
using Onboarding;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CombatantUI : AnimationStateManager
{
    public UnityEngine.UI.Image ChargeBar;

    public TMPro.
    TextMeshProUGUI Speed;

    public UnityEngine.UI.Image SpeedIcon;

    public 
    TMPro.TextMeshProUGUI ActionText;

    public UnityEngine.UI.Image ActionBG;

    public UnityEngine.UI.Image HealthBarFill;

    public UnityEngine.UI.Image HealthBarShieldedFill;

    /// <summary>
    /// HealthComponent.Update sets this image's colour to clear every frame.
    /// </summary>
    public UnityEngine.UI.Image HealthBarPreviewFill;

    public UnityEngine.UI.Image HealthBarBG;

    public 
    TMPro.TextMeshProUGUI HealthBarText;

    public UnityEngine.UI.Image LimitBreakBarFill;

    public UnityEngine.UI.Image TurnProgress;

    public UnityEngine.UI.Image ShieldIcon;

    public UnityEngine.UI.Image ElementIcon;

    public UnityEngine.UI.Image ArrowIcon;

    public 
    TMPro.TextMeshProUGUI ShieldText;

    public UnityEngine.CanvasGroup ChargeUI;

    public UnityEngine.CanvasGroup MasterCanvas;

    public UnityEngine.UI.Image StatusStatusEffectType;

    public UnityEngine.CanvasGroup StatusEffectGroup;

    public 
    TMPro.TextMeshProUGUI AIInfo;

    public Combatant Combatant { get; set; }
    public CombatantLog Logger { get; set; }

    public bool StatusEffectsChanged;

    /// <summary>
    /// Only the entry at index notches - 2 is made opaque; every other entry gets alpha 0.
    /// </summary>
    public UnityEngine.CanvasGroup[] Notches;

    private float StatusEffectCycleTime = 2.0f;
    private float CurrStatusEffectTime;
    private int CurrStatusEffectIndex;

    private List<CardEffectBase> StatusEffects;

    /// <summary>
    /// Animator state id returned by RegisterState in Awake, which IsHidden compares against.
    /// </summary>
    private int HiddenStateID;

    public override void Awake()
    {
        base.Awake();

        StatusEffects = new List<CardEffectBase>();

        StatusEffectsChanged = true;
        Animator = GetComponent<Animator>();
        HiddenStateID = RegisterState("Base Layer.Hidden");

        // The panel starts invisible, and LateUpdate lerps it toward its target alpha.
        MasterCanvas.alpha = 0.0f;

        Logger = gameObject.AddComponent<CombatantLog>();
        // The log is added at runtime and given a back reference, so it can reach this HUD.
        Logger.UI = this;
    }

    private void Start()
    {
    }

    public UnityEngine.GameObject weaknessPrefab;
    /// <summary>
    /// At most one effect instance is kept; null means no weakness effect is currently showing.
    /// </summary>
    public ParticleSystemAutoDestroy weaknessInstance;

    public override void LateUpdate()
    {
        base.LateUpdate();

        // The weakness check runs only for faction 1, the value Faction.Prisoners holds.
        if (Combatant && Combatant.Faction == 1)
        {
            Boolean showWeak = false;

            var player = Game.Instance.GameManager.GetCombatantWhoIsPlayingCard();
            // Weak means the faction-0 combatant playing a card has a first element whose beaten
            // element equals this combatant's first element; later elements in either list are
            // ignored.
            if (player &&
                player.Faction == 0 &&
                player.Elements.Count > 0 &&
                Combatant.Elements.Count > 0 &&
                Combatant.GetElementBeatenBy(player.Elements[0]) == Combatant.Elements[0])
            {
                showWeak = true;
            }

            if (showWeak)
            {
                if (weaknessInstance == null)
                {
                    var newInstance = UnityEngine.Object.Instantiate(weaknessPrefab);
                    // Parenting with worldPositionStays false keeps the prefab's local layout, and
                    // sibling index 0 draws it behind the other ChargeUI children.
                    newInstance.transform.SetParent(ChargeUI.transform, false);
                    newInstance.transform.SetSiblingIndex(0);
                    weaknessInstance = newInstance.GetComponent<ParticleSystemAutoDestroy>();
                }
            }
            else
            {
                if (weaknessInstance != null)
                {
                    // The reference is dropped, so the next frame that shows weakness spawns a new
                    // instance.
                    weaknessInstance.ShutDown();
                    weaknessInstance = null;
                }
            }
        }

        if (LimitBreakBarFill && Combatant)
        {
            Boolean shouldPulse = false;
            float charge_percent = 0.0f;
            int over_charge = 0;
            // Only shouldPulse and the returned fill are used here; charge_percent and over_charge
            // are filled but ignored.
            float fill_amount = Combatant.GetLimitBreakCharge(ref shouldPulse, ref charge_percent,ref over_charge);
            
            // Pulsing and full bars ease toward the target at rate 10 per second (about 0.17 per
            // step at 60 fps); otherwise the fill snaps straight to the value.
            if (shouldPulse)
            {
                LimitBreakBarFill.fillAmount = Mathf.Lerp(LimitBreakBarFill.fillAmount, fill_amount, Time.deltaTime * 10.0f);
            }
            else if (fill_amount >= 1.0f)
            {
                LimitBreakBarFill.fillAmount = Mathf.Lerp(LimitBreakBarFill.fillAmount, fill_amount, Time.deltaTime * 10.0f);
            }
            else
            {
                LimitBreakBarFill.fillAmount = fill_amount;
            }
        }

        // The target alpha drops to 0 when no round is playing, when the performer is running,
        // when the letterbox is not fully off, or when an info box is open.
        float target_alpha = 1.0f;

        if (!Game.Instance.GameManager.IsPlayingRound())
            target_alpha = 0.0f;
        else if (Combatant && Combatant.Performer && Combatant.Performer.IsRunning())
            target_alpha = 0.0f;
        else if(Singleton<LetterBox>.Instance && !Singleton<LetterBox>.Instance.IsFullyOff())
            target_alpha = 0.0f;

        if (InfoBoxUI.Instance)
            target_alpha = 0.0f;

        // Unscaled time keeps the fade moving even when the time scale is zero.
        MasterCanvas.alpha = Mathf.Lerp(MasterCanvas.alpha, target_alpha, Time.unscaledDeltaTime * 10.0f);
        
        if (Game.Instance && Game.Instance.UICamera && Game.Instance.MainCamera && Combatant != null && Combatant.Performer != null)
        {
            var pos = transform.localPosition;
            var target_pos = Combatant.Performer.transform.position;
            // The height is flattened to 0, so the panel tracks the performer's ground position
            // rather than its pivot height.
            target_pos.y = 0.0f;
            if (Game.WorldPosToUI(target_pos, ref pos))
            {
                transform.localPosition = pos;
            }
            else
            {
                // When WorldPosToUI fails, the panel is hidden instantly this frame instead of
                // fading.
                MasterCanvas.alpha = target_alpha = 0.0f;
            }
        }

        if (GameCamera.IsActive() && GameCamera.IsDoingIntro())
        {
            // During the camera intro the panel is forced invisible, overriding the fade computed
            // above.
            MasterCanvas.alpha = target_alpha = 0.0f;
        }

        if (TurnProgress && Game.Instance.GameManager)
        {
            TurnProgress.fillAmount = Game.Instance.GameManager.RemainingNotchCharge;
        }

        if (SpeedIcon && Game.Instance.GameManager)
        {
            float percent = Game.Instance.GameManager.RemainingNotchCharge;
            // A charge of zero or less shows as a full icon. For example, 0 becomes 1, while 0.4
            // stays 0.4.
            if(percent <= 0.0f)
                percent = 1.0f;
            SpeedIcon.fillAmount = percent;
        }

        // Shield fill is CurrentHealth / TotalHealth clamped to 0..1, or 0 when TotalHealth is 0.
        // For example, 30/120 gives 0.25, eased at rate 5. Without a shield the fill eases to 0,
        // but the fill object is left active.
        if (Combatant && Combatant.CurrentShield)
        {
            HealthBarShieldedFill.gameObject.SetActive(true);
            ShieldIcon.gameObject.SetActive(true);
            float max = Combatant.CurrentShield.TotalHealth;
            float p = 0.0f;
            if (max > 0.0f)
                p = Mathf.Clamp01((float)Combatant.CurrentShield.CurrentHealth / max);
            HealthBarShieldedFill.fillAmount = Mathf.Lerp(HealthBarShieldedFill.fillAmount, p, Time.deltaTime * 5.0f);
        }
        else
        {
            HealthBarShieldedFill.fillAmount = Mathf.Lerp(HealthBarShieldedFill.fillAmount, 0.0f, Time.deltaTime * 5.0f);
            ShieldIcon.gameObject.SetActive(false);
        }
        
        if (Combatant)
        {
            int notches = 0;
            int current_notch = 0;
            Combatant.GetChargeNotches(ref notches, ref current_notch);

            for (int i = 0; i < Notches.Length; i++)
            {
                // For example, 4 notches shows Notches[2]; fewer than 2 notches shows none.
                Notches[i].alpha = i == notches - 2 ? 1: 0;
            }

            if (Speed)
            {
                HealthComponent health = Combatant.GetComponent<HealthComponent>();

                string sped_text = string.Empty;
                // Shows the notches still to go. For example, 5 total with 2 current shows "3". At
                // zero it shows "!" if a card is in play, otherwise "?".
                var delta = notches - current_notch;
                if (delta > 0)
                {
                    sped_text = delta.ToString();
                }
                else if (Combatant.CardInPlay)
                {
                    sped_text = "!";
                }
                else
                {
                    sped_text = "?";
                }

                // Resurrection overrides the counter with "?" and the localised waiting text.
                if (health && health.Resurrecting)
                {
                    ActionText.text = "HUD_WAITING_TO_RESURRECT".Localise();
                    sped_text = "?";
                }

                if (sped_text == "!")
                {
                    // The "!" pulses in scale between 1 and 1.4 on a sine of level time, one cycle
                    // about every 1.26 s.
                    Speed.transform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.4f, Mathf.Sin(Time.timeSinceLevelLoad * 5.0f) * 0.5f + 0.5f);
                }
                else
                {
                    // This comparison runs before Speed.text is replaced, so any new value pops to
                    // 1.6 and then eases back to 1 at rate 20.
                    if (sped_text != Speed.text)
                    {
                        Speed.transform.localScale = Vector3.one * 1.6f;
                    }

                    Speed.transform.localScale = Vector3.Lerp(Speed.transform.localScale, Vector3.one, Time.deltaTime * 20.0f);
                }

                Speed.text = sped_text;
            }
        }
    }
    

    /// <summary>
    /// Unlike ShowInfo, this opens the info box during a round even when one is already open, and
    /// it always sends the onboarding event.
    /// </summary>
    public void SetTarget()
    {
        if (Combatant)
            Game.Instance.ShowTargetingForCombatant(Combatant, false, null);
        if(Game.Instance.GameManager.IsPlayingRound())
            InfoBoxUI.Show(Combatant);

        SingletonConfig<OnboardingManager>.Instance.SendEvent("CombatantTapped");
    }

    public void ShowInfo()
    {
        if (Game.Instance.GameManager.IsPlayingRound())
        {
            // The info box opens only during a round, and only when no info box is already
            // showing.
            if (!InfoBoxUI.Instance)
                InfoBoxUI.Show(Combatant);
        }
    }
    public void HideInfo()
    {
        // This closes whichever info box is open, but only when a combatant is bound.
        if (Combatant && InfoBoxUI.Instance)
            InfoBoxUI.Instance.Close();
    }

    protected override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        Debug.Log("Combatant UI ("+Combatant.name+") State Changed " + GetStateName(prev_state) + " > " + GetStateName(new_state));
    }

    public bool IsHidden()
    {
        // Without an enabled Animator the HUD counts as hidden.
        if (Animator != null && Animator.enabled)
            return IsInState(HiddenStateID);
        return true;
    }

    public void SetCardInPlay(Card card)
    {
        // Combatants with no elements fall back to Neutral for the speed pip and element icon.
        Card.ECardElement element = Card.ECardElement.Neutral;

        if (Combatant && Combatant.Elements.Count > 0)
            element = Combatant.Elements[0];

        // The arrow is hidden first, so it shows only when the card's value differs from its
        // original.
        ArrowIcon.gameObject.SetActive(false);
        if (card)
        {
            ActionText.text = card.GetColouredTitle();

            //see if this card is now weakened or overpowered
            int current_value = 0;
            int original_value = 0;
            Boolean value_modified = false;
            card.GetValue(ref current_value, ref original_value, ref value_modified);

            // A value below its original (for example, 6 reduced to 4) shows
            // BuffDirectionIcons[0]; a value above it shows [1].
            if (original_value > current_value)
            {
                ArrowIcon.gameObject.SetActive(true);
                ArrowIcon.sprite = SingletonConfig<CardManager>.Instance.BuffDirectionIcons[0];
            }
            else if (original_value < current_value)
            {
                ArrowIcon.gameObject.SetActive(true);
                ArrowIcon.sprite = SingletonConfig<CardManager>.Instance.BuffDirectionIcons[1];
            }
        }
        else
        {
            ActionText.text = string.Empty;
        }

        // Element sprites are indexed by the element's integer value, so the ElementSprites order
        // must match the enum.
        SpeedIcon.sprite = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element].SpeedPip;
        ElementIcon.gameObject.SetActive(true);
        ElementIcon.sprite = SingletonConfig<CardManager>.Instance.GetCombatElementIcon(element);
    }

    public void OnBeginRound()
    {
    }
}
