/*
 * Message box variant that adds one extra text field, named gems.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MessageBoxGems : MessageBox {
  public TextMeshProUGUI gems;
}
