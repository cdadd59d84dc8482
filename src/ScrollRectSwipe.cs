/*
 * A pointer-down records the start time and position, and the matching pointer-up checks the
 * gesture. A drag that is both quick and long enough adds velocity to the ScrollRect on the same
 * object, along the axis the finger moved most.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
 
// This script will detect quick swipes on scrollrects and make them 
//move more, by adding to their velocity and bouncyness based on the swipe.
public class ScrollRectSwipe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
	Vector2 fingerStartPos = Vector2.zero;
	float fingerStartTime;
	bool isSwiping;
	/// <summary>
	/// Distance in screen pixels.
	/// </summary>
	float minSwipeDist = 50f;
	/// <summary>
	/// Time in seconds.
	/// </summary>
	float maxSwipeTime = .5f;
    public float swipeSensitivity = 1f;

    ScrollRect sr;
 
    void Awake()
    {
        sr = GetComponent<ScrollRect>();
    }

    int TouchCount
    {
        get { return Input.touchCount; }
    }

	Vector2 GetTouchPosition()
	{
		// Uses the first touch when there is one, otherwise the mouse position.
		return TouchCount > 0 ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
	}

	void DetectSwipe()
	{
		float touchTime = Time.time - fingerStartTime;
		float dist = (GetTouchPosition() - fingerStartPos).magnitude;
        // Both limits must hold: for example, 200 px in 0.25 s passes, while 200 px in 0.6 s or 40
        // px in 0.1 s does not.
        if (isSwiping && touchTime < maxSwipeTime && dist > minSwipeDist)
        {
			Vector2 scrollVelocity = GetTouchPosition() - fingerStartPos;
			// Keeps only the larger component. A tie zeroes x, so only vertical motion is kept.
			if (Mathf.Abs(scrollVelocity.x) > Mathf.Abs(scrollVelocity.y))
				scrollVelocity.y = 0;
			else
				scrollVelocity.x =0;
            if(sr)
            {
                // Distance over time gives pixels per second, so 200 px in 0.25 s adds 800 times
                // swipeSensitivity.
                Vector2 velocity = scrollVelocity / touchTime * swipeSensitivity;                              
                sr.velocity += velocity;
                // Dirty fix for Unity issue:
                // https://forum.unity.com/threads/scrollrect-bounciness-does-not-work-with-velocity.561806/
                if (sr.content.anchoredPosition == Vector2.zero)
                    sr.content.anchoredPosition = new Vector2(0.00001f, 0.000001f);
            }            
		}
		// Cleared whether or not the gesture counted, so a pointer-up needs a fresh pointer-down
		// before it can count again.
		isSwiping = false;
	}

    public void OnPointerDown(PointerEventData data)
	{
        fingerStartTime = Time.time;
        fingerStartPos = data.position;
        isSwiping = true;
	}

    public void OnPointerUp(PointerEventData data)
	{
		if(isSwiping) 
		{
			DetectSwipe();
		}
	}
}
