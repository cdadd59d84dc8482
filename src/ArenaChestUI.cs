/*
 * Shows one arena chest slot and lets the player open or preview it. The Type setter picks the
 * chest's sprite and localised name, and the Chest setter swaps in a fresh clone of the given
 * ArenaChest. The status panel is redrawn every frame from the Arena config singleton in one of
 * three states: ready to collect, counting victories, or waiting for the next chest. Opening goes
 * through Arena.OpenChest, which is handed ShowChestRewardsPopUp as its callback. Set Type before
 * Chest, because the Chest setter refreshes the panel using whatever Type currently holds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using TMPro;
using BestHTTP;

public class ArenaChestUI : MonoBehaviour
{

    public TextMeshProUGUI chestTitle;
    public Button chestButton;
    public Button openButton;

    public GameObject rewardsPopUpPrefab;

    //Info Panel
    public TextMeshProUGUI chestInfoText;
    public TextMeshProUGUI countdownText;
    public GameObject countdownContainer;
    public Image chestImage;

    /// <summary>
    /// Entries are looked up by casting the chest type to int, so this list must follow the enum's
    /// order.
    /// </summary>
    [Collection(typeof(ArenaChest.ChestType))]
    public List<Sprite> chestImages;

    public Image emptyBar;
    public Image fullBar;

    public Sprite countdownEmpty;
    public Sprite countdownFull;
    public Sprite chestCompletionEmpty;
    public Sprite chestCompletionFull;

    public GameObject chestInfoPrefab;


    private ArenaChest.ChestType type;
    public ArenaChest.ChestType Type
    {
        get {
            return type;
        }
        set {
            type = value;
            chestImage.sprite = chestImages[(int)type];
            // The upper-cased enum name is inserted into the key before it is localised, so every
            // chest type needs its own ARENA_..._CHEST_NAME entry.
            chestTitle.text = string.Format("ARENA_{0}_CHEST_NAME", type.ToString().ToUpper()).Localise();
        }
    }

    private GameObject chestGO;
    private ArenaChest chest;
    public ArenaChest Chest
    {
        get {
            return chest;
        }
        set {
            
            // The previous clone is destroyed before a new one is made, so the slot holds at most
            // one chest object at a time.
            if (chestGO != null) {
                Destroy(chestGO);
            }
            chestGO = Instantiate(value.gameObject);
            // Passing false keeps the clone's local layout rather than its world position when it
            // is reparented under this UI.
            chestGO.transform.SetParent(transform, false);
            chest = chestGO.GetComponent<ArenaChest>();
            SetUpInfoPanel();
        }
    }
    // Use this for initialization
    void Start()
    {
        // Existing listeners are removed first, so a second Start cannot add duplicate handlers.
        openButton.onClick.RemoveAllListeners();
        openButton.onClick.AddListener(() => {
            OpenChest();
        });  
        chestButton.onClick.RemoveAllListeners();
        chestButton.onClick.AddListener(() => {
            // Tapping the chest opens it only when Arena reports it ready. Otherwise it opens the
            // rewards preview.
            if (SingletonConfig<Arena>.Instance.CanOpenChest(Type))
            {
                OpenChest();
            }
            else {
                ShowChestRewardsPreview();
            }
        });  
    }

	// Update is called once per frame
	void Update () {
		// The panel is redrawn every frame so that the victory count, the countdown and the bar
		// fill stay current.
		SetUpInfoPanel();
	}
        
    private void SetUpInfoPanel()
    {
        // The states are checked in priority order: ready to collect, then collecting victories,
        // then waiting for the reset timer.
        if (SingletonConfig<Arena>.Instance.CanOpenChest(Type))
        {
            chestInfoText.gameObject.SetActive(true);
            chestInfoText.text = "ARENA_CHEST_READY_TO_COLLECT".Localise();
            countdownContainer.SetActive(false);
            openButton.gameObject.SetActive(true);

        }
        else if (SingletonConfig<Arena>.Instance.ChestAvailable(Type))
        {
            chestInfoText.gameObject.SetActive(false);
            countdownContainer.SetActive(true);
            // With 3 victories of 5 required, the text reads "3/5" and the fill set below is 3/5 =
            // 0.6.
            countdownText.text = string.Format("{0}/{1}", SingletonConfig<Arena>.Instance.GetNumVictories(Type), SingletonConfig<Arena>.Instance.victoriesRequiredChest[(int)Type]);
            emptyBar.sprite = chestCompletionEmpty;
            fullBar.sprite = chestCompletionFull;
            fullBar.fillAmount = (float)SingletonConfig<Arena>.Instance.GetNumVictories(Type)/(float)SingletonConfig<Arena>.Instance.victoriesRequiredChest[(int)Type]; 
            openButton.gameObject.SetActive(false);
        }
        else
        {
            // A negative time remaining is clamped to 0, which makes the countdown read zero and
            // empties the bar.
            int secondsToResetVictories = SingletonConfig<Arena>.Instance.GetSecondsToNextChest(Type) >= 0 ? SingletonConfig<Arena>.Instance.GetSecondsToNextChest(Type) : 0;
            System.TimeSpan ts = new System.TimeSpan(0, 0, secondsToResetVictories);
                
            chestInfoText.gameObject.SetActive(true);
            chestInfoText.text = "ARENA_NEXT_CHEST_IN".Localise();
            countdownContainer.SetActive(true);
            // TimeSpan's default format is used here, so 3725 seconds is shown as "01:02:05".
            countdownText.text = string.Format("{0}", ts);
            emptyBar.sprite = countdownEmpty;
            fullBar.sprite = countdownFull;
            // The fill is the time remaining divided by the full reset time, so the bar shrinks as
            // the reset approaches. For example, 1800 of 3600 seconds gives 0.5.
            fullBar.fillAmount = (float)secondsToResetVictories / (float)SingletonConfig<Arena>.Instance.chestVictoriesResetTime[(int)Type];
            openButton.gameObject.SetActive(false);
        }

    }
    public void OpenChest()
    {
        // Nothing can be opened until the Chest setter has been given a chest.
        if (Chest == null) {
            return;
        }

        if (SingletonConfig<Arena>.Instance.CanOpenChest(Type))
        {
            // Arena receives ShowChestRewardsPopUp as the callback for this open request.
            SingletonConfig<Arena>.Instance.OpenChest(Type, ShowChestRewardsPopUp);
        }
    }
    public void ShowChestRewardsPreview() {
        // The canvas is looked for in this order: the front-end canvas, then the game's main
        // canvas, then any Canvas in the scene. If none is found, nothing is shown.
        Canvas canvas = null;
        if (Singleton<FrontEnd>.Instance)
        {
            canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
        }
        else if (Game.Instance) {
            canvas = Game.Instance.MainCanvas;
        }
        else {
            canvas = FindObjectOfType<Canvas>();
        }
        if (canvas) {
            var infoPanel = Instantiate(chestInfoPrefab);
            infoPanel.transform.SetParent(canvas.transform, false);
            infoPanel.GetComponent<ArenaChestInfoUI>().Type = Type;
            infoPanel.GetComponent<ArenaChestInfoUI>().Chest = Chest;
        }
    }
    public void ShowChestRewardsPopUp()
    {   
        Canvas canvas = null;
        if (Singleton<FrontEnd>.Instance)
        {
            canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
        }
        else if (Game.Instance) {
            canvas = Game.Instance.MainCanvas;
        }
        else {
            canvas = FindObjectOfType<Canvas>();
        }

        if (canvas)
        {
            var rewards_ui_go = Instantiate(rewardsPopUpPrefab);

            RewardsReceivedUI rewardsReceived = rewards_ui_go.GetComponent<RewardsReceivedUI>();
            if (rewardsReceived) {
                rewardsReceived.transform.SetParent(canvas.transform, false);
                // The popup is built for ArenaChest.rewardCategory, which is the same category
                // that is cleared at the end of this method.
                rewardsReceived.GenerateUI(ArenaChest.rewardCategory);
                rewardsReceived.SetupDismissButtons(() => {

                    // Dismissing the popup destroys it. If the player now holds duplicate cards
                    // and a CardFusionUI exists, the fusion screen opens with them.
                    Destroy(rewards_ui_go);

                    if (Singleton<CardFusionUI>.Instance != null && Singleton<Session>.Instance.Player.Duplicates.Count > 0) {
                        Singleton<CardFusionUI>.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
                    }
                });
            }
        }
        // This runs after GenerateUI has been handed the category, and it also runs when no canvas
        // or RewardsReceivedUI component was found.
        Singleton<ReceivedRewardsManager>.Instance.Clear(ArenaChest.rewardCategory);
    }
}
