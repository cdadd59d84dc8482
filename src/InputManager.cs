/*
 * Detects a single tap each frame, either one touch ending or the left mouse button being
 * released, and raycasts it through the main camera. It publishes what was tapped in fields that
 * other scripts read through the static instance.
 */
using UnityEngine;

public class InputManager : MonoBehaviour {

	public static InputManager Instance = null;
	public bool Touch = true;
	public bool Tap;
	public GameObject TouchedObject;
	public Vector2 TouchScreenPosition = Vector2.zero;
	public Vector3 TouchHitPosition = Vector3.zero;

	void Awake(){
		// Set up Singleton
		if (!Instance){
			Instance = this;
		}
	}

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		Tap = GetSingleTap(ref TouchScreenPosition);
		// Cleared every frame, so it is non-null only in the frame of a tap that hit a collider;
		// TouchHitPosition keeps its last value on a miss.
		TouchedObject = null;
		if(Tap){
			Ray ray = Camera.main.ScreenPointToRay(TouchScreenPosition);
			RaycastHit hit;
			if(Physics.Raycast(ray, out hit)){
				TouchedObject = hit.collider.gameObject;
				TouchHitPosition = hit.point;
			}
		}
	}
	
	bool GetSingleTouchDown(ref Vector2 v){
		// Mobile
		if (Input.touchCount == 1) { 
			Touch touch = Input.GetTouch (0); 
			if (touch.phase == TouchPhase.Began){ 
				v = touch.position; 
				return true; 
			} 
		} 
		// Mouse 
		else if (Input.GetMouseButtonDown (0)){ 
			v = Input.mousePosition; 
			return true; 
		} 
		return false;
	}
	
	bool GetSingleTap(ref Vector2 v){
		// Mobile
		if (Input.touchCount == 1) { 
			Touch touch = Input.GetTouch (0); 
			if (touch.phase == TouchPhase.Ended){ 
				v = touch.position; 
				return true; 
			} 
		} 
		// Mouse 
		else if (Input.GetMouseButtonUp (0)){ 
			v = Input.mousePosition; 
			return true; 
		} 
		return false;
	}
}
