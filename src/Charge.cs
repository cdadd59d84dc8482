/*
 * Provides a Counter that moves a raw value toward an end value and exposes it as a clamped 0–1
 * fraction, and the abstract Charge component that card charges derive from. Subclasses call
 * AddCharge, which scales the amount by active turn-speed effects, advances the counter and
 * informs registered IChargeNotify listeners. LateUpdate, UpdateValueFromCounter and OnApply send
 * OnFullyCharged to components on the same GameObject once Value reaches 1. Awake records
 * BaseEndValue, which the level-up methods and Extend use as their base.
 */
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine.Timeline;

[System.Serializable]
public class Counter
{
    public float StartValue;
    public float EndValue;
    public float CurrentValue;
    public Counter()
    {
    }
    /// <summary>
    /// Clamps after adding, so CurrentValue stays within 0..EndValue. For example, with EndValue 4
    /// and CurrentValue 3, Count(2) gives 5, which normalizes to 1.25 and clamps to 1, so
    /// CurrentValue becomes 4.
    /// </summary>
    public void Count(float d)
    {
        CurrentValue += d;
        NormalizedValue = Mathf.Clamp01(NormalizedValue);
    }

    public float NormalizedValue
    {
        get
        {
            // A zero end value reads as already full, and setting through it leaves CurrentValue
            // at 0.
            if (EndValue == 0.0f)
                return 1.0f;
            return CurrentValue / EndValue;
        }

        set
        {
            // Clamping before scaling keeps CurrentValue between 0 and EndValue; for example, 0.5
            // with EndValue 6 gives 3.
            value = Mathf.Clamp01(value);
            CurrentValue = value * EndValue;
        }
    }
}

public abstract class Charge : ConfigResource, ICardLevelUp
{
    /// <summary>
    /// Holds the charge progress; StartValue, EndValue and Value all forward to it.
    /// </summary>
    public Counter ChargeCounter = new Counter();

    /// <summary>
    /// The Value last seen by LateUpdate, kept so OnFullyCharged is sent only when the value
    /// changes.
    /// </summary>
    private float _CurrentValue;
    protected Card _Card;

    [JsonProperty]
    public LevelUpData levelUpData;

    /// <summary>
    /// Created on first registration, so it stays null when nobody listens.
    /// </summary>
    private List<IChargeNotify> NotifyCallbacks;

    public abstract string GetDurationTag();

    protected Charge()
    {

    }

    [Inspect]
    [JsonProperty("startValue")]
    public float StartValue
    {
        get
        {
            return ChargeCounter.StartValue;
        }

        set
        {
            ChargeCounter.StartValue = value;
        }
    }

    [Inspect]
    [JsonProperty("endValue")]
    public float EndValue
    {
        get
        {
            return ChargeCounter.EndValue;
        }

        set
        {
            ChargeCounter.EndValue = value;
        }
    }

    /// <summary>
    /// EndValue as configured, captured in Awake before any level-up or extension alters EndValue.
    /// </summary>
    public float BaseEndValue { get; set; }

    /// <summary>
    /// Editor hook that makes sure levelUpData exists for the level-up methods.
    /// </summary>
    private void OnValidate()
    {
        if (levelUpData == null)
        {
            levelUpData = new LevelUpData();
        }
    }

        /// <summary>
        /// Fraction of the way to EndValue, from 0 to 1; setting it rescales CurrentValue.
        /// </summary>
        public float Value
    {
        get
        {
            return ChargeCounter.NormalizedValue;
        }

        set
        {
            ChargeCounter.NormalizedValue = value;
        }
    }

    public void AddItemToNotify(IChargeNotify notify)
    {
        if (NotifyCallbacks == null)
        {
            NotifyCallbacks = new List<IChargeNotify>();
        }

        NotifyCallbacks.Add(notify);
    }

    /// <summary>
    /// Nothing is added while the owning card is disabled. Otherwise d is multiplied by the
    /// combined factor of active TurnSpeedModifier effects on this object that do not use notches;
    /// for example, d 1 with a factor of 0.5 adds 0.5. Listeners are told even when d is 0.
    /// </summary>
    public void AddCharge(float d)
    {
        if (_Card && _Card.IsDisabled())
        {
            return;
        }

        EffectTarget EffectContainer = GetComponent<EffectTarget>();
        if (EffectContainer != null)
        {
            List<TurnSpeedModifier> Effects = EffectContainer.GetActiveEffectsOfType<TurnSpeedModifier>(false);
            List<TurnSpeedModifier> NotchEffect = new List<TurnSpeedModifier>();
            for(int i = 0; i < Effects.Count; i++)
            {
                TurnSpeedModifier Effect = Effects[i];
                if (Effect != null && !Effect.UseNotches)
                {
                    NotchEffect.Add(Effect);
                }
            }

            d *= TurnSpeedModifier.GetCombinedFactor(NotchEffect);
        }
        ChargeCounter.Count(d);

        // Base charges always report the addition as effective; FlurryCharge overrides this.
        SendNotificationToCallbacks(true);
    }

    protected virtual void SendNotificationToCallbacks(bool effective)
    {
        if (NotifyCallbacks != null)
        {
            for (int i = 0; i < NotifyCallbacks.Count; i++)
            {
                NotifyCallbacks[i].OnChargeAdded(this, effective);
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Starts the counter at StartValue and takes the snapshot now, so a charge that starts
        // full does not send OnFullyCharged from LateUpdate.
        ChargeCounter.CurrentValue = ChargeCounter.StartValue;
        _CurrentValue = ChargeCounter.NormalizedValue;
        BaseEndValue = EndValue;
        _Card = GetComponent<Card>();
    }

    /// <summary>
    /// Resyncs the snapshot after the counter was changed directly and sends OnFullyCharged at once
    /// if full. LateUpdate then does not send it a second time for the same change.
    /// </summary>
    public void UpdateValueFromCounter()
    {
        _CurrentValue = ChargeCounter.NormalizedValue;

        if (Value >= 1.0f)
        {
            SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Sends OnFullyCharged only on a frame where Value changed and is at least 1; a charge that
    /// stays full does not resend it.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if (_CurrentValue != Value)
        {
            if (Value >= 1.0f)
            {
                SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
            }

            _CurrentValue = Value;
        }
    }

    /// <summary>
    /// For example, Value 0.5 with EndValue 4 gives "2.0/4.0".
    /// </summary>
    public override string ToString()
    {
        return (Value * EndValue).ToString("F1") + "/" + EndValue.ToString("F1");
    }

    /// <summary>
    /// Recomputes EndValue from BaseEndValue rather than the current EndValue, so repeated calls do
    /// not compound. The global base value for the category is added first, and it stays 0 when
    /// Globals is unavailable.
    /// </summary>
    public void ComputeLevelValues(int evoLevel, int level)
    {
        float ep = BaseEndValue;

        Globals g = Globals.GetGlobals();
        int baseValue = 0;
        if (g != null)
        {
            g.GetBaseIntValue(levelUpData.Category, ref baseValue);
        }

        ep = levelUpData.ComputeLevelValue(level, ep + baseValue);
        EndValue = ep;
    }

    /// <summary>
    /// Unlike ComputeLevelValues, this starts from the current EndValue, and it puts the result
    /// into the localised duration tag's format placeholder.
    /// </summary>
    public string GetLevelValueDescription(int evoLevel, int level)
    {
        Globals g = Globals.GetGlobals();
        int baseValue = 0;
        if (g != null)
        {
            g.GetBaseIntValue(levelUpData.Category, ref baseValue);
        }

        return string.Format(GetDurationTag().Localise(), levelUpData.ComputeLevelValue(level, EndValue +  + baseValue).ToString());
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    /// <summary>
    /// Grows EndValue by a fraction of the base; for example, BaseEndValue 3 and f 0.5 add 1.5 on
    /// each call. CurrentValue is unchanged, so Value drops.
    /// </summary>
    public void Extend(float f)
    {
        EndValue += BaseEndValue * f;
    }

    /// <summary>
    /// Only NotchCharge instances react. The values of matching ModifyChargeDuration effects are
    /// added to EndValue: target-mode effects from the target, then caster-mode effects from the
    /// caster.
    /// </summary>
    public void OnApply(Combatant caster, GameObject target, CardEffectBase effect)
    {
        if (this as NotchCharge == null)
        {
            return;
        }

        Combatant _target = target.GetComponent<Combatant>();
        if (_target)
        {
            List<ModifyChargeDuration> targetModChargeDurration = _target.GetActiveEffectsOfType<ModifyChargeDuration>(true);

            for (int notch = 0; notch < targetModChargeDurration.Count; notch++)
            {
                if (targetModChargeDurration[notch].Mode == ModifyChargeDuration.EMode.Target && targetModChargeDurration[notch].Match(effect))
                {
                    EndValue += targetModChargeDurration[notch].Value;
                }
            }
        }

        if (caster)
        {
            List<ModifyChargeDuration> modChargeDurration = caster.GetActiveEffectsOfType<ModifyChargeDuration>(true);
            for (int notch = 0; notch < modChargeDurration.Count; notch++)
            {
                if (modChargeDurration[notch].Mode == ModifyChargeDuration.EMode.Caster && modChargeDurration[notch].Match(effect))
                {
                    EndValue += modChargeDurration[notch].Value;
                }
            }
        }


        // Clamps at zero. An EndValue of 0 makes Value read 1, so the check below then reports
        // full immediately.
        if (EndValue < 0.0f)
        {
            EndValue = 0.0f;
        }

        if (Value >= 1.0f)
        {
                SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
        }
    }
}
