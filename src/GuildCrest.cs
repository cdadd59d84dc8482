/*
 * Shows a guild's crest from three choices: a background sprite with its matching border, a
 * background colour and an icon, all taken from lists held by the GuildUI singleton. Assigning a
 * Guild clamps its stored indices into range and then passes them to Set, which applies the
 * sprites and colour.
 */
using UnityEngine.UI;
using UnityEngine;

public class GuildCrest : MonoBehaviour
{
    public Image bg;
    public Image bgBorder;
    public Image icon;

    public Guild Guild
    {
        set
        {
            // Indices outside the range are pinned to the nearest end. For example, with 5
            // backgrounds, crestBG 7 becomes 4 and crestBG -1 becomes 0.
            int bg_i = Mathf.Clamp(value.crestBG, 0, Singleton<GuildUI>.Instance.crestBackgrounds.Count - 1);
            int bg_color_i = Mathf.Clamp(value.crestBGColor, 0, Singleton<GuildUI>.Instance.crestBackgroundColours.Count - 1);
            int icon_i = Mathf.Clamp(value.crestIcon, 0, Singleton<GuildUI>.Instance.crestIcons.Count - 1);

            Set(bg_i, bg_color_i, icon_i);
        }
    }

    /// <summary>
    /// Set does no clamping itself, so direct callers must pass indices that are already valid for
    /// every list it reads.
    /// </summary>
    public void Set(int bg_i, int bg_color_i, int icon_i)
    {
        bg.sprite = Singleton<GuildUI>.Instance.crestBackgrounds[bg_i];
        bgBorder.sprite = Singleton<GuildUI>.Instance.crestBackgroundBorders[bg_i];
        bg.color = Singleton<GuildUI>.Instance.crestBackgroundColours[bg_color_i];

        // Icons are loaded on demand. If the chosen icon isn't loaded, the icon Image keeps its
        // previous sprite and only an error is logged.
        if (Singleton<GuildUI>.Instance.crestIcons[icon_i].IsLoaded)
        {
            icon.sprite = Singleton<GuildUI>.Instance.crestIcons[icon_i].GetReference();
        }
        else
        {
            Debug.LogError("OnDemandReference is not loaded for guid crest");
        }

    }

}
