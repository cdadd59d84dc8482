/*
 * Displays one objective with its description and fill bar, showing the completed marker or the
 * progress bar and go button. The property has only a setter, so assign it again to refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ObjectiveButton : MonoBehaviour
{
  public TextMeshProUGUI description;
  public Image progressFill;
  public GameObject progress;
  public GameObject complete;
  public GameObject goButton;

  public ObjectiveBase Objective
  {
    set
    {
      // A non-empty override is localised; otherwise Description is shown as given.
      if(value.OverrideDescription != string.Empty)
      {
        description.text = value.OverrideDescription.Localise();
      }
      else
      {
        description.text = value.Description;
      }

      // 3 of 10 gives 0.3; a quantity of 0 makes the float division give NaN or infinity.
      progressFill.fillAmount = (float)value.Progress / (float)value.quantity;

      // Exact equality: progress above quantity counts as incomplete.
      if (value.Progress == value.quantity)
      {
        complete.SetActive(true);
        progress.SetActive(false);
        goButton.SetActive(false);
      }
      else
      {
        complete.SetActive(false);
        progress.SetActive(true);
        goButton.SetActive(true);
      }
    }
  }
}
