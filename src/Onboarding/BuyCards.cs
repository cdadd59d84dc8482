/*
 * Abstract onboarding step that holds the settings for a card-pack purchase: the store item, the
 * cards and feeder cards in the pack, a gem step name, a quest and a dungeon, all read from JSON
 * config.
 */
namespace Onboarding
{
  using AdvancedInspector;
  using Newtonsoft.Json;
  using System.Collections.Generic;
  using UnityEngine;

  public abstract class BuyCards : OnboardingStep
  {
    /// <summary>
    /// The inspector edits the store item reference, but JSON reads and writes the serialized id
    /// string under the key cardPack, and CardPackId exposes only that string.
    /// </summary>
    [Inspect]
    [SerializeField]
    private RuntimeStoreItemReference cardPack;
    [JsonProperty("cardPack")]
    [SerializeField, HideInInspector]
    private string cardPackId;

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<Card> cardsInPack;

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<FeederCard> feederCardsInPack;

    [JsonProperty]
    public string giveGemsStep;

    [JsonProperty("buyCardsQuestId")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Quest buyCardsQuest;

    [JsonProperty("buyCardsAfterDungeon")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Dungeon buyCardsAfterDungeon;

    public string CardPackId
    {
      get
      {
        return cardPackId;
      }
    }

    /// <summary>
    /// Overrides the base hook with an empty body, so this step does no preparation before config
    /// export.
    /// </summary>
    public override void OnBeforeExportConfig()
    {
    }
  }
}
