/*
 * Holds the title and description labels of one info row.
 */
using TMPro;
using UnityEngine;

public class ProgressEventLevelUpInfo : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Description;
}
