using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// This class represents a 'tier' of abilities in one of the talent trees.
/// Each tier has a row of up to 4 nodes, and a progress bar which denotes requirements for the following tier.
/// Also allow users to see the skill points they have invested into the tree
/// </summary>
public class TalentTreeTierUI : MonoBehaviour
{
	/// <summary>
	/// Shown only in the upgrade UI.
	/// </summary>
	public GameObject tierSkillPointsContainer; 	// - the skill point requirement unlocks a brand new tier (only shown in the upgrade ui)
	public TextMeshProUGUI tierSkillPoints;
	public RectTransform nodeContainer; 		    // - row of the nodes, each representing a talent
	/// <summary>
	/// Both bars sit below the nodes and show whether this tier's requirement for the next tier is
	/// met.
	/// </summary>
	public Image tierUnlocked; 						// - the fill bar below the cards (shows if the unlock requirement is met)
    public EndCappedBar progressBar; 				// - the fill bar below the cards (shows if the unlock requirement is met)
	/// <summary>
	/// Blank spacing that offsets the points spent bar from the left.
	/// </summary>
	public GameObject pointsSpentPadding;			// - empty space to the left hand side of the points spent grey bar
	public GameObject pointsSpentContainer; 		// - container for the 'points spent' UI grey bar
	public TextMeshProUGUI pointsSpent;				// - text for the 'points spent' UI grey bar
}
