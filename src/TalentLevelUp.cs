/*
 * Describes how a talent's level is derived: from the archetype in UseArchetypeLevel mode, or from
 * one chosen ability in UseAbilityLevel mode, with beginUnlocked adding one. Match tells callers
 * which source applies, and the Should methods let the inspector show only one of the effect,
 * charge or randomiser targets at a time.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/TalentLevelUp")]
public class TalentLevelUp : MonoBehaviour
{
    public enum Mode
    {
        UseAbilityLevel,
        UseArchetypeLevel,
    }

    public Mode mode;

    [SerializeField]
    [Inspect("UseAbilityLevel")]
    private ArchetypeAbility ability;

    [Inspect("ShouldShowEffect")]
    public CardEffectBase effectToLevelUp;

    [Inspect("ShouldShowCharge")]
    public Charge chargeToLevelUp;

    [Inspect("ShouldShowRandomiser")]
    public PerkRandomiser randomiserToLevelUp;

    public bool hideUpgradeInfo;
    public string upgradeInfoOverride;

    [SerializeField]
    [Inspect]
    private bool beginUnlocked;

    private bool UseAbilityLevel()
    {
        return mode == Mode.UseAbilityLevel;
    }

    private bool ShouldShowEffect()
    {
        return chargeToLevelUp == null && randomiserToLevelUp == null;
    }

    private bool ShouldShowCharge()
    {
        return effectToLevelUp == null && randomiserToLevelUp == null;
    }

    private bool ShouldShowRandomiser()
    {
        return effectToLevelUp == null && chargeToLevelUp == null;
    }

    public bool BeginUnlocked
    {
        get { return beginUnlocked; }
    }


    public bool IsActive { get; set; }

    public int GetDesiredLevel(Archetype a)
    {
        // With beginUnlocked, an archetype at level 3 yields 4; a missing archetype or the wrong
        // mode yields 0, and the wrong mode also logs an error.
        int offset = beginUnlocked ? 1 : 0;

        if (mode == Mode.UseArchetypeLevel)
        {
            if(a)
            {
                return a.Level + offset;
            }
        }
        else
        {
            Debug.LogError("Trying to get level using wrong thing");
        }
        return 0;


    }

    public int GetDesiredLevel(ArchetypeAbility a)
    {
        int offset = beginUnlocked ? 1 : 0;


        if (mode == Mode.UseAbilityLevel)
        {
            if (a)
            {
                return a.Level + offset;
            }
        }
        else
        {
            Debug.LogError("Trying to get level using wrong thing");
        }
        return 0;
    }



    public bool Match(Archetype a)
    {
        return mode == Mode.UseArchetypeLevel;
    }

    public bool Match(ArchetypeAbility a)
    {
        // Ability mode matches only when both abilities exist and share an Id; archetype mode
        // matches any archetype, even null.
        return mode == Mode.UseAbilityLevel && ability && a && ability.Id == a.Id;
    }
}
