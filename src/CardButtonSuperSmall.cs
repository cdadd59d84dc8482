/*
 * Minimal card button that shows only the card's icon, an element-tinted border and rarity pips.
 * The icon follows a lazy load cycle: SetCard releases an icon it had loaded and flags Loading,
 * Update starts the load once on the Session singleton, and a coroutine applies the sprite later
 * if the card has not changed. OnDestroy releases the icon.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class CardButtonSuperSmall : MonoBehaviour {
  public Button Button { get; set; }
  public Card Card { get; set; }

  public Image Icon;
  public Image Border;

  public List<Image> RarityIcons;

  /// <summary>
  /// Unload happens only in the Loaded state (or Unloading on destroy), so a card swapped out
  /// before Update ran is never released here.
  /// </summary>
  LoadingState cardImageLoadingState = LoadingState.Unloaded;
  enum LoadingState { Loading, Loaded, Unloading, Unloaded }

  void Awake() {
    Button = GetComponent<Button>();

    // Null sprite plus zero alpha hides the Image until the icon is loaded.
    Icon.sprite = null;
    Icon.color = new Color(1f, 1f, 1f, 0f);
  }

  public void SetCard(Card card) {
    // Same card again is a no-op, so the icon is not reloaded.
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
    // Also set for a null card, which Update ignores.
    cardImageLoadingState = LoadingState.Loading;

    Icon.sprite = null;
    Icon.color = new Color(1f, 1f, 1f, 0f);
    Card = card;
    UpdateAppearance();
  }

  public void UpdateAppearance() {
    // Hidden buttons keep stale graphics until UpdateAppearance is called again.
    if (!gameObject.activeSelf) {
      return;
    }

    if (Card) {
      SetCardGraphics(Card.CardElement, Card.CardRarity);
    }
  }

  public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity) {
    bool elemental = element != Card.ECardElement.Neutral;

    var elemSprites = SingletonConfig<CardManager>.Instance.ElementSprites[(int)element];
    if (elemSprites != null) {
      if (Border && Card) {
        // The border keeps its sprite and is only tinted with the element's color.
        Border.color = elemSprites.cardBorderTint;
      }
    }

    // Set rarity.
    if (Card) {
      for (int i = 0; i < RarityIcons.Count; i++) {
        var img = RarityIcons[i];
        // Pips 0 through rarity show, each with the sprite for the card's evolution level; rarity
        // value 1 shows two pips.
        if (i <= (int)rarity) {
          img.gameObject.SetActive(true);

          // Reflect evolution level as stars.
          img.sprite = SingletonConfig<CardManager>.Instance.evolutionIcons[Card.EvolutionLevel];
        } else {
          img.gameObject.SetActive(false);
        }
      }
    } else {
      foreach (var img in RarityIcons) {
        img.gameObject.SetActive(false);
      }
    }
  }

  void Update() {
    // Loading is consumed in one frame: the state becomes Loaded even when the card has no
    // on-demand icon.
    if (Card != null && cardImageLoadingState == LoadingState.Loading) {
      if (!Card.OnDemandIconImage.IsNull) {
        var load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);
        // An already available reference is applied immediately; otherwise the coroutine waits for
        // the load.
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
    // Skips the assignment if this button was destroyed or now shows a different card.
    if (this != null && Card == card && card.OnDemandIconImage.GetReference() != null) {
      Icon.sprite = card.OnDemandIconImage.GetReference();
      Icon.color = new Color(1f, 1f, 1f, 1f);
    }
  }

  void OnDestroy() {
    if (Card != null) {
      // Releases the icon only if this button had started loading it.
      if (cardImageLoadingState == LoadingState.Loaded || cardImageLoadingState == LoadingState.Unloading) {
        if (!Card.OnDemandIconImage.IsNull) {
          Card.OnDemandIconImage.Unload(true);
        }
      }
      cardImageLoadingState = LoadingState.Unloaded;
    }
  }
}
