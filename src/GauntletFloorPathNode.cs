using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toggles a map node's locked and unlocked visuals, along with the lines and paths linked to it.
/// </summary>
public class GauntletFloorPathNode : MonoBehaviour
{
	#region Constants

	/// <summary>
	/// Half-way between red and black, a dark red for locked lines.
	/// </summary>
	private static readonly Color LOCKED_LINE_COLOR = Color.Lerp(Color.red, Color.black, 0.5f);
	private static readonly Color UNLOCKED_LINE_COLOR = Color.red;

	#endregion

	#region Unity Inspector Fields

	/// <summary>
	/// What to show when the node is locked.
	/// </summary>
	[SerializeField]
	private GameObject lockedDisplay = null;

	/// <summary>
	/// What to show when the node is unlocked.
	/// </summary>
	[SerializeField]
	private GameObject unlockedDisplay = null;

	/// <summary>
	/// The lines (GUI Images) that will go "grey" when everything on the "other side" is locked.
	/// </summary>
	[SerializeField]
	private Image[] relatedLineImages = null;

	/// <summary>
	/// Related paths that get darker when the node is locked.
	/// </summary>
	[SerializeField]
	private MapPath[] relatedMapPaths = null;

	#endregion

	/// <summary>
	/// Called by some "higher up" to let us know whether we're locked or not.
	/// </summary>
	/// <param name="isLocked"></param>
	public void SetLockedState(bool isLocked)
	{
		// Turns locked or unlocked display on or off based on the bool
		lockedDisplay.SetActive(isLocked);
		unlockedDisplay.SetActive(!isLocked);

		// Loops through lines, changing colour to indicate locked status
		for (int lineImageIndex = relatedLineImages.Length - 1; lineImageIndex >= 0; lineImageIndex--)
		{
			relatedLineImages[lineImageIndex].color = 
				isLocked ? LOCKED_LINE_COLOR : UNLOCKED_LINE_COLOR;
		}

		// Loops through paths and sets them to show dull or bright fill animation based on status
		for ( int i = relatedMapPaths.Length - 1; i >= 0; --i ) {
			if ( isLocked ) {
				// The 0 argument applies the dull or bright state at once, with no animation time.
				relatedMapPaths[i].ShowDull( 0.0f );
			} else {
				relatedMapPaths[i].ShowBright( 0.0f );
			}
		}
	}
}
