/*
 * Displays a crafting material on a two-sided card. Setting Material fills in the localised name,
 * streams the icon through a SpriteStreamer and picks the rarity icon. RotateTo spins the card
 * about its local Y axis over half a second, and LateUpdate shows the front or the back from the
 * resulting angle.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CraftingMaterialButton : MonoBehaviour {

    public TextMeshProUGUI title;
    public Image icon;
    public Image rarity;

    public CanvasGroup FrontCanvas;
    public GameObject Back;

    private CraftingMaterial material;

    public CraftingMaterial Material {
        get {
            return material;
        }
        set {
            material = value;
            title.text = material.materialName.Localise();
            // A SpriteStreamer is added on the first assignment and reused afterwards.
            SpriteStreamer streamer = icon.GetComponent<SpriteStreamer>();
            if (streamer == null) {
                streamer = icon.gameObject.AddComponent<SpriteStreamer>();
            }
            streamer.Sprite = material.onDemandUISprite;
            // rarityIcons is indexed by the rarity's integer value.
            rarity.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)value.rarity];
        }
    }

    void LateUpdate()
    {
        if (FrontCanvas && Back) // know what? this is a crap way of doing it because if 2 buttons are close to edge-on then we'll get flickering between them
        {
            // eulerAngles.y lies in 0..360, so values below 90 or above 270 face forward. For
            // example, 45 or 300 show the front, and 180 shows the back.
            float facingAngle = transform.eulerAngles.y;

            if (Mathf.Abs(facingAngle) < 90f || Mathf.Abs(facingAngle) > 270f) 
            {
                FrontCanvas.alpha = 1f;
                Back.SetActive(false);
            }
            else
            {
                FrontCanvas.alpha = 0f;
                Back.SetActive(true);
            }
        }
    }

    public void RotateTo(float angle)
    {
        iTween.RotateTo(this.gameObject, iTween.Hash("rotation", new Vector3(0, angle, 0), "islocal", true, "time", 0.5f));
    }

}
