using UnityEngine;

/// <summary>
/// Onboarding focus frame: covers a target RectTransform, grown by a padding on each side.
/// </summary>
public class UIFocus : MonoBehaviour
{
	private readonly Vector3[] corners = new Vector3[4];

	public void FocusOn(RectTransform target, Vector2 padding)
	{
		RectTransform rt = (RectTransform)transform;
		target.GetWorldCorners(corners);
		rt.position = (corners[0] + corners[2]) * 0.5f;
		Vector3 scale = rt.lossyScale;
		Vector3 size = corners[2] - corners[0];
		rt.sizeDelta = new Vector2(size.x / scale.x, size.y / scale.y) + padding * 2.0f;
	}
}
