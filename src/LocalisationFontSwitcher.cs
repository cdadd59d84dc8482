/*
 * Sets the TextMeshProUGUI font on this object to the active localisation package's font on enable
 * and whenever OnLanguageChanged is called. When outline is set, it also picks the package
 * material whose outline color equals outlineColor.
 */
using UnityEngine;
using TMPro;

public class LocalisationFontSwitcher : MonoBehaviour
{
    public bool outline;
    public Color outlineColor;
    
    public void OnLanguageChanged()
    {
        SetFont();
    }
    void OnEnable()
    {
        SetFont();
    }
    void SetFont()
    {
        // Skips when there is no manager or package yet, or while a language switch is underway.
        if (Singleton<LocalisationManager>.Instance == null || Singleton<LocalisationManager>.Instance.ActivePackage == null
            || Singleton<LocalisationManager>.Instance.SwitchingLanguage)
        {
            return;
        }
        TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
        if (text != null)
        {
            // Nothing changes if the font already matches, so an existing fontMaterial is kept.
            if (Singleton<LocalisationManager>.Instance.ActivePackage.Font == text.font)
            {
                return;
            }
            text.font = Singleton<LocalisationManager>.Instance.ActivePackage.Font;
            if (outline)
            {
                // Takes the first material whose outline color exactly equals outlineColor; if
                // none matches, fontMaterial stays as the font assignment left it.
                var material = Singleton<LocalisationManager>.Instance.ActivePackage.Materials.Find(x => x.GetColor(TMPro.ShaderUtilities.ID_OutlineColor) == outlineColor);
                if (material != null)
                {
                    text.fontMaterial = material;
                }
            }
        }
        else
        {
            Debug.LogError("LocalisationFontSwitcher without Text: " + name);
        }
    }
}
