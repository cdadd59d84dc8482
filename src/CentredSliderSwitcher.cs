/*
 * Fills two images outward from a slider's centre, recomputed every frame and also in the editor.
 * The left image fills as the value falls below the midpoint, and the right image fills as it
 * rises above it.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
[RequireComponent(typeof(RectTransform))]
[ExecuteInEditMode]
public class CentredSliderSwitcher : MonoBehaviour {
    
    private Slider _slider;
    private float _sliderSize;
    public Image _fillLeft;
    public Image _fillRight;

    void Awake() {
		_slider = GetComponent<Slider>();
	}

	void Update() {
		if (_slider && _fillLeft && _fillRight) {
			float t = (_slider.value - _slider.minValue) / (_slider.maxValue - _slider.minValue);
			// t is the value normalised to 0..1. For example, t = 0.25 gives a left fill of 0.5, t
			// = 0.75 gives a right fill of 0.5, and t = 0.5 leaves both empty.
			if (t < 0.5f) {
                _fillLeft.fillAmount = 1 - t * 2;
                _fillRight.fillAmount = 0;
			}
			else {
				_fillLeft.fillAmount = 0;
                _fillRight.fillAmount = t * 2 - 1;
			}
		}
	}

}
