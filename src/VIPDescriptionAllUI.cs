using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Lets the player page through the descriptions of every VIP level, starting at their current one.
/// The left and right buttons step the level and re-render, and the back buttons destroy the panel.
/// </summary>
public class VIPDescriptionAllUI : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI title;
    [SerializeField] TextMeshProUGUI description;

    [SerializeField] List<Button> backButtons;

    [SerializeField] Button left;
    [SerializeField] Button right;

    int currentLevel;

    void OnEnable()
    {
        // The panel reopens on the player's own level every time it is enabled.
        currentLevel = SingletonConfig<Shop>.Instance.GetComponent<VIP>().CurrentLevel;

        backButtons.ForEach(x => x.onClick.RemoveAllListeners());
        backButtons.ForEach(x => x.onClick.AddListener(delegate { Destroy(gameObject); }));

        left.onClick.RemoveAllListeners();
        left.onClick.AddListener(delegate { currentLevel--; Refresh(); });
        right.onClick.RemoveAllListeners();
        right.onClick.AddListener(delegate { currentLevel++; Refresh(); });

        Refresh();
    }

    void Refresh()
    {
        // Clamping keeps repeated presses at either end on the first or last level. For example,
        // stepping left from 0 stays at 0.
        currentLevel = Mathf.Clamp(currentLevel, 0, SingletonConfig<Shop>.Instance.GetComponent<VIP>().MaxLevel);
        description.text = SingletonConfig<Shop>.Instance.GetComponent<VIP>().GetLongDescription(currentLevel);
        // The localisation key is built from the number. For example, level 3 reads
        // "VIP_LEVEL_3_NAME".
        title.text = string.Format("VIP_LEVEL_{0}_NAME", currentLevel).Localise();
    }
}
