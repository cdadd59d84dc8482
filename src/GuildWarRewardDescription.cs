/*
 * Fills one numbered row of a reward list with an alternating background colour, a localised
 * description and a small reward icon. Populate sets the visuals and calls GetRewardDescription.
 * That method picks a localisation key from the reward's container type, then from the resource
 * type for basic rewards or the rarity for cards. It then formats the quantity into the key's
 * text. Combinations with no key yield an empty description.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarRewardDescription : MonoBehaviour
{
    public TextMeshProUGUI numberText;
    public TextMeshProUGUI descriptionText;
    public Transform iconPosition;
    public Image bg;
    public Color evenNumberColor;
    public Color oddNumberColor;

    /// <summary>
    /// Rows 0, 2 and 4 use evenNumberColor and rows 1, 3 and 5 use oddNumberColor. In C#, -1 % 2 is
    /// -1, so odd negative numbers also take the odd colour.
    /// </summary>
    public void Populate(int number, RewardContainer reward)
    {
        if (number % 2 == 0)
        {
            bg.color = evenNumberColor;
        }
        else
        {
            bg.color = oddNumberColor;
        }

        numberText.text = number.ToString();
        descriptionText.text = GetRewardDescription(reward);

        // The icon is parented to iconPosition keeping its local values, then shrunk to 90% and
        // moved 12 units down.
        GameObject rewardGO = reward.CreateRewardGO(true, false);
        rewardGO.transform.SetParent(iconPosition, false);
        rewardGO.transform.localScale = new Vector3(0.9f, 0.9f, 1);
        rewardGO.transform.localPosition = new Vector3(0, -12, 0);
        //Turn off BG and quantity if reward
        RewardUI rewardUI = rewardGO.GetComponent<RewardUI>();
        // When the icon carries RewardUI, its background and quantity label are hidden; the
        // quantity is already formatted into the description text.
        if (rewardUI)
        {
            rewardUI.BG.gameObject.SetActive(false);
            rewardUI.quantity.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns either a formatted localised string or string.Empty.
    /// </summary>
    private string GetRewardDescription(RewardContainer reward)
    {
        string resultString = string.Empty;

        switch (reward.type)
        {
            case RewardContainerType.Reward:
                switch (reward.basicReward.rewardType)
            {
                case Reward.RewardType.Gold:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_10");
                        break;
                    case Reward.RewardType.Gems:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_11");
                        break;
                    case Reward.RewardType.CraftingMaterial:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_12");
                        break;
                    case Reward.RewardType.RaidKey:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_13");
                        break;
                    case Reward.RewardType.DungeonKey:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_14");
                        break;
                    default:
                        break;
                }
                // Basic rewards scale the shown amount: quantity 3 with baseAmountOffset 100
                // formats as 300. They return here, so the final formatting with the plain
                // quantity is reached only by the other types.
                if (!resultString.Equals(string.Empty))
                {
                    return string.Format(resultString, reward.quantity * reward.basicReward.baseAmountOffset);
                }
                // An unmatched resource type leaves the string empty, so the method ends by
                // returning empty.
                break;
            case RewardContainerType.Card:
                // Cards use the same keys as on-demand cards, so both show the same text for the
                // same rarity.
                switch (reward.card.CardRarity)
                {
                    case Card.ECardRarity.SuperRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_01");
                        break;
                    case Card.ECardRarity.Rare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_02");
                        break;
                    case Card.ECardRarity.Uncommon:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_03");
                        break;
                    case Card.ECardRarity.SSRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_15");
                        break;
                    default:
                        break;
                }
                break;
            case RewardContainerType.FeederCard:
                // Feeder cards have no SSRare key, so that rarity gives an empty description.
                switch (reward.feederCard.rarity)
            {
                case Card.ECardRarity.SuperRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_07");
                        break;
                    case Card.ECardRarity.Rare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_08");
                        break;
                    case Card.ECardRarity.Uncommon:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_09");
                        break;
                    default:
                        break;
                }
                break;
            case RewardContainerType.OnDemandCard:
                // The rarity is read from the loaded reference, so an on-demand card must already
                // be loaded; otherwise an error is logged and the description is empty.
                if (!reward.onDemandCard.IsLoaded)
                {
                    Debug.LogError("GuildWarRewardDescription - On demand card not loaded");
                    return string.Empty;
                }
                Card cardScript = reward.onDemandCard.GetReference().GetComponent<Card>();
                switch (cardScript.CardRarity)
                {
                    case Card.ECardRarity.SuperRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_01");
                        break;
                    case Card.ECardRarity.Rare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_02");
                        break;
                    case Card.ECardRarity.Uncommon:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_03");
                        break;
                    case Card.ECardRarity.SSRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_15");
                        break;
                    default:
                        break;
                }
                break;
            case RewardContainerType.Wildcard:
                switch (reward.wildcard.rarity)
                {
                    case Card.ECardRarity.SuperRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_04");
                        break;
                    case Card.ECardRarity.Rare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_05");
                        break;
                    case Card.ECardRarity.Uncommon:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_06");
                        break;
                    case Card.ECardRarity.SSRare:
                        resultString = StringExtension.Localise("GW_REWARD_WHEEL_16");
                        break;
                    default:
                        break;
                }
                break;
            default:
                break;
        }
        
        // Every non-basic type formats the raw quantity into {0}.
        if (!resultString.Equals(string.Empty))
        {
            return string.Format(resultString, reward.quantity);
        }
        return string.Empty;
    }
}
