/*
 * Rotates a prize wheel about its z axis in three phases and stops it on a chosen reward. Populate
 * first places one reward icon on each slice and records the reward ids in slice order.
 * StartSpinning begins a speed-up phase, which chains into full-turn phases through KeepSpinning.
 * StopSpinning sets a flag that the running phase checks when it finishes, then plays a final
 * phase ending on the requested slice. All phases run through the SpinTheWheel coroutine, which
 * eases the angle along an AnimationCurve and moves the status on to the next phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpinningWheel : MonoBehaviour
{
    public enum Status
    {
        Stopped,
        Starting,
        Spinning,
        Stopping,
    }
	
	/// <summary>
	/// Holds reward ids in the same order as slices, so a list index is also a slice index.
	/// </summary>
	List<string> prizes = new List<string>(); 
    [HideInInspector]
    public List<RewardContainer> Rewards { get; set; }

    public List<GameObject> slices;
    
    public AnimationCurve animationCurveStarting;
    public AnimationCurve animationCurveKeepSpinning;
    public AnimationCurve animationCurveStopping;
    
    public int startNumSpins;
    public int startTotalTime;
    
    public int continueNumSpins;
    public int continueTotalTime;

    public int stopNumSpins;
    public int stopTotalTime;

    private bool stopSpinning;

    /// <summary>
    /// Set in Start, so slices must already be filled in there. For example, 8 slices give 45° per
    /// slice.
    /// </summary>
    private float anglePerItem;

    Status status;

    void Start()
    {
        stopSpinning = false;
        status = Status.Stopped;
        anglePerItem = 360f / slices.Count;
    }

    /// <summary>
    /// Reward i goes onto slice i, so Rewards may not have more entries than slices. On-demand
    /// cards are loaded before their icon is built.
    /// </summary>
    public IEnumerator Populate()
    {
        if (Rewards != null)
        {
	        prizes.Clear();

	        for (int i = 0; i < Rewards.Count; ++i)
	        {
		        if (Rewards[i].type == RewardContainerType.OnDemandCard)
		        {
			        // Waiting here ensures the card's data is loaded before CreateRewardGO uses
			        // it.
			        yield return Rewards[i].onDemandCard.Load(this);
                }

		        GameObject go = Rewards[i].CreateRewardGO();
                go.transform.SetParent(slices[i].transform, false);
		        go.transform.localPosition = new Vector3(23, 0, 0);
		        go.transform.localEulerAngles = new Vector3(0, 0, 20);
		        go.transform.localScale = new Vector3(.45f, .45f, 1);
		        RewardUI reward_ui = go.GetComponent<RewardUI>();
                if (reward_ui)
                {
                    reward_ui.BG.gameObject.SetActive(false);
                    reward_ui.quantity.gameObject.SetActive(false);
                }

                prizes.Add(Rewards[i].Id);
	        }

	        // The wheel is reset to 0° so that the stop angle worked out from slice positions
	        // lines up.
	        transform.eulerAngles = new Vector3(0, 0, 0);
        }
    }

    public bool IsSpinning()
    {
        // Returns true during Starting, Spinning and Stopping alike, so it only reports false once
        // the stop phase has fully ended.
        return status != Status.Stopped;
    }

    public void StartSpinning()
    {
        status = Status.Starting;
        stopSpinning = false;
        float maxAngle = 360 * startNumSpins;
        // Starting from 0° means each whole-turn phase also ends on a multiple of 360°.
        transform.eulerAngles = new Vector3(0, 0, 0);
        StartCoroutine(SpinTheWheel(startTotalTime, maxAngle, animationCurveStarting));
    }

    public void KeepSpinning()
    {
        status = Status.Spinning;
        float maxAngle = 360 * continueNumSpins;
        StartCoroutine(SpinTheWheel(continueTotalTime, maxAngle, animationCurveKeepSpinning));
    }

    /// <summary>
    /// The wheel ends 360 − index × anglePerItem degrees past whole turns. For example, with 45°
    /// slices, 3 stop spins and index 2, maxAngle is 1080 + 270 = 1350.
    /// </summary>
    public IEnumerator StopSpinning(string reward_id, Action action)
    {
        stopSpinning = true;

        int itemNumber = prizes.FindIndex(x => x == reward_id);        

        float maxAngle = 360 * stopNumSpins + (360 - itemNumber * anglePerItem);

        // The stop phase waits until the current phase sees stopSpinning and switches status to
        // Stopping.
        while (status == Status.Starting || status == Status.Spinning)
            yield return 0;
        
        status = Status.Stopping;
        StartCoroutine(SpinTheWheel(stopTotalTime, maxAngle, animationCurveStopping, action));
    }

    /// <summary>
    /// The target is turned into a negative offset, so the wheel turns clockwise. Starting from 0°
    /// with maxAngle 1350, the curve takes it from 0 to −1350 over the given time.
    /// </summary>
    IEnumerator SpinTheWheel(float time, float maxAngle, AnimationCurve animationCurve, Action action = null)
    {
        float timer = 0.0f;
        float startAngle = transform.eulerAngles.z;
        maxAngle = startAngle - maxAngle;

        while (timer < time)
        {
            float angle = maxAngle * animationCurve.Evaluate(timer / time);
            transform.eulerAngles = new Vector3(0, 0, startAngle + angle);
            timer += Time.deltaTime;
            yield return 0;
        }

        // Snapping to the exact end angle covers the last frame, where the timer overshoots before
        // the curve reaches 1.
        transform.eulerAngles = new Vector3(0, 0, maxAngle + startAngle);
        // A phase that ends while a stop is pending hands over to the waiting StopSpinning
        // coroutine. Otherwise it starts another full-turn phase.
        switch (status)
        {
            case Status.Starting:
            case Status.Spinning:
                if (stopSpinning)
                    status = Status.Stopping;
                else
                    KeepSpinning();
                break;
            case Status.Stopping:
                status = Status.Stopped;
                break;
        }

	    // Only the stop phase receives a callback, so the action runs once the wheel has come to
	    // rest.
	    if (action != null)
        {
            action();
        }
    }
}
