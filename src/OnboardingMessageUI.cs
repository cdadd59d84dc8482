/*
 * Holds the text, button, narrator image and layout references for an onboarding message, and
 * keeps the character placed on top of the message box each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class OnboardingMessageUI : MonoBehaviour
{
  public TMPro.TextMeshProUGUI NarratorName;
  public TMPro.TextMeshProUGUI MessageBody;
  public Transform MessageBodyExtraElementsContainer;
  public Button OkButton;
  public GameObject TapAnywhere;
  public RectTransform Character;
  public RectTransform MessageBox;
  public GameObject Container;

  public Image Dimmer;
  public Image NarratorIcon;
  public Image NarratorBanner;

  [HideInInspector]
  public List<GameObject> ExtraUIElementInstances;

  private void Start()
  {
  }

  private void LateUpdate()
  {
    if (MessageBox && Character)
    {
      Vector3 pos = MessageBox.localPosition;
      // The character sits one box height above the box's local position. For example, a box at y
      // 100 with height 80 puts the character at y 180, updated after the frame's Update calls.
      pos = pos + new Vector3(0f, MessageBox.rect.height, 0f);
      Character.localPosition = pos;
    }
  }
}
