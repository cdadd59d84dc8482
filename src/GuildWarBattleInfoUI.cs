using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of the guild war battle log; GuildWarUI switches off the content of rows scrolled out of
/// view.
/// </summary>
public class GuildWarBattleInfoUI : MonoBehaviour
{
    public GameObject content;
    public TextMeshProUGUI text;
    public GuildCrest crest;
    public Button button;

    private GuildWarController.LogItemMessage message;

    public GuildWarController.LogItemMessage Message
    {
        get { return message; }
        set
        {
            message = value;
            RefreshText();
            if (crest && message.crest_bg >= 0)
            {
                crest.Set(message.crest_bg, message.crest_bgBorder, message.crest_icon);
            }
        }
    }

    void Awake()
    {
        // The donate button is only shown for open hero requests, which GuildWarUI switches on.
        if (button)
        {
            button.gameObject.SetActive(false);
        }
    }

    void Update()
    {
        if (message != null && message.dynamicMessage != null && content.activeSelf)
        {
            RefreshText();
        }
    }

    void RefreshText()
    {
        text.text = message.dynamicMessage != null ? message.dynamicMessage() : message.message;
    }

    public void ActivateUI()
    {
        content.SetActive(true);
    }

    public void DeactivateUI()
    {
        content.SetActive(false);
    }
}
