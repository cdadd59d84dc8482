/*
 * Inspector data for a UI card: title, type, rarity, perk and icon, using enums nested here that
 * are separate types from the Card enums.
 */
using UnityEngine;

public class UICardData : MonoBehaviour
{
    public enum EPerkType
    {
        None,
        HealthBoost,
        BreakShield,
        Startle
    }

    public enum ECardRarity
    {
        OneStar,
        TwoStar,
        ThreeStar
    }

    public enum ECardType
    {
        Basic,
        Trait,
        Earth,
        Fire
    }

    public string Title;
    public ECardType CardType;
    public ECardRarity CardRarity;
    public EPerkType CardPerk;
    public Sprite IconImage;
}
