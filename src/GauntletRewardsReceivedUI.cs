/*
 * After building the received-rewards grid, caps it at five columns and picks the normal or
 * consolation title.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class GauntletRewardsReceivedUI : RewardsReceivedUI
{
    [SerializeField]
    private GridLayoutGroup gridLayout;
    [SerializeField]
    private GameObject titleTextBG;
    [SerializeField]
    private GameObject consolationTitleTextBG;

    /// <summary>
    /// Read once by GenerateUI and then cleared, so it must be set before each consolation display.
    /// </summary>
    public static bool IS_CONSOLATION_REWARDS = false;

    public override void GenerateUI(List<string> clients)
    {
        base.GenerateUI(clients);
        // Three rewards give three columns, and eight give five.
        gridLayout.constraintCount = Mathf.Min(5, gridLayout.transform.childCount);
        gridLayout.enabled = true;
        titleTextBG.SetActive(!IS_CONSOLATION_REWARDS);
        consolationTitleTextBG.SetActive(IS_CONSOLATION_REWARDS);
        IS_CONSOLATION_REWARDS = false;
    }
}
