/*
 * Pans a map camera with one-finger drags, keeps it inside a collider's bounds, and moves it to
 * named preset views. Once the map onboarding step is complete, Update either coasts on inertia
 * while no finger is down, or turns a drag into a horizontal offset by raycasting the old and new
 * touch points onto layer 11. LateUpdate clears PreventSelection after movement settles. The
 * override methods look up an OverrideData by key, switch the active bounds and tween or snap
 * through InterpolateTo.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using AdvancedInspector;

public class TouchCamera : MonoBehaviour {

	/// <summary>
	/// A named camera preset. Pos is an offset from a base object unless PositionIsWorldSpace is
	/// set. MoveToCentreOfBounds uses the bounds centre instead, with Pos.y as a height offset.
	/// Each flag hides the other in the inspector.
	/// </summary>
	[Serializable]
	public class OverrideData {
		public Collider CameraBounds;
		[Inspect("NotMoveToCentre")]
		public bool PositionIsWorldSpace = false;
		[Inspect("NotWorldSpace")]
		public bool MoveToCentreOfBounds = false;
		[FormerlySerializedAs("CameraOffset")]
		public Vector3 Pos;
		public Quaternion Rotation;
		public float Time;
		public bool ZoomedIn = false;

		private bool NotMoveToCentre() {
			return !MoveToCentreOfBounds;
		}

		private bool NotWorldSpace() {
			return !PositionIsWorldSpace;
		}
	}

	[Serializable]
	public class CameraOverrideDictionary : UDictionary<string, OverrideData> { }

	// Editor
	public string cameraOverideToSaveTo;
	public CameraOverrideDictionary CameraOverrides = new CameraOverrideDictionary();
	public Collider DefaultCameraBounds;
	/// <summary>
	/// The bounds being enforced. It starts as DefaultCameraBounds and the override methods swap
	/// it. Every movement path reads it, so it must not be null.
	/// </summary>
	private Collider ActiveCameraBounds;
	public float friction = 0.95f;
	public float stayInBoundsForce = 0.5f;
	public float maxDistOutsideBounds = 0.5f;

	// Public Properties
	public bool PreventSelection {
		get;
		private set;
	}
	public bool Zooming {
		get;
		set;
	}
	public bool DisableMovement {
		get;
		set;
	}
	public bool ZoomedIn {
		get;
		set;
	}

	// Private
	private static List<RaycastResult> tempRaycastResults = new List<RaycastResult>();
	Vector2 oldTouchVector;
	float oldTouchDistance;
	/// <summary>
	/// Slot 0 holds the previous frame's one-finger screen point. When it is null, the next
	/// one-finger frame only records a position.
	/// </summary>
	Vector2?[] oldTouchPositions = { null, null };
	Vector3? oldRaycastPosition = null;

	// Touch-related values

	private int TouchCount {
		get {
			return Input.touchCount;
		}
	}

	private Vector3 inertia;

	private static Vector2 GetTouchPosition(int touch) {
		return Input.GetTouch(touch).position;
	}

	/// <summary>
	/// Casts through this object's Camera against layer 11 only (mask 2048). Returns the hit point,
	/// or zero and false when nothing is hit.
	/// </summary>
	private bool RayCast(Vector2 screen_pos, out Vector3 pos) {
		Ray ray = GetComponent<Camera>().ScreenPointToRay(new Vector3(screen_pos.x, screen_pos.y, 0));
		RaycastHit hit;

		const int list = (1 << 11);
		if (Physics.Raycast(ray, out hit, float.PositiveInfinity, list)) {
			pos = hit.point;
			return true;
		} else {
			pos = Vector3.zero;
			return false;
		}
	}

	private void OnUpdateMovement(Vector3 v) {
		transform.position += v;
		ConstrainPosition();
	}

	private void Awake() {
		ActiveCameraBounds = DefaultCameraBounds;

		// Hacky windows fix to get an aspect ratio for determining the height in constrain height.
		Canvas canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
		// Scales each override's box bounds on x by the canvas height/width ratio, moved halfway
		// toward 1. A 1920×1080 canvas gives 0.5625, which becomes 0.78125. Non-box bounds and the
		// default bounds are left unchanged.
		if (canvas) {
			RectTransform canvas_rect = canvas.transform as RectTransform;
			var ratio = canvas_rect.rect.height / canvas_rect.rect.width;
			var lerp = 0.5f;
			ratio = Mathf.Lerp(ratio, 1.0f, lerp);
			foreach (var pair in CameraOverrides) {
				BoxCollider collider = pair.Value.CameraBounds as BoxCollider;
				if (collider == null) {
					continue;
				}
				collider.size = new Vector3(collider.size.x * ratio, collider.size.y, collider.size.z);
				pair.Value.CameraBounds = collider;
			}
		}
	}

	// Touch
	private void LateUpdate() {
		// Selection is re-allowed only once there is no touch and the inertia has dropped below
		// the small-drag threshold, so a tap that ends a fling doesn't select.
		if (TouchCount == 0 || DisableMovement) {
			if (inertia.sqrMagnitude < 0.05564f) {
				PreventSelection = false;
			}
		}
	}

	/// <summary>
	/// True when any EventSystem raycaster hits something under the touch. It reuses one static
	/// result list, the touch index must exist, and it returns false when there is no EventSystem.
	/// </summary>
	public static bool IsTouchOverGUI(int touch = 0) {
		EventSystem es = EventSystem.current;
		if (es != null) {
			PointerEventData pointer = new PointerEventData(es);
			Vector2 touch_position = GetTouchPosition(touch);
			pointer.position = new Vector2(touch_position.x, touch_position.y);
			tempRaycastResults.Clear();
			es.RaycastAll(pointer, tempRaycastResults);
			return tempRaycastResults.Count > 0;
		}
		return false;
	}

	private void Update() {
		if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("InteractWithMap")) {
			return;
		}

		if (Zooming) {
			inertia *= 0.75f;
		}

		// With no finger down, or movement disabled, the drag state is cleared and the camera
		// coasts. Disabling zeroes inertia at once. Otherwise friction 0.95 turns an inertia of 1
		// into about 0.6 after 10 frames.
		if (TouchCount == 0 || DisableMovement) {
			oldTouchPositions[0] = null;
			oldTouchPositions[1] = null;
			oldRaycastPosition = null;
			if (DisableMovement) {
				inertia *= 0f;
			} else {
				inertia *= friction;
			}

			transform.position += inertia;
			ConstrainPosition();
		}

		else {
			// A touch that starts over UI is ignored, but a drag already under way continues over
			// UI.
			if (EventSystem.current != null && IsTouchOverGUI()) {
				if (oldTouchPositions [0] == null) {
					return;
				}
			}

			// One-finger touch: tap
			if (TouchCount == 1) {
				// Not moving
				// Record touch position
				if (oldTouchPositions [0] == null || oldTouchPositions [1] != null) {
					oldTouchPositions[0] = GetTouchPosition(0);
					oldTouchPositions [1] = null;
				} else {
					// One-finger move
					Vector2 newTouchPosition = GetTouchPosition(0);

					Vector3 pos = Vector3.zero;
					Vector3 old_pos = Vector3.zero;

					if (oldTouchPositions[0] != null) {
						// Both screen points must hit layer 11. The camera moves by the old hit
						// minus the new hit, with y zeroed, so the ground stays under the finger
						// and the height is unchanged.
						if (RayCast(oldTouchPositions[0].Value, out old_pos) && RayCast(newTouchPosition, out pos)) {
							Vector3 offset_pos = old_pos - pos;
							offset_pos.y = 0;
							Vector3 newpos = transform.position + offset_pos;
							// Outside the bounds the drag is damped. With maxDistOutsideBounds
							// 0.5, a target 0.25 outside moves only half the offset, and one 0.5
							// or more outside does not move.
							if (!ActiveCameraBounds.bounds.Contains(newpos)) {
								Vector3 closest_pt = ActiveCameraBounds.ClosestPointOnBounds(newpos);
								Vector3 dir_to_pt = closest_pt - newpos;
								float dist = dir_to_pt.magnitude;
								float lerp_value = Mathf.Clamp01(dist / maxDistOutsideBounds);
								Vector3 lerped_pos = Vector3.Lerp(newpos, transform.position, lerp_value);
								offset_pos = lerped_pos - transform.position;
								transform.position += offset_pos;
							} else {
								transform.position += offset_pos;
							}
							if (offset_pos.sqrMagnitude < 0.05564f) {
								inertia = Vector3.zero;
							} else {

								PreventSelection = true;
								inertia = offset_pos;
							}
						}
					}

					// Record for next frame
					oldTouchPositions [0] = newTouchPosition;
				}
			} else {
				// With two or more fingers, the drag anchor is dropped so the next one-finger
				// frame re-records, and the camera is only kept in bounds.
				oldTouchPositions[0] = null;
				ConstrainPosition();
			}
		}
	}

	/// <summary>
	/// A time of 0 or less stops any tween on this object and snaps. Otherwise position and
	/// rotation tween together, and Zooming stays true until FinishedZooming runs after that many
	/// seconds. A timer set by an earlier call still fires on its own schedule.
	/// </summary>
	public void InterpolateTo(Vector3 pos, Quaternion rotation, float time, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic) {
		if (time <= 0) {
			iTween.Stop(gameObject);
			transform.position = pos;
			transform.rotation = rotation;
		} else {
			Zooming = true;
			iTween.MoveTo(gameObject, iTween.Hash("position", pos, "islocal", false, "easetype", ease_type, "time", time));
			iTween.RotateTo(gameObject, iTween.Hash("rotation", rotation.eulerAngles, "easetype", ease_type, "time", time));
			Invoke("FinishedZooming", time);
		}
	}

	private void FinishedZooming() {
		Zooming = false;
	}

	/// <summary>
	/// Snaps to the base position plus Pos. Bounds, ZoomedIn and the world-space and centre flags
	/// are ignored; unknown keys do nothing.
	/// </summary>
	public void SetOverridePosition(string str, GameObject base_object) {
		if (CameraOverrides.ContainsKey(str)) {
			OverrideData item = CameraOverrides[str];
			Vector3 pos = base_object.transform.position + item.Pos;
			InterpolateTo(pos, item.Rotation, 0.0f);
		}
	}

	// Modifications
	public void ApplyOverride(string str, GameObject base_object, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic) {
		if (CameraOverrides.ContainsKey(str)) {
			OverrideData item = CameraOverrides[str];
			ZoomedIn = item.ZoomedIn;
			// A preset with no bounds of its own falls back to the default bounds, so an earlier
			// preset's bounds are not carried over.
			if (item.CameraBounds) {
				ActiveCameraBounds = item.CameraBounds;
			} else {
				ActiveCameraBounds = DefaultCameraBounds;
			}
			Vector3 pos = GetRelativePos(base_object, ActiveCameraBounds, item);
			InterpolateTo(pos, item.Rotation, item.Time, ease_type);
		}
	}

	public void ApplyOverrideInstant(string str, GameObject base_object) {
		if (CameraOverrides.ContainsKey(str)) {
			OverrideData item = CameraOverrides[str];
			ZoomedIn = item.ZoomedIn;
			// Pick active bounds
			if (item.CameraBounds) {
				ActiveCameraBounds = item.CameraBounds;
			} else {
				ActiveCameraBounds = DefaultCameraBounds;
			}
			Vector3 pos = GetRelativePos(base_object, ActiveCameraBounds, item);
			InterpolateTo(pos, item.Rotation, 0f);
		}
	}

	/// <summary>
	/// With base (10,0,5) and Pos (0,8,-4), the relative case gives (10,8,1). World space uses Pos
	/// as it is.
	/// </summary>
	private Vector3 GetRelativePos(GameObject base_object, Collider collider, OverrideData item) {
		Vector3 pos = base_object.transform.position + item.Pos;
		// is world space is the overide
		if (item.PositionIsWorldSpace) {
			pos = item.Pos;
		}
		// else is centre? (or else use relative pos)
		else if (item.MoveToCentreOfBounds) {
			pos = collider.bounds.center;
			pos.y = base_object.transform.position.y + item.Pos.y;
		}
		return pos;
	}

	private void ShowDungeonUI() {
		// Sending the 'Appeared' message to the PlayMakerFSM on Dungeon Map object.
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Appeared");
	}

	private void CloseDungeonUI() {
		// Sending the 'Disappeared' message to the PlayMakerFSM on Dungeon Map object.
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Disappeared");
	}

	private void UpdateHeight(float height) {
		// Adjust camera position
		Vector3 cameraPosition = transform.position;
		cameraPosition.y = height;
		transform.position = cameraPosition;
	}

	/// <summary>
	/// Moves stayInBoundsForce of the way to the nearest point on the bounds. At 0.5, a camera 2
	/// units out ends 1 unit out, so it eases back over several calls.
	/// </summary>
	private void ConstrainPosition() {
		if (!ActiveCameraBounds.bounds.Contains(transform.position)) {
			Vector3 tempPosition = ActiveCameraBounds.ClosestPointOnBounds(transform.position);
			transform.position = Vector3.Lerp(transform.position, tempPosition, stayInBoundsForce);
		}
	}

}
