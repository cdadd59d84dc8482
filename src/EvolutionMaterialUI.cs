/*
 * Shows one material row for evolution. Initialise stores the material, writes the owned and
 * required counts through localised formats, streams the material icon and sets the rarity icon.
 * It then colours the required text by whether the player owns enough. craftButton is not wired
 * here.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class EvolutionMaterialUI : MonoBehaviour
{
    public Image materialIcon;
    public TextMeshProUGUI owned;
    public TextMeshProUGUI required;
    public Color enoughMaterialsColor;
    public Color notEnoughMaterialsColor;
    public Image rarityIcon;
    public Button craftButton;

    public CraftingMaterial material
    {
        get;
        set;
    }

    public void Initialise(CraftingMaterial mat, int numRequired)
    {
        material = mat;
        int numOwned = Singleton<Session>.Instance.Player.GetCraftingMaterial(mat);
        owned.text = string.Format(StringExtension.Localise("EVO_OWNED_MATERIALS"), numOwned.ToString());

        // An existing SpriteStreamer is reused, so repeated Initialise calls do not add duplicate
        // components.
        var materialIconStreamer = materialIcon.GetComponent<SpriteStreamer>();
        if (materialIconStreamer == null)
        {
            materialIconStreamer = materialIcon.gameObject.AddComponent<SpriteStreamer>();
        }
        materialIconStreamer.Sprite = mat.onDemandUISprite;

        rarityIcon.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)material.rarity];

        required.text = string.Format(StringExtension.Localise("EVO_REQUIRED_MATERIALS"), numRequired.ToString());
        // Owning 3 of a required 5 shows notEnoughMaterialsColor; owning exactly 5 counts as
        // enough.
        required.color = (numOwned >= numRequired) ? enoughMaterialsColor : notEnoughMaterialsColor;
    }
}
