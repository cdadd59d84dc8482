/*
 * Damage effect whose amount is a percentage of another number: the caster's max HP, the target's
 * max HP, or a base DealDamage effect's damage. That number is captured into CachedAmount when the
 * card is used, at apply time for target max HP, or by LockInCachedValue. LockInCachedValue also
 * gathers matching dealing scalers and card stat modifiers into BuffFactor and BuffAbsolute. After
 * locking against a base effect the link is dropped, and later base damage changes arrive through
 * NotifyOfDamageChange. DirectedValue turns Amount and Percentage into a negative damage value.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

//Implements the Explode Foe card effect
public class DealBaseDamagePercentage : DealDamageBase, ICardLevelUp
{
    /// <summary>
    /// While set, this is the live source of Amount; LockInCachedValue clears it after copying its
    /// buffed value.
    /// </summary>
    [Inspect("IsBaseEffectPercentage")]
    public DealDamage BaseDamage;

    /// <summary>
    /// Set from level data by ComputeLevelValues; 50 means half of Amount.
    /// </summary>
    [HideInInspector]
    public float Percentage;

    [Newtonsoft.Json.JsonProperty("percentageOf")]
    public EPercentageType PercentageOf;
    /// <summary>
    /// Hidden serialised value that Amount returns once BaseDamage is unset.
    /// </summary>
    [UnityEngine.SerializeField]
    [UnityEngine.HideInInspector]
    int CachedAmount = 0;

    private bool IsBaseEffectPercentage() { return PercentageOf == EPercentageType.BaseEffect; }

    public override void OnValidate()
    {
        base.OnValidate();
    }

    /// <summary>
    /// Takes a snapshot when the card is used, either caster max HP or base damage. TargetMaxHP
    /// waits for OnApply, where the target is known.
    /// </summary>
    public override void OnCardUsed()
    {
        if (this.PercentageOf == EPercentageType.CasterMaxHp)
        {
            //IF I'm bad at life, my max HP will be weaker than if I'm good at life!
            if (Owner)
            {
                HealthComponent hc = Owner.GetComponent<HealthComponent>();
                if (hc)
                {
                    CachedAmount = hc.MaxHealth;
                }
            }
        }
        else if (PercentageOf == EPercentageType.BaseEffect)
        {
            if (BaseDamage != null)
            {
                CachedAmount = BaseDamage.Damage;
            }
            else
            {
                string error = "DealBaseDamagePercentage is missing a base damage: " + name;
                if (this.transform.parent != null)
                {
                    error = error + " (parent: " + this.transform.parent.name + ")";
                }
                Debug.LogError(error);
            }
        }
    }

    /// <summary>
    /// For target max HP, buffs and that target's max HP are locked in before the base apply runs.
    /// </summary>
    public override void OnApply(GameObject target)
    {
        if (PercentageOf == EPercentageType.TargetMaxHP)
        {
            HealthComponent hc = target.GetComponent<HealthComponent>();
            if (hc)
            {
                LockInCachedValue(hc.MaxHealth);
            }
        }

        base.OnApply(target);
    }

    /// <summary>
    /// The parameterless overload may overwrite CachedAmount, so the given amount is stored
    /// afterwards and wins.
    /// </summary>
    public void LockInCachedValue(int amount)
    {
        LockInCachedValue();
        CachedAmount = amount;
    }

    public void LockInCachedValue()
    {
        // This is a working copy of this effect's tags. For a base-effect percentage, the base's
        // own tags are removed, so only tags unique to this effect select card buffs.
        List<string> modifiers = new List<string>();
        modifiers.AddRange(ModifierTypes);

        List<HealthModificationScaler> modifiersActive = new List<HealthModificationScaler>();
        List<CardStatsModifier> cardStatsModifiersActive = new List<CardStatsModifier>();

        if (PercentageOf == EPercentageType.CasterMaxHp)
        {
            //IF I'm bad at life, my max HP will be weaker than if I'm good at life!
            if (Owner)
            {
                HealthComponent hc = Owner.GetComponent<HealthComponent>();
                if (hc)
                {
                    CachedAmount = hc.MaxHealth;
                }
            }
        }
        else if (PercentageOf == EPercentageType.BaseEffect)
        {
            if (BaseDamage != null)
            {
                // The value is negated, so a BuffedValue of -40 caches 40.
                CachedAmount = -BaseDamage.BuffedValue;
                AdditionalModifiers = BaseDamage.AdditionalModifiers;
                modifiers.RemoveAll(x => BaseDamage.ModifierTypes.Contains(x));
                // After this effect registers for damage-change notifications, the reference is
                // cleared. Amount then reads CachedAmount, and later calls skip this branch.
                BaseDamage.AddItemToNotifyOfDamageChange(this);
                BaseDamage = null;
            }
        }


        // Caster buffs are skipped for base-effect percentages; only the card buffs below are
        // gathered.
        if (PercentageOf != EPercentageType.BaseEffect)
        {
            if (Owner)
            {
                List<HealthModificationScaler> modifiers_on_caster = Owner.GetActiveEffectsOfType<HealthModificationScaler>(true);
                List<CardStatsModifier> cardStatsModifiers_on_caster = Owner.GetActiveEffectsOfType<CardStatsModifier>(true);

                foreach (HealthModificationScaler hms in modifiers_on_caster)
                {
                    // Scalers with no tags never count, and only those in the dealing direction
                    // apply.
                    if (hms.ModifierTypes.Count > 0 && hms.Match(modifiers) && hms.Direction == HealthModificationScaler.ModifierDirection.Dealing)
                    {
                        modifiersActive.Add(hms);
                    }
                }
                foreach (CardStatsModifier csm in cardStatsModifiers_on_caster)
                {
                    if (csm.ModifierTypes.Count > 0 && csm.Match(modifiers))
                    {
                        cardStatsModifiersActive.Add(csm);
                    }
                }
            }
        }
        if (this.Card)
        {
            List<HealthModificationScaler> modifiers_on_card = this.Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
            List<CardStatsModifier> cardStatsModifiers_on_card = this.Card.GetActiveEffectsOfType<CardStatsModifier>(true);

            foreach (HealthModificationScaler hms in modifiers_on_card)
            {
                if (hms.ModifierTypes.Count > 0 && hms.Match(modifiers) && hms.Direction == HealthModificationScaler.ModifierDirection.Dealing)
                {
                    modifiersActive.Add(hms);
                }
            }
            foreach (CardStatsModifier csm in cardStatsModifiers_on_card)
            {
                if (csm.ModifierTypes.Count > 0 && csm.Match(modifiers))
                {
                    cardStatsModifiersActive.Add(csm);
                }
            }
        }

        // Factors multiply and absolute values add across both kinds; combined factors of 1.2 and
        // 1.5 give a BuffFactor of 1.8.
        BuffFactor = HealthModificationScaler.GetCombinedFactor(modifiersActive) * CardStatsModifier.GetCombinedFactor(cardStatsModifiersActive);
        BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(modifiersActive) + CardStatsModifier.GetCombinedAbsoluteValue(cardStatsModifiersActive);
    }

    //separate out damage change
    public void NotifyOfDamageChange(float factor)
    {
        // Rescales the locked amount to the nearest integer, so 40 with factor 1.25 becomes 50.
        CachedAmount = (int)Mathf.Round((float)CachedAmount * factor);
    }

    int Amount
    {
        get
        {
            // While BaseDamage is set, its current Damage is read live; after locking, the cached
            // copy is used.
            if (BaseDamage)
            {
                return BaseDamage.Damage;
            }
            return CachedAmount;
        }
    }

    public override int DirectedValue
    {
        get
        {
            // A negative result means damage: an Amount of 200 at Percentage 25 gives -50.
            int v = -Mathf.RoundToInt(Amount * Percentage * 0.01f);
            return v;
        }
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        string info = base.GetEffectInfoValue(evoLevel, level, ignore_buffs);

        return info + "%";
    }

    /// <summary>
    /// Preview uses the current Amount, so it changes with whatever is linked or captured now.
    /// </summary>
    public override int GetValue(int evoLevel, int level)
    {
        int value = levelUpData.ComputeLevelValueWithoutEvo(level);
        // The percentage is the one of the given level; the evo level is not used here.
        return -Mathf.RoundToInt(Amount * value * 0.01f);
    }

    /// <summary>
    /// Only the level matters here; evoLevel is ignored.
    /// </summary>
    public void ComputeLevelValues(int evoLevel, int level)
    {
        Percentage = levelUpData.ComputeLevelValueWithoutEvo(level);
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        return string.Format("{0}%", levelUpData.ComputeLevelValueWithoutEvo(level).ToString());
    }

    public LevelUpData GetData()
    {
        return levelUpData.levelUpData;
    }
}
