using UnityEngine;

/// <summary>
/// Pops its object in when enabled: the scale grows from zero past full size and settles back.
/// </summary>
public class UIPop : MonoBehaviour
{
	public float Duration = 0.3f;
	public float Overshoot = 1.70158f;

	private Vector3 baseScale;
	private float timer;

	void Awake()
	{
		baseScale = transform.localScale;
	}

	void OnEnable()
	{
		Reset();
	}

	void Update()
	{
		if (timer > Duration)
			return;
		timer += Time.deltaTime;
		float t = (Duration > 0f ? Mathf.Clamp01(timer / Duration) : 1f) - 1f;
		float eased = 1f + (Overshoot + 1f) * t * t * t + Overshoot * t * t;
		transform.localScale = LerpWithoutClamp(Vector3.zero, baseScale, eased);
	}

	public void Reset()
	{
		timer = 0f;
		transform.localScale = Vector3.zero;
	}

	public static Vector3 LerpWithoutClamp(Vector3 a, Vector3 b, float t)
	{
		return a + (b - a) * t;
	}
}
