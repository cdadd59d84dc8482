/*
 * Shows one hero slot in a team. SetArchetype stores the archetype and a bitmask of Flags, gives
 * the icon its own copy of the desaturation material, and calls Refresh. Refresh fills the name,
 * level, health and experience texts, or "???" placeholders for an empty slot, and hides whichever
 * title and buttons the flags select. While the team order window is open in Gauntlet mode, health
 * shows the gauntlet's remaining value against the maximum, and heroes at zero or below are greyed
 * out.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HeroTeamItem : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public Image Icon;
    public Sprite NoHeroImage;
    public Button IconButton;
    public Button RemoveButton;
    public TextMeshProUGUI HeroName;
    public TextMeshProUGUI HeroLevel;
    public TextMeshProUGUI HeroHealth;
    public TextMeshProUGUI HeroXP;
    public Button EditDeckButton;
    public Button AutoPlayButton;

    /// <summary>
    /// These are bit values combined into the flags int; HideRemoveButton | HideTitle gives 3.
    /// </summary>
    public enum Flags
    {
        HideRemoveButton = 1 << 0,
        HideTitle = 1 << 1,
        HideEditDeckButton = 1 << 2,
        HideAutoPlayButton = 1 << 3
    }

	public Archetype Archetype
	{
		get;
		set;
	}

    public int CurrentFlags
	{
		get;
		set;
	}

	public void SetArchetype(Archetype archetype, int flags = 0)
	{
		Archetype = archetype;
        CurrentFlags = flags;

        // Create a unique material for desaturation
        Icon.material = Instantiate(Globals.UIDesaturationMaterial);
        // Refresh writes _Desaturation on Icon.material, which here is this item's own copy, so
        // greying one hero does not grey the others.
        Refresh();
	}

    public void OnDestroy()
    {
        // Destroy the unique material we instantiated
        DestroyImmediate(Icon.material);
    }
	
	public void Refresh()
    {
        // Unity overloads == so a destroyed archetype also counts as empty here.
        if(Archetype == null)
        {
            Icon.sprite = NoHeroImage;
            if(HeroName != null)
            {
                HeroName.text = "???";
            }
            // HeroLevel and HeroHealth must be assigned, while HeroName and HeroXP are optional.
            HeroLevel.text = "???";
            HeroHealth.text = "???";
            if(HeroXP != null)
            { 
                HeroXP.text = "???";
            }
        }
        else
        {
            // Each check short-circuits, so a missing FrontEnd or a closed window means normal
            // display.
            bool gauntlet_active = Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<FrontEnd>.Instance.teamOrderWindow.GameMode == DungeonFlow.EGameMode.Gauntlet;

            Icon.sprite = Archetype.archetypeIcon;
            if (HeroName != null)
            {
                HeroName.text = Archetype.archetypeName.Localise();
            }
            HeroLevel.text = (Archetype.Level + 1).ToString();
            if (gauntlet_active)
            {
                // This shows the gauntlet's current health over the archetype's maximum, such as
                // "45/60 HP".
                HeroHealth.text = string.Format("{0}/{1} HP", SingletonConfig<Gauntlet>.Instance.GetHealth(Archetype), Archetype.Health);
            }
            else
            {
                HeroHealth.text = string.Format("{0} HP", Archetype.Health);
            }
            if (HeroXP != null)
            {
                HeroXP.text = string.Format("{0}/{1}", Archetype.Experience, Archetype.GetExperienceToNextLevel(Archetype.Level));
            }

            // Desaturate dead heroes
            if (gauntlet_active && SingletonConfig<Gauntlet>.Instance.GetHealth(Archetype) <= 0)
            {
                Icon.material.SetFloat("_Desaturation", 1.0f);
            }
            else
            {
                Icon.material.SetFloat("_Desaturation", 0.0f);
            }
        }

        // Flags only ever hide. Clearing a bit in a later call leaves the element hidden, because
        // nothing here shows it again.
        if((CurrentFlags & (int)Flags.HideRemoveButton) != 0)
        {
            RemoveButton.gameObject.SetActive(false);
        }

        if ((CurrentFlags & (int)Flags.HideTitle) != 0)
        {
            Title.gameObject.SetActive(false);
        }
        
        // AutoPlayButton is optional, unlike the other three flagged objects.
        if ((CurrentFlags & (int)Flags.HideAutoPlayButton) != 0 && AutoPlayButton != null)
        {
            AutoPlayButton.gameObject.SetActive(false);
        }

        if((CurrentFlags & (int)Flags.HideEditDeckButton) != 0)
        {
            EditDeckButton.gameObject.SetActive(false);
        }
    }
}
