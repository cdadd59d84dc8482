/*
 * Drives the conversion screen through a StateMachine component, sending it events and reacting to
 * its state changes. Pressing convert checks the transaction limit and the gem balance, starts the
 * reels with staggered delays and asks GoldConversion to convert. The server result returns
 * through OnConvert, which hands each reel its result with staggered stop delays. When every
 * visible reel has stopped and a short wait has passed, Finished is sent. Leaving the ending state
 * then runs the callback that credits the gold. ActivationController shows the info and results
 * panels only in their matching states.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GoldConversionUI : MonoBehaviour
{
    private const string STATE_CONVERTER = "Converter";
    private const string STATE_INFO = "Info";
    private const string STATE_SLOTS_ENDING = "SlotsEnd";
    private const string STATE_RESULTS = "Result";
    private const string STATE_WAITING = "SlotsWaiting";

    private const float POST_SPIN_WAIT = 1f;
    private const float SPIN_START_DELAY = 0.2f; //interval between each slot starting
    private const float SPIN_STOP_DELAY_BASE = 1f; //starting wait time for the first slot to stop
    private const float SPIN_STOP_DELAY = 1f; //the amount the above number will increase by for each slot

    [SerializeField] private Transform infoContainer;
    [SerializeField] private Transform resultsContainer;
    [SerializeField] private Transform singleSlotSelectedVisual;
    [SerializeField] private Transform multiSlotSelectedVisual;
    [SerializeField] private TextMeshProUGUI gemCostValueText;
    [SerializeField] private TextMeshProUGUI guaranteedGoldValueText;
    [SerializeField] private TextMeshProUGUI conversionsRemainingValueText;
    [SerializeField] private TextMeshProUGUI resultGoldValueText;
    [SerializeField] private GoldConversionSlotUI[] multiplierSlots; //1 or 5
    [SerializeField] private Button[] backBtns;
    [SerializeField] private Button infoBtn;
    [SerializeField] private Button singleSlotBtn;
    [SerializeField] private Button multiSlotBtn;
    [SerializeField] private Button convertBtn;

    [SerializeField] private UIDesaturate singleSlotDesaturate;
    [SerializeField] private UIDesaturate multiSlotDesaturate;
    [SerializeField] private UIDesaturate convertDesaturate;

    private ActivationController activation = new ActivationController();

    /// <summary>
    /// Static, so every instance shares the single or multi choice, and it survives closing and
    /// reopening the screen.
    /// </summary>
    private static bool isMulti = false;
    /// <summary>
    /// Per-reel base gold recorded at convert time. The guaranteed total counts it for each reel
    /// that is still spinning.
    /// </summary>
    private int lastBaseGold = 0;
    private float postSpinWaitTimer;

    private StateMachine stateMachine;
    private Action onDisplayComplete;

    private void Start()
    {
        stateMachine = GetComponent<StateMachine>();

        for (var i = backBtns.Length - 1; i >= 0; --i)
        {
            backBtns[i].onClick.AddListener(OnBackBtnPressed);
        }

        infoBtn.onClick.AddListener(() => stateMachine.SendEvent(STATE_INFO));
        singleSlotBtn.onClick.AddListener(() => SetMultiState(false));
        multiSlotBtn.onClick.AddListener(() => SetMultiState(true));
        convertBtn.onClick.AddListener(OnConvertBtnPressed);

        activation.Add(infoContainer.gameObject, () => stateMachine.CurrentState == STATE_INFO, false);
        activation.Add(resultsContainer.gameObject, () => stateMachine.CurrentState == STATE_RESULTS, false);

        for (var i = 0; i < multiplierSlots.Length; ++i)
        {
            // Each reel that stops refreshes the guaranteed gold text with the results known so
            // far.
            multiplierSlots[i].OnSlotStopped += RefreshGuaranteedGoldValue;
        }

        Reset();
    }

    private void Update()
    {
        activation.Update();
        UpdateSlotsEnding();
    }

    //When the multi state finishes, send event after post spin wait timer is expired
    private void UpdateSlotsEnding()
    {
        if (stateMachine.CurrentState != STATE_SLOTS_ENDING)
            return;

        // Waits only for visible reels, since hidden ones never count as active. The post-spin
        // timer starts counting only after every visible reel has stopped.
        for (var i = multiplierSlots.Length - 1; i >= 0; --i)
        {
            if (multiplierSlots[i].IsSlotActive)
                return;
        }

        if (postSpinWaitTimer > 0f)
        {
            postSpinWaitTimer -= Time.unscaledDeltaTime;
            return;
        }

        stateMachine.SendEvent("Finished");
    }

    public void OnConvert(List<KeyValuePair<int, int>> result, int gem_cost, Action onDisplayComplete)
    {
        this.onDisplayComplete = onDisplayComplete;

        {
            int res_gold = 0;

            // Reels beyond the number of executions get no result. Reel i stops after 1 + i
            // seconds, so five reels stop at 1 to 5 seconds. Key is the base gold and Value the
            // multiplier: [(500, 1), (500, 3)] totals 500 + 1500 = 2000.
            for (int i = multiplierSlots.Length - 1; i >= 0; --i)
            {
                if (result.Count <= i)
                    continue;

                multiplierSlots[i].ShowResult(result[i].Value, result[i].Key, SPIN_STOP_DELAY_BASE + i * SPIN_STOP_DELAY);
                res_gold += result[i].Key * result[i].Value;
            }

            resultGoldValueText.text = res_gold.ToString();
        }

        // Restarted for each conversion, so the ending state always waits a full second after the
        // last reel stops.
        postSpinWaitTimer = POST_SPIN_WAIT;
        stateMachine.SendEvent("Success");
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        bool isConvert = change.To == STATE_CONVERTER;
        bool can_convert = SingletonConfig<GoldConversion>.Instance.CanConvertMoreToday;
        // The convert controls work only in the converter state while transactions remain, and
        // they are greyed out everywhere else.
        bool enableControls = isConvert && can_convert;

        singleSlotDesaturate.SetDesaturation(enableControls ? 0f : 1f);
        multiSlotDesaturate.SetDesaturation(enableControls ? 0f : 1f);
        convertDesaturate.SetDesaturation(enableControls ? 0f : 1f);

        singleSlotBtn.interactable = enableControls;
        multiSlotBtn.interactable = enableControls;
        convertBtn.interactable = enableControls;

        for (var i = backBtns.Length - 1; i >= 0; --i)
        {
            // Closing during SlotsEnd would destroy the screen before its stored callback credits
            // the gold.
            backBtns[i].interactable = change.To != STATE_WAITING && change.To != STATE_SLOTS_ENDING;
        }

        // The gold credit runs once, when the machine leaves the ending state, and is cleared so
        // that no later change repeats it.
        if (change.From == STATE_SLOTS_ENDING && onDisplayComplete != null)
        {
            onDisplayComplete();
            onDisplayComplete = null;
        }

        // Returning to the converter re-reads the multipliers and counts for a fresh round.
        if (isConvert)
        {
            Reset();
        }
    }

    private void Reset()
    {
        for (var i = multiplierSlots.Length - 1; i >= 0; --i)
        {
            multiplierSlots[i].Reset(SingletonConfig<GoldConversion>.Instance.Multipliers);
        }

        SetMultiState(isMulti, true);
        
        // Shows remaining over maximum, so max 5 with 2 used gives 3/5. The maximum turns green
        // when VIP grants extra attempts.
        string conversionStr = "{0}/{1}";
        if(SingletonConfig<Shop>.Instance.GetComponent<VIP>().ExtraGoldConversionAttempts > 0)
            conversionStr = "{0}/<color=#00ff00>{1}</color>";

        conversionsRemainingValueText.text = string.Format(conversionStr, SingletonConfig<GoldConversion>.Instance.MaxTransactions - SingletonConfig<GoldConversion>.Instance.NumTransactions, SingletonConfig<GoldConversion>.Instance.MaxTransactions);
    }

    private void OnBackBtnPressed()
    {
        // In the converter view, back closes the whole screen; in any other state, it returns
        // within the state machine.
        if (stateMachine.CurrentState == STATE_CONVERTER)
            SingletonConfig<GoldConversion>.Instance.Close();
        else
            stateMachine.SendEvent("Back");
    }

    private void OnConvertBtnPressed()
    {
        // Compares against the last pulled limit plus the conversions made since. At the limit, a
        // message shows the time left until refresh.
        if (SingletonConfig<GoldConversion>.Instance.NumTransactions >= SingletonConfig<GoldConversion>.Instance.MaxTransactions)
        {
            MessageBoxManager.Instance.Enqueue(
                    SingletonConfig<GoldConversion>.Instance.NoTransactionLeft
                    , true
                    , new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }
                    , () => { return SingletonConfig<GoldConversion>.Instance.SecondsToRefresh <= 0; });

            return;
        }

        //can't convert without enough gems
        int gem_cost = isMulti ? SingletonConfig<GoldConversion>.Instance.GemCostMulti : SingletonConfig<GoldConversion>.Instance.GemCostSingle;
        if(Singleton<Session>.Instance.Player.Gems < gem_cost)
        {
            //show shop ui with gems as the filter
            MessageBoxManager.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>() { new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData o) => {
                SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "gold_house");
            }, MessageBox.ButtonData.ButtonType.Generic), new MessageBox.ButtonDataAction("FE_NO".Localise(), (MessageBox.ButtonData o) => { }, MessageBox.ButtonData.ButtonType.Cancel) });
            return;
        }

        // Every reel spins, hidden ones included, each starting 0.2 seconds after the previous
        // one.
        for (int i = multiplierSlots.Length - 1; i >= 0; --i)
        {
            multiplierSlots[i].StartSpinning(i * SPIN_START_DELAY);
        }

        singleSlotSelectedVisual.gameObject.SetActive(false);
        multiSlotSelectedVisual.gameObject.SetActive(false);

        // Base gold for one reel, so each reel still spinning counts once in the multi total.
        lastBaseGold = SingletonConfig<GoldConversion>.Instance.GoldBaseSingle;

        stateMachine.SendEvent("Confirm");

        if (isMulti)
            SingletonConfig<GoldConversion>.Instance.MultiConvert();
        else
            SingletonConfig<GoldConversion>.Instance.SingleConvert();
    }

    private void SetMultiState(bool newIsMulti, bool doForce = false)
    {
        // A repeat selection is skipped unless forced; Reset forces it so the screen redraws after
        // new values are pulled.
        if (newIsMulti == isMulti && doForce == false)
            return;

        isMulti = newIsMulti;
        //show results for extra slots while paused
        for (var i = multiplierSlots.Length - 1; i >= 0; --i)
        {
            multiplierSlots[i].SetActiveState(isMulti || i == 0);
        }

        bool can_convert = SingletonConfig<GoldConversion>.Instance.CanConvertMoreToday;

        singleSlotSelectedVisual.gameObject.SetActive(can_convert && !isMulti);
        multiSlotSelectedVisual.gameObject.SetActive(can_convert && isMulti);

        //update cost value text
        if (!can_convert)
        {
            gemCostValueText.text = "0";
            guaranteedGoldValueText.text = "0";
        }
        else
        {
            gemCostValueText.text = isMulti ? SingletonConfig<GoldConversion>.Instance.GemCostMulti.ToString() : SingletonConfig<GoldConversion>.Instance.GemCostSingle.ToString();
            guaranteedGoldValueText.text = isMulti ? SingletonConfig<GoldConversion>.Instance.GoldBaseMulti.ToString() : SingletonConfig<GoldConversion>.Instance.GoldBaseSingle.ToString();
        }
    }

    private void RefreshGuaranteedGoldValue()
    {
        // Single mode shows reel 0's result. Multi mode adds up stopped reels' results and counts
        // each spinning reel at lastBaseGold. Five reels at base 1000, with two stopped at x2 and
        // x3, give 2000 + 3000 + 3 × 1000 = 8000.
        if(!isMulti)
        {
            guaranteedGoldValueText.text = multiplierSlots[0].GoldDisplayValue.ToString();
        }
        else
        {
            int gold = 0;
            for (int i = 0; i < multiplierSlots.Length; ++i)
            {
                if (multiplierSlots[i].IsSpinning)
                {
                    gold += lastBaseGold;
                }
                else
                {
                    gold += multiplierSlots[i].GoldDisplayValue;
                }
            }
            guaranteedGoldValueText.text = gold.ToString();
        }
    }
}
