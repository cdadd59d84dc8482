/*
 * Queues message-box GameObjects and shows them one at a time on whichever canvas is available.
 * Enqueue instantiates a prefab, hands it the box data, hides it and queues it; Update then, on a
 * frame when no box is active and a canvas exists, moves the head of the queue onto Canvas and
 * activates it. activeMessageBox is the only record of what is showing, and once that box is
 * destroyed Unity's overloaded null check reports it as null, which lets the next box in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxManager : Singleton<MessageBoxManager>
{
  public GameObject ui;
  /// <summary>
  /// Box currently on screen; compares equal to null after it is destroyed.
  /// </summary>
  GameObject activeMessageBox;
  Queue<GameObject> data = new Queue<GameObject>();

  public bool IsShowingMessage()
  {
    return activeMessageBox != null;
  }

  public void DismissActiveMessageBox()
  {
    if (activeMessageBox)
    {
      var mb = activeMessageBox.GetComponent<MessageBox>();
      // Dismissal invokes the box's own Button click, so the box's listeners run; boxes with
      // canDismiss false or no Button are left showing.
      if (mb.BoxData.canDismiss)
      {
        var button = mb.GetComponent<Button>();
        if (button)
        {
          button.onClick.Invoke();
        }
      }
    }
  }

  /// <summary>
  /// Prefers the FrontEnd canvas, then Game's main canvas, then any canvas in the scene; null when
  /// none exists.
  /// </summary>
  public Canvas Canvas
  {
    get
    {
      if (Singleton<FrontEnd>.Instance)
      {
        return Singleton<FrontEnd>.Instance.FrontEndCanvas;
      }
      else if (Game.Instance)
      {
        return Game.Instance.MainCanvas;
      }
      else
      {
        return FindObjectOfType<Canvas>();
      }
    }
  }

  public GameObject Enqueue(string message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null)
  {
    // Fixed text is wrapped in a lambda so both overloads share one path.
    return Enqueue(() => message, can_dismiss, desired_buttons, auto_dismiss, prefab, custom_content);
  }

  public GameObject Enqueue(Func<string> message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null)
  {
    var d = new MessageBox.Data();
    d.message = message;
    d.buttonsAndMessages = desired_buttons;
    d.customContent = custom_content;
    d.autoDismiss = auto_dismiss;
    d.canDismiss = can_dismiss;
    var go = (GameObject)Instantiate(prefab != null ? prefab : ui);
    go.GetComponent<MessageBox>().BoxData = d;
    // Kept hidden until Update parents and shows it; the returned object lets callers reach the
    // box before it appears.
    go.SetActive(false);
    data.Enqueue(go);

    return go;
  }

  void Update()
  {
    if (activeMessageBox == null && data.Count > 0 && Canvas != null)
    {
      activeMessageBox = data.Peek();

      // A queued box destroyed before its turn reads as null here; it is still dequeued, and the
      // following frame tries the next entry.
      if (activeMessageBox != null)
      {
        activeMessageBox.transform.SetParent(Canvas.transform, false);
        activeMessageBox.SetActive(true);
      }

      data.Dequeue();
    }
  }
}
