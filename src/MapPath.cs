using UnityEngine;
using UnityEngine.UI;

// A path drawn on the map between locations: its images fill in over the given time, bright for
// an open path, dull for the next one to open; Hide removes it.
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
