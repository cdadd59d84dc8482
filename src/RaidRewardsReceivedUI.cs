/*
 * Adds only a hero layout group reference to the inherited rewards-received behaviour.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

// handles the display of rewards received from completing a raid

public class RaidRewardsReceivedUI : RewardsReceivedUI
{
    public HorizontalLayoutGroup heroLayout;

   
}
