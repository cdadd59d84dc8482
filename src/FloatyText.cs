/*
 * Drives a rising, fading popup label. Init writes the text into a separate text object and
 * parents it to the game UI layer. It then starts iTween tweens that move an offset upward, scale
 * the label in, fade it in, and later fade it out. LateUpdate places the text object at this
 * object's position plus that offset each frame. In world mode it projects the position to the UI
 * and hides the label when the projection fails. Completing the fade-out sets WantsToDie. Update
 * then calls Kill, which hands the text object and this anchor back to CombatantLog.
 */
using UnityEngine;

public class FloatyText : MonoBehaviour {

	public bool IsShowing { get; set; }
	public Game.FloatyTextType TextType { get; set; }
	public CombatantLog Logger { get; set; }

	GameObject TextObject;
	ParticleSystemAutoDestroy Destroyer;
	CanvasGroup CanvasGroup;
	Vector3 OffsetPos;
	bool WantsToDie;
	bool Hidden;
	bool UI;

	void Awake() {
	}

	/// <summary>
	/// iTween calls the onupdate and oncomplete handlers by their string names, so renaming
	/// UpdateOffsetPos, UpdateScale, UpdateAlpha, SetIsShowing or SetWantsToDie breaks these
	/// tweens. With the defaults, the rise lasts 0.3 + 0.7 + 0.3 = 1.3 seconds.
	/// </summary>
	public void Init(string text, GameObject text_object, float base_y, float rise_amount, float fade_in_time = 0.3f, float show_time = 0.7f, float fade_out_time = 0.3f, bool ui = false) {
		WantsToDie = false;
		IsShowing = false;
		UI = ui;

		if (text_object) {
			TextObject = text_object;
			OffsetPos = Vector3.zero;
			Destroyer = TextObject.GetComponent<ParticleSystemAutoDestroy>();
			CanvasGroup = TextObject.GetComponent<CanvasGroup>();
			if (CanvasGroup) {
				CanvasGroup.alpha = 0;
            }
			var text_meshPro = TextObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if (text_meshPro) {
				text_meshPro.text = text;
			}
			var text_mesh = TextObject.GetComponentInChildren<TextMesh>();
			if (text_mesh) {
				text_mesh.text = text;
            }
			TextObject.transform.SetParent(Game.Instance.GameUILayer, false);
			var pos = transform.position;
			if (UI) {
				TextObject.transform.position = pos + OffsetPos;
            }
			else if (Game.WorldPosToUI(transform.position, ref pos)) {
				TextObject.transform.localPosition = pos + OffsetPos;
				Hidden = false;
			}
			else {
				Hidden = true;
			}

			iTween.ValueTo(gameObject,
				iTween.Hash("from", new Vector3(0, base_y, 0), "to", new Vector3(0, base_y + rise_amount, 0),
					"time", fade_in_time + show_time + fade_out_time, "onupdate", "UpdateOffsetPos",
					"easetype", iTween.EaseType.linear));

			iTween.ValueTo(gameObject,
				iTween.Hash("from", new Vector3(0, 0, 0), "to", new Vector3(1, 1, 1),
					"time", fade_in_time, "onupdate", "UpdateScale", "oncomplete", "SetIsShowing", "easetype", iTween.EaseType.easeOutBack));

			iTween.ValueTo(gameObject,
				iTween.Hash("from", 0.0f, "to", 1.0f, "time", fade_in_time, "onupdate", "UpdateAlpha",
					"easetype", iTween.EaseType.easeInCubic));

			// The delay is fade_in_time + show_time. With the defaults, the fade-out runs from 1.0
			// to 1.3 seconds and ends with the rise.
			iTween.ValueTo(gameObject,
				iTween.Hash("from", 1.0f, "to", 0.0f, "time", fade_out_time, "delay", show_time + fade_in_time,
					"onupdate", "UpdateAlpha", "oncomplete", "SetWantsToDie", "easetype", iTween.EaseType.easeInCubic));

			GameObject flare = null;
			// If several children are named Flare, the last one found is used.
			foreach(Transform t in text_object.transform) {
				if (t.name == "Flare") {
					flare = t.gameObject;
                }
            }
			if (flare) {
				flare.transform.localScale = Vector3.zero;

				iTween.ScaleTo(flare, iTween.Hash("scale", Vector3.one,
					"time", fade_in_time, "easetype", iTween.EaseType.easeOutBack));

				iTween.ScaleTo(flare, iTween.Hash("scale", new Vector3(0, 0.5f, 0),
					"time", fade_out_time, "delay", fade_in_time + show_time, "easetype", iTween.EaseType.easeInCubic));
			}
		}
	}

	void LateUpdate() {
		if (TextObject && !WantsToDie) {
			var pos = transform.position;
			if (UI) {
				TextObject.transform.position = pos + OffsetPos;
			}
			else if (Game.WorldPosToUI(transform.position, ref pos)) {
				TextObject.transform.localPosition = pos + OffsetPos;
				Hidden = false;
			}
			else {
				Hidden = true;
			}
		}
	}

	void Update() {
		// This path kills the popup only when the text object had no ParticleSystemAutoDestroy
		// component.
		if (WantsToDie && Destroyer == null) {
			Kill();
		}
	}

	public void SetWantsToDie() {
		WantsToDie = true;
	}

	public void SetIsShowing() {
		IsShowing = true;
	}

	public void UpdateAlpha(float alpha) {
		if (CanvasGroup) {
			if (Hidden) {
				CanvasGroup.alpha = 0.0f;
			}
			else {
				CanvasGroup.alpha = alpha;
			}
        }
	}

	public void UpdateOffsetPos(Vector3 offset_pos) {
		OffsetPos = offset_pos;
	}

	public void UpdateScale(Vector3 scale) {
		if (TextObject) {
			TextObject.transform.localScale = scale;
        }
	}

	void Kill() {
		if (TextObject) {
			CombatantLog.ReturnTextObject(TextType, TextObject);
        }
		CombatantLog.ReturnAnchor(Logger, this.gameObject);
		// Clearing the flag stops Update from calling Kill again on the next frame.
		WantsToDie = false;
	}
}
