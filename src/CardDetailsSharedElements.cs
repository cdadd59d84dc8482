/*
 * Display block shared by card panels: references to the name, rarity, level, experience,
 * evolution, perk and value widgets, plus a card button created on first Refresh under
 * CardPrefabPosition. Refresh fills every assigned widget from Card according to mode and either
 * snaps the experience display to the card's values or animates it with an iTween value tween.
 * During the tween, OnUpdateExperience folds the running total into cachedExperience and
 * cachedLevel, and OnCompleteExperience resets both to the card's real values. CardDetails reads
 * cardButton to time its fade and cachedExperience to stop the particles.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Random = UnityEngine.Random;

[Serializable]
public class CardDetailsSharedElements
{
    /// <summary>
    /// EvolutionResult, Upgrade and MaxedOut change the labels and values Refresh writes;
    /// CardDetails treats CardPackOpening, EvolutionResult, MaxedOut and CardPreview as
    /// display-only.
    /// </summary>
    public enum Mode
    {
        CardManagement,
        CardPackOpening,
        EvolutionResult,
        Upgrade,
        MaxedOut,
        CardPreview
    }

    public TextMeshProUGUI cardName;
    public Image rarityImage;

    public TextMeshProUGUI levelText;
    public TextMeshProUGUI experienceText;
    public Image experienceImage;

    public Transform infoContainer;

    public float CardEffectDisplayTime;

    public ParticleSystem experienceParticles;
    public TextMeshProUGUI evolutionLevel;
    public TextMeshProUGUI maxValueText;
    public TextMeshProUGUI perkChanceText;
    public TextMeshProUGUI maxValueLabel;

    public GameObject CardPrefabPosition;
    public Mode mode;

    int CurrCardEffectInfo = 0;
    float CardEffectInfoTimer = 0;
    int cachedLevel = 0;
    List<Card.InfoItem> CardEffectInfos = new List<Card.InfoItem>();

    /// <summary>
    /// Stays null until the first Refresh with a card creates it.
    /// </summary>
    public CardButtonNew cardButton { get; set; }
    /// <summary>
    /// Experience counted into the current cachedLevel during an animation; equals Card.Experience
    /// once the display is settled.
    /// </summary>
    public int cachedExperience { get; set; }

    /// <summary>
    /// Last running total received from the experience tween, used to turn each update into an
    /// increment.
    /// </summary>
    int totalCountingExperience;
    int cardValue;

    /// <summary>
    /// iTween passes the running total, so the increment is the difference from the previous total:
    /// 40 then 55 adds 15 to cachedExperience.
    /// </summary>
    void OnUpdateExperience(object o)
    {
        var newTotal = Convert.ToInt32(o);
        cachedExperience += (newTotal - totalCountingExperience);
        totalCountingExperience = newTotal;

        var priorLevel = cachedLevel;
        // Moves at most one level per update and never past the last level; e.g. 90 of 100 plus 25
        // gives 115, so the level rises and 15 carries over. A larger jump is carried into later
        // updates.
        if (cachedLevel < SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel) - 1 &&
            cachedExperience >= Card.GetExperienceToNextLevel(cachedLevel))
        {
            cachedExperience -= Card.GetExperienceToNextLevel(cachedLevel);
            ++cachedLevel;
        }
        else if (cachedExperience < 0)
        {
            // A negative count steps back a level and adds that level's threshold, so negative
            // deltas can animate downward.
            cachedExperience += Card.GetExperienceToNextLevel(cachedLevel - 1);
            --cachedLevel;
        }

        // Buff cards have no main value, so only other card types animate their displayed value to
        // the new level's value.
        if (priorLevel != cachedLevel && Card.CardType != Card.ECardType.Buff)
        {
            int damage = 0;
            int buffed_value = 0;
            bool critical = false;
            Card.GetValue(cachedLevel, ref damage, ref buffed_value, ref critical);

            iTween.ValueTo(cardButton.gameObject,
                iTween.Hash("name", "mainvalue", "from", cardValue,
                    "to", buffed_value,
                    "time", SingletonConfig<Globals>.Instance.uiTweenTime,
                    "onupdate", new Action<object>((object another_o) => { cardValue = Convert.ToInt32(another_o); }),
                    "oncomplete", new Action<object>((object another_o) => { cardValue = buffed_value; }),
                    "easetype", iTween.EaseType.linear));
        }

        UpdateExperienceWidgets();
    }

    /// <summary>
    /// Snaps to the card's real values when the tween ends, discarding any drift from stepwise
    /// level counting.
    /// </summary>
    private void OnCompleteExperience()
    {
        cachedExperience = Card.Experience;
        cachedLevel = Card.Level;
        totalCountingExperience = 0;
        UpdateExperienceWidgets();
        if (experienceParticles != null)
        {
            experienceParticles.Stop();
        }
    }

    /// <summary>
    /// Outside EvolutionResult the level is shown 1-based against the total for the evolution
    /// level, e.g. cachedLevel 0 of 10 shows 1/10.
    /// </summary>
    private void UpdateExperienceWidgets()
    {
        if (mode == Mode.EvolutionResult)
        {
            levelText.text =
                $"{SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel)} <sprite=6> {1}";
        }
        else
        {
            levelText.text = $"{cachedLevel + 1}/{SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel)}";
        }

        // Maxed only when on the last level with experience at or beyond its threshold; otherwise
        // the bar fill is the ratio, e.g. 30/120 gives 0.25.
        if (cachedLevel >= SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel) - 1 &&
            cachedExperience >= Card.GetExperienceToNextLevel(cachedLevel))
        {
            experienceText.text = String.Format("MAXED!".Localise("CM_MAXED"));
            experienceImage.fillAmount = 1;
        }
        else
        {
            experienceText.text = $"{cachedExperience}/{Card.GetExperienceToNextLevel(cachedLevel)}";
            experienceImage.fillAmount = (float)cachedExperience / Card.GetExperienceToNextLevel(cachedLevel);
        }
    }

    public Card Card;

    CanvasGroup mainCanvas;

    /// <summary>
    /// Returns without touching any widget while Card is null; tween chooses between animating
    /// experience and snapping to the card's current state.
    /// </summary>
    public void Refresh(bool tween = false)
    {
        if (Card == null)
        {
            return;
        }

        // The card button is created once and reused, parented without keeping world position so
        // it fits the slot's layout.
        if (cardButton == null)
        {
            GameObject cardButtonGO = GameObject.Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
            cardButton = cardButtonGO.GetComponent<CardButtonNew>();
            cardButton.DontShowHeroIcon = true;
            cardButton.transform.SetParent(CardPrefabPosition.transform, false);
        }

        if (cardName != null)
        {
            cardName.text = Card.Title.Localise();
        }

        CardEffectInfos.Clear();
        CurrCardEffectInfo = 0;

        CardEffectInfoTimer = 0;
        if (experienceParticles != null)
        {
            experienceParticles.Stop();
        }

        if (tween)
        {
            // Stops any running experience tween first so two tweens never feed OnUpdateExperience
            // at once, and restarts the counted total at 0 to match the tween's start value.
            iTween.StopByName(cardButton.gameObject, "experience");
            if (experienceParticles != null)
            {
                experienceParticles.Play();
            }
            totalCountingExperience = 0;
            // Tweens from 0 to the experience gained since cachedLevel and cachedExperience, which
            // hold the values shown before this refresh.
            iTween.ValueTo(cardButton.gameObject, iTween.Hash("name", "experience", "from", 0,
                "to", Card.GetExperienceDelta(cachedLevel, cachedExperience),
                "time", SingletonConfig<Globals>.Instance.uiTweenTime,
                "onupdate", new Action<object>((object o) => { OnUpdateExperience(o); }), "oncomplete", new Action<object>((object o) => { OnCompleteExperience(); }),
                "easetype", iTween.EaseType.linear));
        }
        else
        {
            // Stops every tween on the button, including the main value tween, before snapping
            // level, experience and card value.
            iTween.Stop(cardButton.gameObject);
            cachedExperience = Card.Experience;
            cachedLevel = Card.Level;
            UpdateExperienceWidgets();

            int damage = 0;
            int buffed_value = 0;
            bool critical = false;
            Card.GetValue(ref damage, ref buffed_value, ref critical);
            cardValue = buffed_value;
        }

        // The button is only updated while active and enabled; the same card just refreshes its
        // appearance, a different one is assigned.
        if (cardButton.isActiveAndEnabled)
        {
            if (cardButton.Card == Card)
            {
                cardButton.UpdateAppearance(true, false);
            }
            else
            {
                cardButton.SetCard(Card);
            }

            if (mode == Mode.MaxedOut)
            {
                cardButton.ShowMaxValueForCurrentEvoLevel();
            }
        }

        // rarityIcons is indexed by rarity, so it needs an entry for every rarity value.
        rarityImage.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[((int)Card.CardRarity)];

        if (mode == Mode.EvolutionResult)
        {
            // An evolution result shows the previous level and the new one, e.g. 2 and 3.
            evolutionLevel.text = $"{Card.EvolutionLevel - 1} <sprite=6> {Card.EvolutionLevel}";
        }
        else
        {
            evolutionLevel.text = $"{Card.EvolutionLevel}/{Card.GetMaxEvolutionLevel()}";
        }

        // The perk chance line shows the previous and new trigger probability only for evolution
        // results of cards with a PerkActivator; otherwise it is hidden.
        if (mode == Mode.EvolutionResult && Card.GetComponent<PerkActivator>() != null && perkChanceText != null)
        {
            perkChanceText.text =
                $"{Singleton<EvolutionUI>.Instance.PreviousPerkTriggerChance}% <sprite=6> {Card.GetComponent<PerkActivator>().GetProbability(Card.Level)}%";
        }
        else if (perkChanceText != null)
        {
            perkChanceText.gameObject.SetActive(false);
        }

        if (infoContainer != null)
        {
            List<Card.InfoItem> effect_infos = new List<Card.InfoItem>();
            List<Card.InfoItem> maxed_out_effect_infos = new List<Card.InfoItem>();
            Card.GetInfoItems(ref effect_infos, ref maxed_out_effect_infos, false, mode == Mode.MaxedOut);

            // Old info items are destroyed before new ones are created; Unity defers Destroy to
            // the end of the frame, so the loop over the children is not disturbed.
            foreach (Transform t in infoContainer)
            {
                GameObject.Destroy(t.gameObject);
            }

            foreach (Card.InfoItem info_item in effect_infos)
            {
                GameObject effectInfoItem = GameObject.Instantiate(SingletonConfig<Globals>.Instance.cardInfoElementPrefab);
                CardInfoItem cardInfoItem = effectInfoItem.GetComponent<CardInfoItem>();
                cardInfoItem.Init(info_item);
                cardInfoItem.transform.SetParent(infoContainer, false);
            }
        }

        if (maxValueText != null)
        {
            int damage = 0;
            int buffed_value = 0;
            bool critical = false;
            // The shown value is the card's value at the last level of its current evolution; the
            // mode only changes the label, except that evolution results also show the previous
            // value.
            Card.GetValue(SingletonConfig<CardManager>.Instance.GetTotalLevels(Card.EvolutionLevel) - 1, ref damage,
                ref buffed_value, ref critical);

            if (Card.CardType == Card.ECardType.Attack)
            {
                if (mode == Mode.Upgrade)
                {
                    maxValueLabel.text = "Damage:".Localise("CM_DAMAGE");
                }
                else
                {
                    maxValueLabel.text = "Max Level Damage:".Localise("CM_MAX_LEVEL_DAMAGE");
                }

                if (mode == Mode.EvolutionResult)
                {
                    maxValueText.text = $"{Singleton<EvolutionUI>.Instance.PreviousMaxValue} <sprite=6> {damage}";
                }
                else
                {
                    maxValueText.text = $"{damage}";
                }
            }
            else if (Card.CardType == Card.ECardType.Defense)
            {
                // The label key follows the defense type, e.g. a Shield card outside Upgrade mode
                // uses CM_MAX_LEVEL_SHIELD, and other defense types use DEFENCE.
                var value_type = "DEFENCE";
                if (Card.DefenseType == Card.ECardDefenseType.Heal)
                {
                    value_type = "HEAL";
                }
                else if (Card.DefenseType == Card.ECardDefenseType.Shield)
                {
                    value_type = "SHIELD";
                }

                if (mode == Mode.Upgrade)
                {
                    maxValueLabel.text = $"CM_{value_type}".Localise();
                }
                else
                {
                    maxValueLabel.text = $"CM_MAX_LEVEL_{value_type}".Localise();
                }

                if (mode == Mode.EvolutionResult)
                {
                    maxValueText.text = $"{Singleton<EvolutionUI>.Instance.PreviousMaxValue} <sprite=6> {damage}";
                }
                else
                {
                    maxValueText.text = $"{damage}";
                }
            }
        }
    }
}
