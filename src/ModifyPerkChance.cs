/*
 * Effect that forces perks on or off: GetDirectedAmount returns 100 for AlwaysPerk and -100 for
 * NeverPerk, and the level description shows that number. It implements ICardLevelUp directly and
 * exposes levelUpData. ComputeLevelValues stores nothing, so the level never changes its result.
 */
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Perk Chance")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyPerkChance : CardEffectBase, ICardLevelUp
{
    public enum EMode
    {
        AlwaysPerk,
        NeverPerk,
    }

    [JsonProperty("mode")]
    public EMode Mode;

    public LevelUpData levelUpData;

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        return GetDirectedAmount().ToString();
    }

    protected override void Awake()
    {
        base.Awake();
    }

    public void ComputeLevelValues(int evoLevel, int level)
    {
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    public int GetDirectedAmount()
    {
        if (Mode == EMode.AlwaysPerk)
        {
            return 100;
        }
        else
        {
            return -100;
        }
    }
}
