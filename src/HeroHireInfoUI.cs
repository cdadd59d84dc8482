using TMPro;
using UnityEngine;

/// <summary>
/// Details of a hero that can be hired: name, description and talent tree (without upgrades).
/// </summary>
public class HeroHireInfoUI : MonoBehaviour
{
	public TextMeshProUGUI heroName;
	public TextMeshProUGUI description;
	public TalentTreeUI talentTree;

	public void SetArchetype(Archetype a)
	{
		heroName.text = a.archetypeName.Localise();
		description.text = a.description.Localise();
		talentTree.Initialise(a, true);
		talentTree.ResetScrollbar();
	}

	/// <summary>
	/// Closes an open talent's panel first; true when Back was used up here.
	/// </summary>
	public bool Back()
	{
		if (talentTree.SM.CurrentState != "Active")
		{
			talentTree.SM.SendEvent("Back");
			return true;
		}
		return false;
	}
}
