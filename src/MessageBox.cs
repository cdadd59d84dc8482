/*
 * Builds a modal dialog from a Data description. Start fills the body text, creates one button per
 * ButtonData and attaches any custom content. Update refreshes the message every frame and
 * destroys the box once the auto-dismiss callback returns true. A button click runs that button's
 * Execute and, unless dismissOnClick is false, destroys the box and its custom content. BoxData
 * must be assigned before Start runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MessageBox : MonoBehaviour {
  public class Data {
    public List<ButtonData> buttonsAndMessages;
    /// <summary>
    /// A callback rather than a string, so the body can change while the box is shown; Start and
    /// Update both call it, so it must be set.
    /// </summary>
    public Func<string> message;
    public GameObject customContent;
    /// <summary>
    /// Polled every frame; returning true closes the box without running any button action.
    /// </summary>
    public Func<bool> autoDismiss;
    /// <summary>
    /// Takes effect only when exactly one button is listed; clicking the box itself then acts as
    /// that button.
    /// </summary>
    public bool canDismiss;
  }

  public class ButtonData {
    public enum ButtonType {
      Generic,
      Cancel,
      Custom
    }

    public string text;
    public ButtonType buttonType;
    /// <summary>
    /// Set to false to keep the box open after the button's Execute runs.
    /// </summary>
    public bool dismissOnClick = true;
    public Func<GameObject> customInstantiate;

    public ButtonData(string t, ButtonType bt = ButtonType.Generic) {
      text = t;
      buttonType = bt;
    }

    public ButtonData(Func<GameObject> instantiate_function) {
      buttonType = ButtonType.Custom;
      customInstantiate = instantiate_function;
    }

    /// <summary>
    /// Does nothing by default; ButtonDataAction overrides it to call its callback.
    /// </summary>
    public virtual void Execute() {}
  }

  public class ButtonDataAction : ButtonData {
    public Action<ButtonData> action;

    public ButtonDataAction(string t, Action<ButtonData> a, ButtonType bt = ButtonType.Generic) : base(t, bt) {
      action = a;
    }

    public ButtonDataAction(Func<GameObject> instantiate_function, Action<ButtonData> a) : base(instantiate_function) {
      action = a;
    }

    public override void Execute() {
      if (action != null) {
        // The callback gets the button's own data, so one handler can serve several buttons.
        action(this);
      }
    }
  }

  public GameObject buttonPrefab;
  public TextMeshProUGUI body;
  public GameObject customContentContainer;
  public HorizontalLayoutGroup buttons;
  public Sprite cancelButtonSprite;

  public Data BoxData { get; set; }

  public void OnAction(ButtonData b) {
    b.Execute();
    if (b.dismissOnClick) {
      if (BoxData.customContent) {
        Destroy(BoxData.customContent);
      }
      Destroy(gameObject);
    }
  }

  void Update() {
    if (BoxData.autoDismiss != null && BoxData.autoDismiss()) {
      if (BoxData.customContent) {
        Destroy(BoxData.customContent);
      }
      Destroy(gameObject);
    } else {
      body.text = BoxData.message();
    }
  }

  void Start() {
    Debug.Log(BoxData);

    body.text = BoxData.message();
    // An empty message hides the body label.
    if (body.text == string.Empty) {
      body.gameObject.SetActive(false);
    }

    // Without a button list, only the custom content is attached; no buttons and no background
    // click are set up.
    if (BoxData.buttonsAndMessages == null) {
      if (BoxData.customContent) {
        BoxData.customContent.transform.SetParent(customContentContainer.transform, false);
      }
      return;
    }

    // Cancel buttons are built in a first pass, so they come before every other button in sibling
    // order, whatever their place in the list.
    for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i) {
      if (BoxData.buttonsAndMessages[i].buttonType == ButtonData.ButtonType.Cancel) {
        GameObject b = Instantiate(buttonPrefab);
        Image buttonImage = b.GetComponent<Image>();

        if (buttonImage) {
          buttonImage.sprite = cancelButtonSprite;
        }

        b.transform.SetParent(buttons.transform, false);
        b.GetComponentInChildren<TextMeshProUGUI>().text = BoxData.buttonsAndMessages[i].text;
        // Copying into a local gives each listener its own button; capturing the shared loop index
        // would make every handler read the final index.
        var copy = BoxData.buttonsAndMessages[i];
        b.GetComponent<Button>().onClick.AddListener(() => OnAction(copy));
      }
    }

    for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i) {
      if (BoxData.buttonsAndMessages[i].buttonType != ButtonData.ButtonType.Cancel) {
        // Custom buttons come from their factory and keep their own label, while the others use
        // the prefab and get the text. Every created object must carry a Button component.
        GameObject b = BoxData.buttonsAndMessages[i].customInstantiate != null ? BoxData.buttonsAndMessages[i].customInstantiate() : Instantiate(buttonPrefab);
        b.transform.SetParent(buttons.transform, false);
        if (BoxData.buttonsAndMessages[i].customInstantiate == null) {
          b.GetComponentInChildren<TextMeshProUGUI>().text = BoxData.buttonsAndMessages[i].text;
        }
        var copy = BoxData.buttonsAndMessages[i];
        b.GetComponent<Button>().onClick.AddListener(() => OnAction(copy));
      }
    }

    if (BoxData.canDismiss) {
      if (BoxData.buttonsAndMessages.Count == 1) {
        var copy = BoxData.buttonsAndMessages[0];
        // Requires a Button on the box root, and the CanvasGroup is made interactable so that
        // click registers.
        GetComponent<Button>().onClick.AddListener(() => OnAction(copy));
        var cg = GetComponent<CanvasGroup>();

        if (cg) {
          cg.interactable = true;
        }
      }
    }

    if (BoxData.customContent) {
      BoxData.customContent.transform.SetParent(customContentContainer.transform, false);
    }
  }
}
