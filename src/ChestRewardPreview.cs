/*
 * Holds references to an icon position and a quantity label, with no behaviour of its own.
 */
using UnityEngine;
using TMPro;

public class ChestRewardPreview : MonoBehaviour
{
    public Transform iconLocation;
    public TextMeshProUGUI quantity;
}
