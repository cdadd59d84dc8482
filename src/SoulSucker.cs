using UnityEngine;

/// <summary>
/// A soul-suck effect: starts on the target, flies back to its attachment point, then is destroyed.
/// </summary>
public class SoulSucker : MonoBehaviour
{
	public AttachmentPoint Attachment;
	public float Duration = 1.0f;

	public GameObject SuckTarget { get; set; }

	private float Elapsed = -1.0f;
	private Vector3 StartPosition;

	public void Suck()
	{
		if (SuckTarget)
		{
			transform.position = SuckTarget.transform.position;
		}
		StartPosition = transform.localPosition;
		Elapsed = 0.0f;
	}

	private void Update()
	{
		if (Elapsed < 0.0f)
		{
			return;
		}
		Elapsed += Time.deltaTime;
		float t = Duration > 0.0f ? Mathf.Clamp01(Elapsed / Duration) : 1.0f;
		transform.localPosition = Vector3.Lerp(StartPosition, Vector3.zero, t);
		if (t >= 1.0f)
		{
			Elapsed = -1.0f;
			Destroy(gameObject);
		}
	}
}
