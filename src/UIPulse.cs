using UnityEngine;

/// <summary>
/// Pulses its object's scale up to MaxScale to draw the eye; Remove puts the size back.
/// </summary>
public class UIPulse : MonoBehaviour
{
	public float MaxScale = 1.15f;
	public float Speed = 6f;

	private Vector3 baseScale;
	private float timer;

	void Awake()
	{
		baseScale = transform.localScale;
	}

	void Update()
	{
		timer += Time.unscaledDeltaTime;
		float t = (1f - Mathf.Cos(timer * Speed)) * 0.5f;
		transform.localScale = baseScale * Mathf.Lerp(1f, MaxScale, t);
	}

	void OnDisable()
	{
		timer = 0f;
		transform.localScale = baseScale;
	}

	public void Remove()
	{
		transform.localScale = baseScale;
		Destroy(this);
	}
}
