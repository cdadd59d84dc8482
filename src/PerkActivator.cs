/*
 * Decides whether a card's perk fires. PerkUp rolls once, gated by onboarding flags (a second one
 * for Faction2 owners), against the base probability plus its increase and the card's
 * ModifyPerkChance effects; success latches PerkedUp and redraws the card button. ForcePerk sets
 * the same state without a roll. Awake resolves the chosen perk objects into IPerkable components
 * that ControlsPerk checks, and the level-up methods rescale the base probability.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AdvancedInspector;
using System.Collections.Generic;
using System;
using System.Linq;

[AddComponentMenu("Card/PerkActivator")]
[AdvancedInspector(InspectDefaultItems = true)]
public class PerkActivator : EvolutionTarget, ICardLevelUp
{
    [JsonProperty("probability")]
    public float Probability;

    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public Card.ECardEffect perkType;

    [AdvancedInspector.Restrict("RestrictPerk")]
    public List<GameObject> perks;

    [HideInInspector]
    public List<IPerkable> _perks;

    /// <summary>
    /// Supplies the inspector's allowed choices: child Perks, plus child HealthModifiers and
    /// Shields that report CanPerk, minus objects already listed by another PerkActivator on this
    /// object, so two activators never claim the same perk.
    /// </summary>
    List<GameObject> RestrictPerk()
    {

        Perk[] potentialPerks = GetComponentsInChildren<Perk>();
        HealthModifier[] potentialHealthModifiers = GetComponentsInChildren<HealthModifier>();
        Shield[] potentialShields = GetComponentsInChildren<Shield>();


        HashSet<GameObject> ch = new HashSet<GameObject>();

        foreach (Perk h in potentialPerks)
        {
            ch.Add(h.gameObject);
        }
        foreach (HealthModifier h in potentialHealthModifiers)
        {

            if (h.CanPerk())
            {
                ch.Add(h.gameObject);
            }
        }

        foreach (Shield s in potentialShields)
        {

            if (s.CanPerk())
            {

                ch.Add(s.gameObject);
            }
        }

        var all_perks_on_object = GetComponents<PerkActivator>();

        foreach (var perk_activator in all_perks_on_object)
        {
            if (perk_activator != this)
            {
                ch.RemoveWhere((x) => { return perk_activator.perks.Contains(x); });

            }
        }



        return ch.ToList();
    }


    public float ProbabilityIncrease;

    protected override void Awake()
    {
        base.Awake();

        _perks = new List<IPerkable>();

        // Each entry resolves to its Perk first, then HealthModifier, then Shield; an object with
        // none is dropped without a message, while null entries are logged and skipped.
        for (int i = 0; i < perks.Count; i++)
        {
            if(perks[i] == null)
            {
                Debug.LogError("Null perk in " + name + "",gameObject);
                continue;
            }

            var perk = perks[i].GetComponent<Perk>();
            if (perk) _perks.Add(perk);
            else
            {
                var mod = perks[i].GetComponent<HealthModifier>();
                if (mod != null) _perks.Add(mod);
                else
                {
                    var shield = perks[i].GetComponent<Shield>();
                    if (shield != null) _perks.Add(shield);
                }
            }
        }
    }




    /// <summary>
    /// For example, Probability 20 and ProbabilityIncrease 5 give 25, read as a percentage.
    /// </summary>
    public float CurrentProbability { get { return Probability + ProbabilityIncrease; } }

    



    public override string ToString()
    {
        return string.Format("{0}% {1}", CurrentProbability, perkType.ToString());
    }

    public string ActivationText
    {
        get
        {
            // Empty when there is no CardManager or hide list, or when this effect type is hidden;
            // otherwise the localised EFFECT_<TYPE>_ACTIVATE key.
            if (SingletonConfig<CardManager>.Instance != null && SingletonConfig<CardManager>.Instance.HideActivationText != null && !SingletonConfig<CardManager>.Instance.HideActivationText.Contains(perkType))
            {
                return string.Format("EFFECT_{0}_ACTIVATE", perkType.ToString().ToUpper()).Localise();
            }
            return string.Empty;
        }
    }





    bool _PerkedUp;
    public bool PerkedUp
    {
        get
        {
            return _PerkedUp;
        }
    }

    public bool NeedsToInformOfPerk
    {
        get;
        set;
    }

    public void PerkUp(Combatant owner)
    {

        // Once perked, later calls never reroll.
        if (!_PerkedUp)
        {

            Card cd = GetComponent<Card>();
            bool canPerk = true;


            if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowPerks") ||
            (owner.Faction == Combatant.EFaction.Faction2 && !SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowMonsterPerks"))
         )
            {
                canPerk = false;
            }

            if (canPerk)
            {

                // v is uniform in 0..100, so a probability of 25 plus a ModifyPerkChance total of
                // 10 fires when v is below 35, about a 35% chance; the level argument does not
                // change it.
                var v = UnityEngine.Random.value * 100.0f;
                var prob = GetProbability(cd ? cd.Level : 0);
                if (cd)
                {
                    float chance_increase = 0;
                    var mods = cd.GetActiveEffectsOfType<ModifyPerkChance>(true);
                    for (int i = 0; i < mods.Count; i++) chance_increase += mods[i].GetDirectedAmount();

                    prob += chance_increase;

                }

                _PerkedUp = v < prob;
                if (_PerkedUp) { NeedsToInformOfPerk = true; if (cd && cd.CardButton) { cd.CardButton.UpdateAppearance(true, false); } }
            }
        }
    }


    /// <summary>
    /// Silent sets the perk without raising NeedsToInformOfPerk; the card button is redrawn either
    /// way.
    /// </summary>
    public void ForcePerk(bool silent = false)
    {

        _PerkedUp = true;
        if (!silent) NeedsToInformOfPerk = true;

        Card cd = GetComponent<Card>();
        if (cd && cd.CardButton) { cd.CardButton.UpdateAppearance(true, false); }
    }



    int EvolutionProbability
    {
        get
        {
            // Truncates the percentage, so 37.8 becomes 37.
            return (int)CurrentProbability;
        }
    }
    public float GetProbability(int level)
    {
        return CurrentProbability;
    }
    [Newtonsoft.Json.JsonPropertyAttribute]
    public LevelUpData levelUpData;
    public void ComputeLevelValues(int evoLevel, int level)
    {
        // The base probability, truncated to int, is the base fed to the level computation, so
        // repeated calls build on the previous result.
        Probability = levelUpData.ComputeLevelValue(level, (int)Probability);
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        // Previews the level value from the truncated current probability without storing it,
        // unlike ComputeLevelValues.
        return levelUpData.ComputeLevelValue(level, EvolutionProbability).ToString();
    }

    public void AddPerk(IPerkable perk)
    {
        if (_perks != null)
            _perks.Add(perk);
    }

    public bool ControlsPerk(IPerkable perk)
    {
        bool result = false;
        if (_perks != null)
        {
            // An empty resolved list controls every perk; a null list, as before Awake runs,
            // controls none.
            if (_perks.Count == 0) return true;
            return _perks.Contains(perk);
        }
        return result;
    }
}
