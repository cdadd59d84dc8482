/*
 * Counts down a fixed interval per element, advancing a wrapping element index and raising
 * OnIndexChanged at each change. It also exposes an eased progress value for fading, and Update
 * must be fed the frame's elapsed time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class GauntletEventUIColourCycle
{
    public const float ELEMENT_COLOUR_CHANGE_TIME = 3.0f;

    public Action OnIndexChanged;
    public Card.ECardElement[] elements;

    public float currentProgess { get; private set; }
    public int currentElementIdx;

    private float ratio;
    private float changeTimer;

    public GauntletEventUIColourCycle(Card.ECardElement[] elements)
    {
        this.elements = elements;
        currentElementIdx = 0;
        currentProgess = 0.0f;

        changeTimer = ELEMENT_COLOUR_CHANGE_TIME;
    }

    public void Update( float deltaTime )
    {
        changeTimer -= deltaTime;

        if (changeTimer <= 0.0f)
        {
            // The timer resets to the full interval, so any overshoot past zero is dropped.
            changeTimer = ELEMENT_COLOUR_CHANGE_TIME;
            currentElementIdx++;
            if (currentElementIdx >= elements.Length)
            {
                currentElementIdx = 0;
            }

            if (OnIndexChanged != null)
            {
                OnIndexChanged();
            }
        }

        // Progress runs from 1 just after a change down to 0 when the timer expires; 2.25 s left
        // gives ratio 0.75 and eased 0.875, and 1.5 s gives 0.5.
        ratio = Mathf.Clamp01 ( changeTimer / ELEMENT_COLOUR_CHANGE_TIME );

        currentProgess = easeInOutQuad(0, 1.0f, ratio );
    }

    float easeInOutQuad(float start, float end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1) return end * 0.5f * value * value + start;
        value--;
        return -end * 0.5f * (value * (value - 2) - 1) + start;
    }
}
