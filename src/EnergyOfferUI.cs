/*
 * Displays an offer to buy campaign or arena keys. Setting Offer fills the icon, amount, bonus and
 * price texts. Initialise sets the texts that depend on whether the offer was opened from a
 * battle. Update redraws the refill countdown and the price colour each frame. Start ties the ui
 * root to the shop not being in its ShopOpen state and the description to having text, then wires
 * the dismiss and buy buttons. Offer has to be set before Initialise and before the first Update,
 * because both read the offer field.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class EnergyOfferUI : MonoBehaviour
{
    public GameObject ui;
    public Button dismissButton;
    public TextMeshProUGUI description;
    public TextMeshProUGUI newKeysText;
    public TextMeshProUGUI newKeysAmount;
    public Image keysIcon;
    public GameObject bonusRewardContainer;
    public TextMeshProUGUI bonusRewardAmount;
    public TextMeshProUGUI price;
    public Button buyButton;

    public Color enoughCurrencyColor;
    public Color notEnoughCurrencyColor;

    private bool openFromBattle = false;
    private ActivationController activation = new ActivationController();

    public EnergyOffer Offer
    {
        get
        {
            return offer;
        }

        set
        {
            offer = value;
            // Any type other than the two handled cases falls back to the DungeonKey icon.
            var rewardType = Reward.RewardType.DungeonKey;
            switch (offer.type)
            {
                case EnergyType.CampaignKey:
                    rewardType = Reward.RewardType.DungeonKey;
                    break;
                case EnergyType.ArenaKey:
                    rewardType = Reward.RewardType.PitKey;
                    break;
            }
            // The prefab's icon is kept when no small icon is configured for the reward type.
            if (SingletonConfig<Globals>.Instance.rewardSmallIcons[((int)rewardType)] != null)
            {
                keysIcon.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[((int)rewardType)];
            }
            newKeysAmount.text = string.Format("+{0}", offer.amount);
            // The setter only ever deactivates the bonus container, so a later offer with a bonus
            // does not reactivate it.
            if(offer.bonusReward == null)
            {
                bonusRewardContainer.SetActive(false);
            }
            else
            {
                bonusRewardAmount.text = string.Format("+{0}", offer.bonusReward.baseAmountOffset);
            }
            price.text = string.Format("{0}", offer.cost);
        }
    }

    EnergyOffer offer;

    void Start()
    {
        activation.Add(ui, () => (Singleton<ShopUI>.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen"), false);
        activation.Add(description.gameObject, () => !description.text.Equals(string.Empty), false);
        // Listeners are cleared first so they do not stack if Start runs on a reused object.
        dismissButton.onClick.RemoveAllListeners();
        dismissButton.onClick.AddListener(() =>
        {
            Destroy(gameObject);
        });

        buyButton.onClick.RemoveAllListeners();
        buyButton.onClick.AddListener(() =>
        {
            // The window closes only when BuyStamina reports success, so a failed purchase leaves
            // the offer on screen.
            if (Singleton<Session>.Instance.Player.BuyStamina(Offer))
            {
                Destroy(gameObject);
            }
        });
    }

    /// <summary>
    /// from_battle picks both the "not enough keys" prefix in the description and which batch title
    /// text is shown.
    /// </summary>
    public void Initialise(bool from_battle)
    {
        openFromBattle = from_battle;
        description.text = GetUpdatedDescription();
        newKeysText.text = openFromBattle ? StringExtension.Localise("CAMPAIGN_NEW_BATCH") : StringExtension.Localise("CAMPAIGN_NEW_BATCH_ALT");
    }

    private string GetUpdatedDescription()
    {
        string stamina_needed = string.Empty;
        if (openFromBattle)
        {
            stamina_needed = stamina_needed + StringExtension.Localise("CAMPAIGN_NOT_ENOUGH_KEYS") + " ";
        }

        int remaining = 0;
        int energyToFullSets = 0;
        int spr = 0;

        switch (offer.type)
        {
            case EnergyType.CampaignKey:
                {
                    // remaining is the wait for the next single point, shown as the first
                    // countdown.
                    remaining = Singleton<Session>.Instance.Player.SecondsToMoreStamina;
                    energyToFullSets = Singleton<Session>.Instance.Player.MaxStamina - Singleton<Session>.Instance.Player.Stamina;
                    // A stamina value above the maximum is clamped so it counts as full rather
                    // than negative.
                    energyToFullSets = energyToFullSets > 0 ? energyToFullSets : 0;
                    // Time to full is the wait for the next point plus one refill period per
                    // missing point after it; for 10s left, 60s per point and 3 missing, 130s.
                    spr = Singleton<Session>.Instance.Player.SecondsToMoreStamina + Singleton<Session>.Instance.Player.staminaPointRefillTime * (energyToFullSets - 1);
                }
                break;
            case EnergyType.ArenaKey:
                {
                    remaining = SingletonConfig<Arena>.Instance.SecondsToMoreStamina;
                    energyToFullSets = SingletonConfig<Arena>.Instance.maxStaminaRefill - SingletonConfig<Arena>.Instance.Stamina;
                    energyToFullSets = energyToFullSets > 0 ? energyToFullSets : 0;
                    // Same formula as the campaign case, using the arena's refill period.
                    spr = SingletonConfig<Arena>.Instance.SecondsToMoreStamina + SingletonConfig<Arena>.Instance.staminaRefillTime * (energyToFullSets - 1);
                }
                break;
        }

        // When energyToFullSets is 0, spr becomes the next-point wait minus one refill period and
        // can go negative; both spans are clamped to zero seconds.
        TimeSpan ts = new TimeSpan(0, 0, remaining > 0 ? remaining : 0);
        TimeSpan ts_full = new TimeSpan(0, 0, spr > 0 ? spr : 0);

        // When stamina is already full no timing text is added, leaving only the battle prefix or
        // an empty string, and the empty case hides the description through the Start rule.
        if (energyToFullSets > 0)
        {
            stamina_needed += string.Format(StringExtension.Localise("CAMPAIGN_NEW_KEY_GEN"), ts);
            stamina_needed = stamina_needed + " " + string.Format(StringExtension.Localise("CAMPAIGN_FULL_SET_GEN"), ts_full);
        }

        return stamina_needed;
    }

    /// <summary>
    /// The description is rebuilt every frame so the countdowns tick down, and the price turns to
    /// notEnoughCurrencyColor whenever gems fall below the cost.
    /// </summary>
    void Update()
    {
        activation.Update();
        description.text = GetUpdatedDescription();
        price.color = (Singleton<Session>.Instance.Player.Gems >= offer.cost) ? enoughCurrencyColor : notEnoughCurrencyColor;
    }
}
