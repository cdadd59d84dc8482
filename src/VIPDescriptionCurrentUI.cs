/*
 * Shows the player's current VIP level name in its level colour, along with the short bonus
 * description. A button opens the all-levels panel inside the shop UI layer. The values are read
 * only when the object is enabled, so they do not update while it stays open.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using AdvancedInspector;

public class VIPDescriptionCurrentUI : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI title;
    [SerializeField] TextMeshProUGUI description;

    [SerializeField] Button button;

    [SerializeField] VIPDescriptionAllUI vipDescriptionAllUIPrefab;

    /// <summary>
    /// Holds one colour per level, indexed by the level number, so it needs an entry for every
    /// level that can be reached.
    /// </summary>
    [SerializeField, Collection(typeof(VIP.Level))] List<Color> vipLevelColors;

    void OnEnable()
    {
        title.text = string.Format("VIP_LEVEL_{0}_NAME", SingletonConfig<Shop>.Instance.GetComponent<VIP>().CurrentLevel).Localise();
        title.color = vipLevelColors[SingletonConfig<Shop>.Instance.GetComponent<VIP>().CurrentLevel];

        description.text = SingletonConfig<Shop>.Instance.GetComponent<VIP>().GetShortDescription();

        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(delegate { ShowDescriptionAllUI(); });
    }

    void ShowDescriptionAllUI()
    {
        Instantiate(vipDescriptionAllUIPrefab.gameObject).transform.SetParent(Singleton<FrontEnd>.Instance.ShopUILayer, false);
    }
}
