/*
 * Shows one VIP time purchase option. Writing DurationSeconds stores the seconds and rewrites the
 * duration label through GetDurationString. ShowInfoMessage queues a message box that shows the
 * raw second count with an OK button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VIPTimeItemUI : MonoBehaviour
{
    public TMPro.TextMeshProUGUI duration = null;
    public TMPro.TextMeshProUGUI price = null;
    public Button button;

    int durationSeconds = 0;


    /// <summary>
    /// Write-only: the stored value is read only by ShowInfoMessage.
    /// </summary>
    public int DurationSeconds
    {
        set
        {
            durationSeconds = value;
            duration.text = GetDurationString(durationSeconds);
        }
    }

    /// <summary>
    /// The thresholds are strict and the divisions truncate. 86400 gives "24" hours, 90000 gives 1
    /// day, 172799 gives 1 day, 3600 gives 60 minutes, and anything under 60 gives 0 minutes.
    /// </summary>
    public static string GetDurationString(int seconds)
    {
        if (seconds > 86400)
        {
            return string.Format("VIP_TIME_DAYS".Localise(), (seconds / 86400).ToString());
        }
        else if (seconds > 3600)
        {
            return string.Format("VIP_TIME_HOURS".Localise(), (seconds / 3600).ToString());
        }
        else
        {
            return string.Format("VIP_TIME_MINUTES".Localise(), (seconds / 60).ToString());
        }
    }

    public void ShowInfoMessage()
    {
        // The message receives the raw seconds, not the converted duration string.
        string text = string.Format("VIP_TIME_ITEM_INFO".Localise(), durationSeconds);

        Singleton<MessageBoxManager>.Instance.Enqueue(text, true, new List<MessageBox.ButtonData>()
        {
            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
        });
    }
}
