/*
 * Shows a scroll-styled popup over the front-end or game canvas, optionally filled from a mailbox
 * message with localised text and reward items. The static Show overloads build the content,
 * instantiate the scroll prefab held in Globals, skin it by message type, parent the content into
 * it and call Open. Open and Close chain iTween tweens whose update callbacks drive the canvas
 * alpha, the scroll width and the button alpha. Transitioning blocks Close while either animation
 * runs, and OnClosed runs the close action and destroys the popup.
 */
using AdvancedInspector;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MessageScroll : MonoBehaviour, IBackButtonClosable
{
  public enum EMessageType
  {
    Generic,
    Gift,
    Evil
  }

  /// <summary>
  /// Invoked from OnClosed once the hide animation has finished, before the popup is destroyed.
  /// </summary>
  public System.Action closeAction;

  /// <summary>
  /// ScrollSprites and BGSprites are indexed by (int)EMessageType, so each needs an entry for
  /// Generic (0), Gift (1) and Evil (2).
  /// </summary>
  [Collection(typeof(EMessageType))]
  public Sprite[] ScrollSprites;

  [Collection(typeof(EMessageType))]
  public Sprite[] BGSprites;
  public Image LeftScroll;
  public Image RightScroll;
  public Image BG;
  public CanvasGroup CG;
  public RectTransform expander;
  public RectTransform content;
  public Image Signature;
  public Button button;
  public TextMeshProUGUI buttonText;
  public CanvasGroup buttonCG;
  public float contentMargin;
  public float FadeTime;
  public float ScrollPopUpTime;
  public float ScrollOpenTime;
  public float ShowOverlapAmount;
  public float HideOverlapAmount;
  public GameObject TextMessagePrefab;
  public GameObject RewardItemPrefab;
  public GameObject EvilMessagePrefab;

  /// <summary>
  /// Set at the start of Open and Close, cleared by OnShown and OnClosed; Close does nothing while
  /// it is set, but Open does not check it.
  /// </summary>
  bool Transitioning = false;

  public void Awake()
  {
    // Starts invisible; the first fade tween in Open raises the alpha.
    CG.alpha = 0f;
  }

  static string GetMessageString(string s)
  {
    // This one key has the maintenance time and date (with " UTC" appended) formatted into its
    // localised text; without Globals it falls back to plain localisation.
    if (s == "UI_SERVERS_SCHEDULED_FOR_MAINTENANCE")
    {
      if (SingletonConfig<Globals>.Instance != null)
      {
        return string.Format(s.Localise(), SingletonConfig<Globals>.Instance.maintenanceDateTime.ToShortTimeString(), SingletonConfig<Globals>.Instance.maintenanceDateTime.ToShortDateString() + " UTC");
      }
    }
    return s.Localise();
  }

  public static void Show(string button_text, MailBoxUI.Message message, System.Action close_action = null, EMessageType message_type = EMessageType.Generic)
  {
    GameObject custom_content = null;
    // Evil messages get their own content prefab; Generic and Gift share TextMessagePrefab.
    if ( message_type == EMessageType.Evil )
    {
      custom_content = (GameObject)Instantiate(SingletonConfig<Globals>.Instance.messageScrollPrefab.EvilMessagePrefab);
    }
    else
    {
      custom_content = (GameObject)Instantiate(SingletonConfig<Globals>.Instance.messageScrollPrefab.TextMessagePrefab);
    }
    // A legacy Text child is used first; TextMeshPro is used only when none exists, and then the
    // raw key is also stored on its TextTag.
    var text = custom_content.GetComponentInChildren<Text>();
    if (text != null)
    {
      text.text = GetMessageString(message.text);
    }
    else
    {
      var text_mesh = custom_content.GetComponentInChildren<TextMeshProUGUI>();
      if (text_mesh != null)
      {
        text_mesh.text = GetMessageString(message.text);
        text_mesh.GetComponent<TextTag>().Tag = message.text;
      }
    }
    if (message.rewards != null && message.rewards.Count > 0)
    {
      LayoutGroup rewards_area = null;
      // Each pass overwrites the result, so only the LayoutGroup under the last direct child is
      // used; if that child has none, no rewards are added.
      foreach (Transform child in custom_content.transform)
      {
        rewards_area = child.gameObject.GetComponentInChildren<LayoutGroup>();
      }
      if (rewards_area)
      {
        foreach (var kvp in message.rewards)
        {
          var go = (GameObject)Instantiate(SingletonConfig<Globals>.Instance.messageScrollPrefab.RewardItemPrefab);
          go.transform.SetParent(rewards_area.transform, false);

          var text_mesh = go.GetComponentInChildren<TextMeshProUGUI>();
          var img = go.GetComponentInChildren<Image>();

          if (text_mesh && img)
          {
            // The label key is built from the reward key, e.g. "gold" becomes "MB_REWARD_GOLD",
            // with the amount as {0}. Only gold (sprite 0) and gems (sprite 1) get an icon; other
            // keys keep the prefab's image.
            text_mesh.text = string.Format(("MB_REWARD_" + kvp.Key.ToUpper()).Localise(), kvp.Value);
            switch (kvp.Key)
            {
              case "gold":
              {
                img.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[0];
                break;
              }
              case "gems":
              {
                img.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[1];
                break;
              }
            }
          }
        }
      }
    }
    Show(button_text, custom_content, close_action, message_type);
  }

  public static void Show(string button_text, GameObject custom_content, System.Action close_action = null, EMessageType message_type = EMessageType.Generic)
  {
    // Unlike MessageBoxManager.Canvas there is no scene-wide search; when neither source yields a
    // canvas nothing is shown.
    var canvas = Singleton<FrontEnd>.Instance ? Singleton<FrontEnd>.Instance.FrontEndCanvas : Game.Instance.MainCanvas;
    if (canvas)
    {
      var go = (GameObject)Instantiate(SingletonConfig<Globals>.Instance.messageScrollPrefab.gameObject);
      go.transform.SetParent(canvas.transform, false);
      var ms = go.GetComponent<MessageScroll>();
      if (ms)
      {
        ms.closeAction = close_action;
        ms.LeftScroll.sprite = ms.ScrollSprites[(int)message_type];
        ms.RightScroll.sprite = ms.ScrollSprites[(int)message_type];
        ms.BG.sprite = ms.BGSprites[(int)message_type];
        ms.buttonText.text = button_text;
        // worldPositionStays false keeps the content's own local layout inside the scroll.
        custom_content.transform.SetParent(ms.content.transform, false);
        ms.Open();
      }
    }
  }

  [Inspect]
  public void Open()
  {
    if (Application.isPlaying)
    {
      // Registers the popup for back-button closing.
      Singleton<ButtonInputManager>.Instance.AddUIToClose(this);

      Transitioning = true;

      // The scroll starts at zero width and off screen below, at y = -768 minus its own height; a
      // height of 200 gives y = -968.
      expander.sizeDelta = new Vector2(0, expander.sizeDelta.y);
      expander.localPosition = new Vector3(0f, -768 - expander.sizeDelta.y, 0f);
      buttonCG.alpha = 0f;

      // Timeline: the fade runs first, the pop-up move starts at FadeTime, opening starts
      // ScrollPopUpTime*ShowOverlapAmount later, and the button after a further
      // ScrollOpenTime*ShowOverlapAmount. With 0.2, 0.4, 0.5 and overlap 0.5 that is 0.2, 0.4 and
      // 0.65 seconds. ignoretimescale lets this run while the game's time scale is zero.
      iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateFade"));
      float delay = FadeTime;

      iTween.MoveTo(expander.gameObject, iTween.Hash("position", Vector3.zero, "islocal", true, "time", ScrollPopUpTime, "ignoretimescale", true, "delay", delay, "easetype", iTween.EaseType.easeOutCubic));
      delay += ScrollPopUpTime * ShowOverlapAmount;

      // OnShown fires at the end of opening and clears Transitioning, while the button tweens may
      // still be running.
      iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", ScrollOpenTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateOpening", "oncompletetarget", gameObject, "oncomplete", "OnShown", "delay", delay, "easetype", iTween.EaseType.easeOutBack));
      delay += ScrollOpenTime * ShowOverlapAmount;

      button.transform.localScale = Vector3.zero;
      iTween.ScaleTo(button.gameObject, iTween.Hash("scale", Vector3.one, "time", 0.15f, "ignoretimescale", true, "delay", delay, "easetype", iTween.EaseType.easeOutBack));
      iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", 0.15f, "delay", delay, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateButtonFade"));
    }
  }

  [Inspect]
  public void Close()
  {
    if (Application.isPlaying && !Transitioning)
    {
      Transitioning = true;

      buttonCG.alpha = 0f;

      // The same off-screen position Open starts from.
      Vector3 shown_position = new Vector3(0f, -768 - expander.sizeDelta.y, 0f);
      // Hiding runs in reverse: the width closes, the move starts after
      // ScrollOpenTime*HideOverlapAmount, and the fade starts when the move ends and calls
      // OnClosed.
      iTween.ValueTo(gameObject, iTween.Hash("from", 1f, "to", 0f, "time", ScrollOpenTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateOpening", "delay", 0f, "easetype", iTween.EaseType.easeInBack));
      iTween.MoveTo(expander.gameObject, iTween.Hash("position", shown_position, "islocal", true, "time", ScrollPopUpTime, "ignoretimescale", true, "delay", ScrollOpenTime * HideOverlapAmount, "easetype", iTween.EaseType.easeInQuad));
      iTween.ValueTo(gameObject, iTween.Hash("from", 1f, "to", 0f, "time", FadeTime, "delay", ScrollPopUpTime + ScrollOpenTime * HideOverlapAmount, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateFade", "oncompletetarget", gameObject, "oncomplete", "OnClosed"));
    }
  }

  void OnUpdateOpening(float f)
  {
    // Width is the content width plus a margin on both sides, scaled by f; easeOutBack overshoots,
    // so f can briefly exceed 1.
    expander.sizeDelta = new Vector2((content.sizeDelta.x + contentMargin * 2) * f, expander.sizeDelta.y);
  }

  void OnUpdateFade(float f)
  {
    CG.alpha = f;
  }

  void OnUpdateButtonFade(float f)
  {
    buttonCG.alpha = f;
  }

  void OnShown()
  {
    Transitioning = false;
  }

  void OnClosed()
  {
    Transitioning = false;

    if (closeAction != null)
    {
      closeAction();
    }
    
    // The popup is destroyed only while a Game or FrontEnd instance exists.
    if (Game.Instance || Singleton<FrontEnd>.Instance)
    {
      Destroy(gameObject);
    }
  }
}
