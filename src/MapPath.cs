using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A map path between locations: its images fill in over time, bright when open, dull when next to
/// open.
/// </summary>
public class MapPath : MonoBehaviour
{
	public Color BrightColor = Color.white;
	public Color DullColor = new Color(0.4f, 0.4f, 0.4f, 1f);

	private float fill = 1f;
	private float fillSpeed;

	public void ShowBright(float time)
	{
		Show(BrightColor, time);
	}

	public void ShowDull(float time)
	{
		Show(DullColor, time);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}

	void Show(Color color, float time)
	{
		gameObject.SetActive(true);
		foreach (Image image in GetComponentsInChildren<Image>(true))
			image.color = color;
		fill = time > 0f ? 0f : 1f;
		fillSpeed = time > 0f ? 1f / time : 0f;
		Apply();
	}

	void Update()
	{
		if (fill >= 1f)
			return;
		fill = Mathf.Min(1f, fill + fillSpeed * Time.deltaTime);
		Apply();
	}

	void Apply()
	{
		foreach (Image image in GetComponentsInChildren<Image>(true))
			image.fillAmount = fill;
	}
}
