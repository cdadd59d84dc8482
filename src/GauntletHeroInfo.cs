/*
 * Each frame, refreshes a hero panel from its Archetype: the portrait icon, current over maximum
 * health (current comes from the Gauntlet singleton), and a one-based level, so Level 0 shows as
 * Level 1. Nothing updates until Archetype is assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GauntletHeroInfo : MonoBehaviour
{
    public UnityEngine.UI.Image portrait;
    public TextMeshProUGUI health;
    public TextMeshProUGUI level;
    public Archetype Archetype { get; set; }

	void Update()
    {
        if (Archetype != null)
        {
            portrait.sprite = Archetype.archetypeIcon;
            health.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("Health: {0}/{1}"), SingletonConfig<Gauntlet>.Instance.GetHealth(Archetype), Archetype.Health);
            level.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("Level {0}"), Archetype.Level + 1);
            // Greys the portrait once the Gauntlet reports zero or less health; a null material
            // falls back to the default UI material.
            if (SingletonConfig<Gauntlet>.Instance.GetHealth(Archetype) <= 0)
            {
                portrait.material = Globals.UIDesaturationMaterial;
            }
            else
            {
                portrait.material = null;
            }
        }
	}
}
