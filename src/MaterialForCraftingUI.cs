/*
 * Shows one crafting input, either a material or a wildcard, as an icon with a rarity badge and
 * the player's owned count. Callers use one of the public Initialise overloads, which store the
 * item and its crafting type before the shared private setup runs. SetNewAmount and SetRequired
 * can then reveal the optional labels, and Update turns on a streamed material icon once its
 * sprite is ready.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MaterialForCraftingUI : MonoBehaviour {
  public GameObject highlight;
  public GameObject arrow;
  public Image materialIcon;
  public TextMeshProUGUI owned;
  public TextMeshProUGUI newAmount;
  public TextMeshProUGUI required;
  public Color enoughMaterialsColor;
  public Color notEnoughMaterialsColor;
  public Image rarityIcon;
  public Button button;

  public CraftingMaterial material { get; set; }

  public Wildcard wildcard { get; set; }

  /// <summary>
  /// Decides whether setup and the owned count read material or wildcard. Only the public
  /// Initialise overloads set it, so the private overload on its own would use the enum's default
  /// value.
  /// </summary>
  MaterialCrafting.CraftingType CraftingType;

  void Initialise(bool selected = false) {
    // Stops before touching any label when neither source is set, so the prefab's defaults stay on
    // screen.
    if (material == null && wildcard == null) {
      Debug.LogError("Can't properly instantiate MaterialForCraftingUI if no material or wildcard has been setup");
      return;
    }

    // Fallback rarity when CraftingType matches neither case; it also indexes the rarity icon
    // table below.
    Card.ECardRarity cardRarity = Card.ECardRarity.Common;

    switch (CraftingType) {
    case MaterialCrafting.CraftingType.Material:
      cardRarity = material.rarity;
      // Material icons are streamed: an existing SpriteStreamer is reused or one is added, and
      // Update enables the Image once it reports ready.
      SpriteStreamer materialSpriteStreamer = materialIcon.GetComponent<SpriteStreamer>();
      if (materialSpriteStreamer == null) {
        materialSpriteStreamer = materialIcon.gameObject.AddComponent<SpriteStreamer>();
      }
      materialSpriteStreamer.Sprite = material.onDemandUISprite;
      break;

    case MaterialCrafting.CraftingType.Wildcard:
      cardRarity = wildcard.rarity;
      // Wildcards share one sprite from the global config, so their icon is enabled straight away
      // instead of waiting in Update.
      materialIcon.sprite = SingletonConfig<Globals>.Instance.wildcardSmallIcon;
      materialIcon.enabled = true;
      materialIcon.preserveAspect = true;
      break;
    }

    owned.text = string.Format("EVO_OWNED_MATERIALS".Localise(), GetOwnedQuantity());

    if (arrow != null) {
      // The arrow shows only below SuperRare, so SuperRare and every rarity after it in the enum
      // hide it.
      arrow.SetActive(cardRarity < Card.ECardRarity.SuperRare);
    }

    // The rarity's integer value indexes rarityIcons, so that array must follow the enum's order.
    rarityIcon.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)cardRarity];

    if (highlight != null) {
      highlight.SetActive(selected);
    }

    // Both optional labels start hidden on every initialise until SetNewAmount or SetRequired
    // shows them again.
    if (newAmount != null) {
      newAmount.gameObject.SetActive(false);
    }

    if (required != null) {
      required.gameObject.SetActive(false);
    }
  }

  public void Initialise(CraftingMaterial mat, bool selected = false) {
    material = mat;
    CraftingType = MaterialCrafting.CraftingType.Material;
    Initialise(selected);
  }

  public void Initialise(Wildcard wc, bool selected = false) {
    wildcard = wc;
    CraftingType = MaterialCrafting.CraftingType.Wildcard;
    Initialise(selected);
  }

  public void SetNewAmount(int amount) {
    // An amount of 3 shows "+3"; zero or negative amounts leave the label as it was.
    if (newAmount != null && amount > 0) {
      newAmount.gameObject.SetActive(true);
      newAmount.text = string.Format("+{0}", amount);
    }
  }

  public void SetRequired(int amount) {
    if (required != null) {
      int ownedAmount = GetOwnedQuantity();

      required.gameObject.SetActive(true);
      required.text = string.Format("EVO_REQUIRED_MATERIALS".Localise(), amount);
      // Compares against the live owned count: owning 4 with 5 required gives
      // notEnoughMaterialsColor, while owning 5 gives enoughMaterialsColor.
      required.color = ownedAmount >= amount ? enoughMaterialsColor : notEnoughMaterialsColor;
    }
  }

  void Update() {
    // Polls each frame because the streamed sprite may become ready after Initialise has returned.
    SpriteStreamer materialSpriteStreamer = materialIcon.GetComponent<SpriteStreamer>();

    if (materialSpriteStreamer != null) {
      if (materialSpriteStreamer.isReadyToDisplay && !materialIcon.IsActive()) {
        materialIcon.enabled = true;
      }
    }
  }

  int GetOwnedQuantity() {
    int ownedAmount = 0;

    switch (CraftingType) {
    case MaterialCrafting.CraftingType.Material:
      ownedAmount = Singleton<Session>.Instance.Player.GetCraftingMaterial(material);
      break;

    case MaterialCrafting.CraftingType.Wildcard:
      // Each wildcard is a separate entry, so the owned amount is the number of the player's
      // wildcards with this rarity.
      ownedAmount = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == wildcard.rarity).Count;
      break;
    }

    return ownedAmount;
  }
}
