/*
 * Moves a pointer back and forth between two RectTransforms with smoothstep easing, holding it at
 * each end for paddingTime before looping.
 */
using UnityEngine;

public class DragIndicator : MonoBehaviour
{
    [SerializeField] RectTransform pointer;
    public RectTransform from;
    public RectTransform to;
    [SerializeField] float dragTime;
    [SerializeField] float paddingTime;

    float currentTime;

    void OnEnable()
    {
        // Starting at minus paddingTime holds the pointer at the start point for paddingTime
        // seconds, because the time is clamped to zero.
        currentTime = -paddingTime;
    }

    // Update is called once per frame
    void Update()
    {
        if (from && to)
        {
            // Example with dragTime 1 and paddingTime 0.5: the pointer holds 0.5 s at from, moves
            // for 1 s, holds 0.5 s at to, then restarts, a 2 s cycle.
            float t = Mathf.Clamp(currentTime, 0, dragTime);
            float smoothStep = Mathf.SmoothStep(0, 1, (t / dragTime));
            UpdatePos(smoothStep);


            currentTime += UnityEngine.Time.deltaTime;
            if (currentTime > (dragTime + paddingTime))
            {
                currentTime = -paddingTime;
            }
        }
    }

    Vector3 GetRectPos(RectTransform rt)
    {
        return rt.position;
    }
    public void UpdatePos(float interp)
    {
        pointer.position = Vector3.Lerp(GetRectPos(from), GetRectPos(to), interp);
    }
}
