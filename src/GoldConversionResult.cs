/*
 * Holds references to three text fields for gems, gold and multiplier.
 */
using UnityEngine;
using TMPro;

public class GoldConversionResult : MonoBehaviour
{
    public TextMeshProUGUI gems;
    public TextMeshProUGUI gold;
    public TextMeshProUGUI multiplier;
}
