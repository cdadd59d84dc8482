/*
 * Info panel item that shows one block of text in a single label.
 */
using UnityEngine;
using TMPro;

public class InfoItemSimple : InfoItemBase
{
    public TextMeshProUGUI Text;
}
