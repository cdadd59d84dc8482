using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel showing one guild's settings and crest; assigning Guild refreshes the panel.
/// </summary>
public class GuildInfoBase : MonoBehaviour
{
    public Text title;
    public Text motto;
    public TextMeshProUGUI accessType;
    public TextMeshProUGUI minFameLevel;
    public Text language;
    public GuildCrest crest;

    private Guild guild;
    public Guild Guild
    {
        get { return guild; }
        set
        {
            guild = value;
            Refresh();
        }
    }

    protected virtual void Refresh()
    {
        RefreshUIElements();
    }

    public void RefreshUIElements()
    {
        if (guild == null)
        {
            return;
        }
        title.text = guild.name;
        motto.text = guild.motto;
        accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guild.accessType.ToString().ToUpper()).Localise();
        // Fame levels are stored zero-based and shown one-based, as GuildUI does.
        minFameLevel.text = string.Format("{0}+", guild.minFameLevel + 1);
        language.text = string.IsNullOrEmpty(guild.language) ? "GUILD_LANGUAGE_ANY".Localise() : Singleton<LocalisationManager>.Instance.LanguageInEnglishToLanguageInLocal(guild.language);
        if (crest)
        {
            crest.Guild = guild;
        }
    }
}
