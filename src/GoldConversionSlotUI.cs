/*
 * Animates one reel of multiplier labels that scrolls, slows and lands on a result. StartSpinning
 * and ShowResult set the state, and Update then runs the spin, start-up and stop phases each frame
 * on unscaled time. The state moves from IDLE through SPINNING_UP, SPINNING and STOPPING and back
 * to IDLE. Every label's position comes from a single scroll offset, slotYPos, and its text from
 * multiplierIndex, which wraps around the multiplier list. When the reel settles, it shows the
 * awarded gold and invokes OnSlotStopped.
 */
using System;
using TMPro;
using UnityEngine;

[Serializable]
public class GoldConversionSlotUI : MonoBehaviour
{
    private const float STARTING_Y_OFFSET = 85f;
    private const float STOP_Y_OFFSET = 0f;

    private const float Y_MAX_SPEED = 2931f;
    private const float Y_ACCELERATION = 2000f;

    private enum SlotState { IDLE, SPINNING_UP, SPINNING, STOPPING }

    [SerializeField] private Transform inactiveBackground; //inactive appearance
    [SerializeField] private Transform activeBackground; //active appearance
    [SerializeField] private UnityEngine.UI.Image multipliersClippingContainer;
    [SerializeField] private Transform bucksReceivedContainer;
    [SerializeField] private TextMeshProUGUI[] multiplierTexts;

    [SerializeField] private TextMeshProUGUI bucksReceivedValueText;
    private int[] multipliers = new int[] { 1 }; //currently available multipliers

    public Action OnSlotStopped;

    private SlotState currentState;

    public bool IsWaitingToStart { get { return startDelay > 0f; } }
    public bool IsSpinning { get { return currentState != SlotState.IDLE; } }
    /// <summary>
    /// Counts only reels whose active background is shown, so reels hidden in single mode never
    /// hold up code that waits for every reel.
    /// </summary>
    public bool IsSlotActive { get { return activeBackground.gameObject.activeInHierarchy && (IsSpinning || IsWaitingToStart); } }

    private float multiplierVerticalSpacing;
    private float multiplierTextHeight;
    /// <summary>
    /// Rest offset of a stopped reel: height 300, spacing 100 and text height 40 give 150 - 100 +
    /// 20 = 70.
    /// </summary>
    private float stopYPosition { get { return multipliersClippingContainer.rectTransform.sizeDelta.y * 0.5f - multiplierVerticalSpacing + multiplierTextHeight * 0.5f; } }

    private float slotYPos; //0 is the top of the container
    private float slotYTargetVelocity;
    private float slotYVelocity;
    /// <summary>
    /// Index into multipliers of the value on the first label; label i shows the entry i places
    /// further on.
    /// </summary>
    private int multiplierIndex;

    private float startDelay;
    private float stopDelay;
    private int stopIdx; //multiplier to land on at end of stopping
    private bool resultPending; //ShowResult was called since the last StartSpinning
    private int displayGold; //base gold ($) awarded with multiplier
    public int GoldDisplayValue { get { return displayGold; } }

    public void Reset(int[] newMultipliers)
    {
        multipliers = newMultipliers;

        // Spacing spreads the labels over the container height, so height 300 with 4 labels gives
        // 100. Finite spacing needs at least two labels, and the text update's modulo needs a
        // non-empty multiplier list.
        multiplierVerticalSpacing = multipliersClippingContainer.rectTransform.sizeDelta.y / (multiplierTexts.Length - 1);
        multiplierTextHeight = multiplierTexts[0].rectTransform.sizeDelta.y;
        slotYPos = STARTING_Y_OFFSET;
        slotYVelocity = 0f;
        multiplierIndex = 0;
        currentState = SlotState.IDLE;
        UpdateMultiplierTextPosition();
        UpdateMultiplierText();

        bucksReceivedContainer.gameObject.SetActive(false);
    }

    public void SetActiveState(bool isActive)
    {
        inactiveBackground.gameObject.SetActive(!isActive);
        activeBackground.gameObject.SetActive(isActive);
        multipliersClippingContainer.gameObject.SetActive(isActive);
    }
          
    public void StartSpinning(float delay)
    {
        currentState = SlotState.SPINNING_UP;
        startDelay = delay;
        slotYVelocity = 0f;
        resultPending = false;

        if (startDelay <= 0f)
            OnStartBegin();
    }

    public void ShowResult(int multipler, int bucksReceived, float delay)
    {
        // A result can arrive in any state. During spin-up the state is kept, and resultPending
        // makes UpdateStarting switch to STOPPING once the reel is up to speed. In any other state
        // the reel goes straight to STOPPING, and with no delay the stop begins here.
        if (currentState != SlotState.SPINNING_UP) //immediate result, skip spinning up
            currentState = SlotState.STOPPING;

        this.stopDelay = delay;
        resultPending = true;

        //set the idx to stop at
        stopIdx = 0;
        // Searches from the end, then steps back one so that label 1 ends on the result. With [1,
        // 5, 2] and a result of 5, the match at index 1 gives stopIdx 0, and label 1 shows 5. A
        // result of 1 gives 0 - 1, wrapped to 2. A value not in the list lands on multipliers[0].
        for(var i = multipliers.Length - 1; i >= 0; --i)
        {
            if (multipliers[i] != multipler)
                continue;

            stopIdx = i;
            break;
        }
        stopIdx--;
        if (stopIdx < 0)
            stopIdx += multipliers.Length;

        //was spinnning up or with no stop delay
        if (currentState == SlotState.STOPPING && stopDelay <= 0f)
            OnStopBegin();

        // Base times multiplier: 500 at x3 shows 1500.
        displayGold = bucksReceived * multipler;
        bucksReceivedValueText.text = displayGold.ToString();
    }

    private void Update()
    {
        UpdateSpin();
        UpdateStarting();
        UpdateStopping();
    }

    private void UpdateSpin()
    {
        // Free spinning continues through the stop delay, so the reel keeps scrolling until its
        // turn to stop. After that, UpdateStopping moves it.
        if(currentState == SlotState.IDLE || (currentState == SlotState.STOPPING && stopDelay <= 0f))
        {
            return;
        }
        
        // Velocity changes by at most 2000 units per second, so reaching full speed of 2931 from
        // rest takes about 1.47 seconds.
        slotYVelocity = Mathf.MoveTowards(slotYVelocity, slotYTargetVelocity, Time.unscaledDeltaTime * Y_ACCELERATION);

        slotYPos -= slotYVelocity * Time.unscaledDeltaTime;
        var prevMultiIndex = multiplierIndex;
        // Each time the offset passes zero, it jumps back up one spacing and the reel advances one
        // entry.
        while (slotYPos < 0)
        {
            slotYPos += multiplierVerticalSpacing;
            multiplierIndex++;
        }

        UpdateMultiplierTextPosition();

        if ( multiplierIndex >= multipliers.Length )
            multiplierIndex = multiplierIndex % multipliers.Length;

        //only bother to update the text once the multiplier changes
        if ( multiplierIndex != prevMultiIndex )
            UpdateMultiplierText();
    }

    private void UpdateMultiplierText()
    {
        int multiIdx = 0;
        for (var i = multiplierTexts.Length - 1; i >= 0; --i)
        {
            // With multipliers [1, 5, 2], index 2 and four labels, the labels read X2, X1, X5, X2.
            multiIdx = (multiplierIndex + i) % multipliers.Length;
            multiplierTexts[i].text = "X" + multipliers[multiIdx];
        }
    }

    //move the positions of the multipliers to accommodate the scrolling
    private void UpdateMultiplierTextPosition()
    {
        Vector3 pos;
        for(var i = multiplierTexts.Length - 1; i >= 0; --i)
        {
            pos = multiplierTexts[i].rectTransform.localPosition;
            pos.y = slotYPos + i * multiplierVerticalSpacing;
            multiplierTexts[i].rectTransform.localPosition = pos;
        }
    }

    private void UpdateStarting()
    {
        if (currentState != SlotState.SPINNING_UP)
            return;

        if(startDelay > 0)
        {
            startDelay -= Time.unscaledDeltaTime;
            if (startDelay <= 0f)
                OnStartBegin();
            else
                return;
        }

        // The reel counts as up to speed within 0.02 of the target. A pending result means
        // ShowResult came in during spin-up.
        if (Mathf.Abs(slotYVelocity - slotYTargetVelocity) < 0.02f)
        {
            currentState = (stopDelay > 0 || resultPending) ? SlotState.STOPPING : SlotState.SPINNING; //if "stop" was called during spinup
            if (currentState == SlotState.STOPPING && stopDelay <= 0f)
                OnStopBegin();
        }
    }

    private void UpdateStopping()
    {
        if (currentState != SlotState.STOPPING)
            return;

        if(stopDelay > 0f)
        {
            stopDelay -= Time.unscaledDeltaTime;
            if (stopDelay <= 0f)
                OnStopBegin();
            else
                return;
        }

        // A spring toward the rest offset: being 10 units short gives a target of 100 units per
        // second, so the reel slows as it closes in. This phase adds velocity to the offset, which
        // is the opposite sign from free spinning.
        slotYTargetVelocity = 10f * (stopYPosition - slotYPos);
        slotYVelocity = Mathf.MoveTowards(slotYVelocity, slotYTargetVelocity, Time.unscaledDeltaTime * Y_ACCELERATION);
        slotYPos += slotYVelocity * Time.unscaledDeltaTime;

        UpdateMultiplierTextPosition();

        // The reel ends only when it is within half a unit of rest and nearly still, so the
        // overshoot from the stop's kick must settle first.
        if(Mathf.Abs(stopYPosition - slotYPos) < 0.5f && Mathf.Abs(slotYVelocity) < 0.2f)
        {
            OnStopEnd();
        }
    }

    private void OnStartBegin()
    {
        slotYTargetVelocity = Y_MAX_SPEED;
    }

    private void OnStopBegin()
    {
        // The reel jumps to its rest offset and final index, then gets a kick of -293.1, a tenth
        // of full speed. The kick carries the offset below rest before the spring pulls it back.
        slotYVelocity = -Y_MAX_SPEED * 0.1f;

        slotYPos = stopYPosition;
        slotYTargetVelocity = 0f;
        multiplierIndex = stopIdx;
        UpdateMultiplierText();
    }

    private void OnStopEnd()
    {
        // The state is set to IDLE before the callback, so a listener already sees this reel as
        // stopped.
        slotYPos = stopYPosition;
        UpdateMultiplierTextPosition();
        bucksReceivedContainer.gameObject.SetActive(true);

        currentState = SlotState.IDLE;

        if (OnSlotStopped != null)
            OnSlotStopped();
    }
}
