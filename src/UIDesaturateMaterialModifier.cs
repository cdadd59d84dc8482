/*
 * Gives a UI Image its own copy of the global desaturation material. As a material modifier, it
 * writes the linked UIDesaturate's current amount into _Desaturation whenever the UI rebuilds the
 * material. The copy is destroyed with this component.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDesaturateMaterialModifier : MonoBehaviour, IMaterialModifier
{
    public bool ignoreDesaturate;

    private Material material;
    private Image image;
    private UIDesaturate uiDesaturate;
    public UIDesaturate UIDesaturate
    {
        get { return uiDesaturate; }
        set { uiDesaturate = value; }
    }

    private void Awake()
    {
        if (ignoreDesaturate)
            return;

        image = GetComponent<Image>();
        if (image != null)
        {
            // Each image gets its own instance of the shared material, which OnDestroy destroys.
            material = Instantiate(Globals.UIDesaturationMaterial);
            image.material = material;
            image.RecalculateMasking();
        }
    }

    public Material GetModifiedMaterial(Material baseMaterial)
    {
        if (ignoreDesaturate)
            return baseMaterial;
        
        // Without a linked UIDesaturate, or when Awake found no Image, the material passes through
        // unchanged.
        if (UIDesaturate != null && image != null)
            baseMaterial.SetFloat("_Desaturation", UIDesaturate.CurrentDesaturation);
        return baseMaterial;
    }

    void OnEnable()
    {
        // Re-runs masking on enable, as Awake does after assigning the material.
        if (image != null)
            image.RecalculateMasking();
    }

    void OnDestroy()
    {
        if (material != null)
            Destroy(material);
    }
}
