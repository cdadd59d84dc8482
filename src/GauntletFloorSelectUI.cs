/*
 * Drives the gauntlet floor-select screen. Refresh rebuilds one GauntletFloorUI per floor of the
 * current event, sizes and centres the floor list in its scroll view, and hands the floor rewards
 * to GauntletFloorSelectRewardsUI. It also tints the title banner and prepares the localised lore
 * text. Each floor's lock state is computed when the floor is created, mirrored onto the
 * VillainTowerManager path when that manager exists, and checked again by the floor's click
 * handler. Update then rewrites the lore text every frame so its countdown stays current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class GauntletFloorSelectUI : MonoBehaviour {
    private const string LORE_TEXT_LOC_KEY = "GAUNTLET_LORE";

    [SerializeField]
    private GauntletColouredSpriteElementChanger titleBannerElementChanger;
    [SerializeField]
    private GauntletFloorUI floorPrefab;
    [SerializeField]
    private GauntletFloorSelectRewardsUI rewardsUI;

    [SerializeField]
    private ScrollRect floorsScrollRect;
    [SerializeField]
    private RectTransform floorLayoutGroup;

    [SerializeField]
    private TextMeshProUGUI loreText;
    /// <summary>
    /// Localised lore template with any {0} rewritten to {0:c}; set in Refresh and formatted by
    /// UpdateCountdown.
    /// </summary>
    private string localLoreTextRaw;

    private List<GauntletFloorUI> floorDisplayInstances = new List<GauntletFloorUI>();

    /// <summary>
    /// -1 means not yet measured. The value is taken from the first floor created and kept across
    /// refreshes, so every floor is assumed to share that height.
    /// </summary>
    private float floorDisplayHeight = -1;

    public void Refresh() {
        
        if(Singleton<VillainTowerManager>.Instance != null) {

            //We need to reset the path progress display, in case this is the first time they've opened this UI
            //(For Tutorial, it may be the first time we've shown this UI)

            Singleton<VillainTowerManager>.Instance.ResetPathDisplay();
        }
        

        // Old floors are cleared first; otherwise new instances would be appended to the list and
        // the height total would grow.
        ClearAllFloorDisplays();
        
        //Generate all floors
        PopulateFloorDisplays();

        //Populate floor rewards for Gauntlet
        PopulateRewardDisplay();

        //Background & title colours
        titleBannerElementChanger.ShowElements(SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements);

        localLoreTextRaw = StringExtension.Localise(LORE_TEXT_LOC_KEY);

        //{0:TIME} countdown would translate to the correct formatting for each language so use this {0:c} instead
        if (localLoreTextRaw.IndexOf("{0}") != -1) {
            // Adds the c format specifier to the placeholder.
            localLoreTextRaw = localLoreTextRaw.Replace("{0}", "{0:c}");
        }

        UpdateCountdown();
    }

    private void Update() {
        UpdateCountdown();
    }

    private void UpdateCountdown() {
        // Searching for "{0" matches both plain and format-specifier placeholders; text without
        // one is shown unchanged.
        if (localLoreTextRaw.IndexOf("{0") != -1) {
            loreText.text = string.Format(localLoreTextRaw, SingletonConfig<Gauntlet>.Instance.CooldownTimeString());
        } else {
            loreText.text = localLoreTextRaw;
        }
    }

    private void PopulateFloorDisplays() {        
        for (int f = 0, size = SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors.Count; f < size; f++) {
            AddFloorDisplay(f);
        }

        //Set the layoutGroup's size based on the display Height calculated from the floor
        float totalHeight = floorDisplayHeight * floorDisplayInstances.Count;
        Vector2 newSizeDelta = floorLayoutGroup.sizeDelta;
        newSizeDelta.y = totalHeight;
        floorLayoutGroup.sizeDelta = newSizeDelta;

        Vector3 localPos = floorLayoutGroup.localPosition;
        // Centres the list vertically: a viewport height of 400 and 5 floors of 120 give a
        // totalHeight of 600 and y = (400-600)*0.5 = -100.
        localPos.y = (floorsScrollRect.viewport.sizeDelta.y - totalHeight) * 0.5f;
        floorLayoutGroup.localPosition = localPos;
    }

    private void PopulateRewardDisplay() {
        rewardsUI.ShowRewards(SingletonConfig<Gauntlet>.Instance.GauntletFloorRewards, SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements);
    }

    private void AddFloorDisplay(int floorNum) {
        GameObject newFloorDisplayGO = Instantiate(floorPrefab.gameObject);
        GauntletFloorUI floorUI = newFloorDisplayGO.GetComponent<GauntletFloorUI>();

        RectTransform newDisplayTransform = newFloorDisplayGO.transform as RectTransform;
        newDisplayTransform.SetParent(floorLayoutGroup, false);
        if (floorDisplayHeight == -1) {
            floorDisplayHeight = floorUI.DisplayHeight;
        }

        // Floor 0 is always reachable. Floor n needs n-1 in the current attempt's completedFloors,
        // and counts as not completed when there is no attempt.
        bool hasCompletedPreviousFloor = floorNum == 0 || (SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null && SingletonConfig<Gauntlet>.Instance.CurrentAttempt.completedFloors.Contains(floorNum - 1));
        bool hasSufficientFame = Singleton<Session>.Instance.Player.FameLevel >= SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[floorNum].fameLevelRequired;

        floorUI.FloorNum = floorNum;
        // A floor is locked if either condition fails; the same result greys it out and locks its
        // path node.
        floorUI.SetDesaturation(!hasCompletedPreviousFloor || !hasSufficientFame);

        if(Singleton<VillainTowerManager>.Instance != null) {
            Singleton<VillainTowerManager>.Instance.SetPathNodeLocked(floorNum, !hasCompletedPreviousFloor || !hasSufficientFame);
        }

        // The lambda captures the lock flags as they were at creation, so a new Refresh is needed
        // for changes to apply. Checks run in order: previous floor, then fame, then party size,
        // and only the first failing one shows a message.
        newFloorDisplayGO.GetComponent<Button>().onClick.AddListener(() => {
            if (!hasCompletedPreviousFloor)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GAUNTLET_NEED_COMPLETE_PREVIOUS_LEVEL"), true, new List<MessageBox.ButtonData>{
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
					});
            } 
            else if (!hasSufficientFame)
            {
                // The message shows fameLevelRequired + 1, so a requirement of 4 is displayed as
                // 5.
                Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(StringExtension.Localise("GAUNTLET_LEVEL_FAME_LOCKED"), SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[floorNum].fameLevelRequired + 1), true, new List<MessageBox.ButtonData>{
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
					});
            }
            else if (Singleton<Session>.Instance.Player.Archetypes.Count < SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[floorNum].partySize) {
                // Party size is compared against the number of Archetypes the player owns.
                Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(StringExtension.Localise("GAUNTLET_NEED_MORE_HEROES"), SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[floorNum].partySize), true, new List<MessageBox.ButtonData>{
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
					});
            }
            else
            {
                // Only a floor that passes all three checks reaches selection.
                Singleton<GauntletUI>.Instance.OnFloorSelected(floorNum);
            }
        });

        floorDisplayInstances.Add(floorUI);
    }

    private void ClearAllFloorDisplays() {
        // Destroy removes each floor object together with its button listener, and the list is
        // emptied alongside.
        while (floorDisplayInstances.Count > 0) {
            Destroy(floorDisplayInstances[0].gameObject);
            floorDisplayInstances.RemoveAt(0);
        }
    }
}
