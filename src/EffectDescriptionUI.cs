/*
 * Holds inspector references for an effect's name text, value text and border image.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class EffectDescriptionUI : MonoBehaviour
{
    public TextMeshProUGUI effectName;
    public TextMeshProUGUI effectValue;
    public Image effectBorder;
}
