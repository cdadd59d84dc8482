/*
 * Shows one card in a small button: rarity pips drawn with evolution-level sprites, the element's
 * speed border, adjusted charge notches, base value, type icon and an icon image loaded on demand.
 * SetCard swaps the card, unloads the previous icon only if this button had loaded it, and marks
 * the new card Loading. The next Update starts the load on the Session singleton's coroutine
 * runner and marks it Loaded. If the sprite is not ready yet, a coroutine assigns it later, but
 * only if the button still shows that same card. OnDestroy unloads the icon again.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;

public class CardButtonSmall : MonoBehaviour {
  public Button Button { get; set; }
  public Card Card { get; set; }

  public TextMeshProUGUI ValueText;
  public TextMeshProUGUI SpeedText;

  public Image Icon;
  public Image TypeIcon;

  public Image SpeedBorder;
  public List<Image> RarityIcons;

  public GameObject Highlight;

  /// <summary>
  /// SetCard unloads only in the Loaded state and OnDestroy also in Unloading, so a card replaced
  /// before Update ran is never unloaded by this button.
  /// </summary>
  LoadingState cardImageLoadingState = LoadingState.Unloaded;
  enum LoadingState { Loading, Loaded, Unloading, Unloaded }

  void Awake() {
    Button = GetComponent<Button>();

    // A null sprite with zero alpha keeps the Image from drawing as a plain white box until the
    // real icon arrives.
    Icon.sprite = null;
    Icon.color = new Color(1f, 1f, 1f, 0f);
  }

  public void SetCard(Card card) {
    // Setting the same card again does nothing, so its icon is neither unloaded nor reloaded.
    if (Card == card) {
      return;
    }

    if (Card != null) {
      if (cardImageLoadingState == LoadingState.Loaded) {
        if (!Card.OnDemandIconImage.IsNull) {
          Card.OnDemandIconImage.Unload(true);
        }
        cardImageLoadingState = LoadingState.Unloaded;
      }
    }
    // Set even for a null card; Update skips a null Card, so nothing loads until a real card is
    // set.
    cardImageLoadingState = LoadingState.Loading;

    Icon.sprite = null;
    Icon.color = new Color(1f, 1f, 1f, 0f);
    Card = card;
    Highlight.SetActive(false);
    UpdateAppearance();
  }

  public void UpdateAppearance() {
    // Inactive buttons are skipped, and nothing refreshes them until UpdateAppearance is called
    // again.
    if (!gameObject.activeSelf) {
      return;
    }

    if (Card) {
      SetCardGraphics(Card.CardElement, Card.CardRarity);

      if (SpeedText) {
        // The shown notches are the card's own count, adjusted by the owner only when the card has
        // one.
        int baseNotches = Card.GetChargeNotches();
        int notches = baseNotches;
        if (Card && Card.Owner) {
          notches = Card.Owner.GetModifiedNotches(notches, Card);
        }
        SpeedText.text = notches.ToString();
      }

      int baseValue = 0;
      int value = 0;
      bool boosted = false;
      // GetValue fills all three values by ref, but only the base value is displayed, so boosts do
      // not show on this button.
      Card.GetValue(ref baseValue, ref value, ref boosted);
      if (ValueText) {
        ValueText.text = baseValue.ToString();
      }

      // Buff and DeBuff cards never show a type icon; other types show one only when the card
      // supplies a sprite.
      if (TypeIcon && Card.CardType != Card.ECardType.Buff && Card.CardType != Card.ECardType.DeBuff) {
        Sprite cardTypeIcon = Card.GetCardTypeIcon();
        if (cardTypeIcon) {
          TypeIcon.enabled = true;
          TypeIcon.sprite = Card.GetCardTypeIcon();
          TypeIcon.color = Card.GetCardTypeTintAlt();
        } else {
          TypeIcon.enabled = false;
        }
      } else if (TypeIcon) {
        TypeIcon.enabled = false;
      }
    }
  }

  public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity) {
    bool elemental = element != Card.ECardElement.Neutral;

    // The element's integer value indexes the sprite table, so the table needs an entry for every
    // element.
    var elemSprites = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element];
    if (elemSprites != null) {
      if (SpeedBorder && Card) {
        SpeedBorder.sprite = elemSprites.SpeedPip;
      }
    }

    // Set rarity.
    if (Card) {
      for (int i = 0; i < RarityIcons.Count; i++) {
        var img = RarityIcons[i];
        // Pips 0 through rarity are shown: a rarity value of 2 lights the first three icons and
        // hides the rest.
        if (i <= (int)rarity) {
          img.gameObject.SetActive(true);

          // Reflect evolution level as stars.
          img.sprite = SingletonConfig<CardManager>.Instance.evolutionIcons[Card.EvolutionLevel];
        } else {
          img.gameObject.SetActive(false);
        }
      }
    } else {
      // With no card, every pip is hidden.
      foreach (var img in RarityIcons) {
        img.gameObject.SetActive(false);
      }
    }
  }

  void Update() {
    // Runs once per card: the state moves to Loaded straight after, whether or not the card has an
    // icon.
    if (Card != null && cardImageLoadingState == LoadingState.Loading) {
      if (!Card.OnDemandIconImage.IsNull) {
        // The load enumerator runs on the Session singleton, so it keeps going even if this button
        // is disabled or destroyed.
        var load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);
        // If the reference is already available, the sprite is set at once; otherwise the wrapper
        // coroutine waits for the load to finish.
        if (Card.OnDemandIconImage.GetReference() != null) {
          Singleton<Session>.Instance.StartCoroutine(load_coroutine);
          Icon.sprite = Card.OnDemandIconImage.GetReference();
          Icon.color = new Color(1f, 1f, 1f, 1f);
        } else {
          Singleton<Session>.Instance.StartCoroutine(LoadCardImageAndSetSprite(load_coroutine, Card));	
        }
      }
      cardImageLoadingState = LoadingState.Loaded;
    }
  }

  IEnumerator LoadCardImageAndSetSprite(IEnumerator load_coroutine, Card card) {
    yield return load_coroutine;
    // this != null uses Unity's destroyed-object check, and the card comparison stops a late load
    // from overwriting a newer card's icon.
    if (this != null && card == Card && card.OnDemandIconImage.GetReference() != null) {
      Icon.sprite = card.OnDemandIconImage.GetReference();
      Icon.color = new Color(1f, 1f, 1f, 1f);
    }
  }

  void OnDestroy() {
    if (Card != null) {
      // Releases only a load this button started; a card still in the Loading state was never
      // loaded by it.
      if (cardImageLoadingState == LoadingState.Loaded || cardImageLoadingState == LoadingState.Unloading) {
        if (!Card.OnDemandIconImage.IsNull) {
          Card.OnDemandIconImage.Unload(true);
        }
      }
      cardImageLoadingState = LoadingState.Unloaded;
    }
  }

  public void EnableHighlight(bool enable) {
    Highlight.SetActive(enable);
  }
}
