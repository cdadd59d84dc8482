/*
 * Drives one reward tile: it reports whether its icon sprite has streamed in and toggles the
 * quantity display. It also flips between front and back faces as RotateTo turns the tile.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
	public Image icon;

	public TextMeshProUGUI quantity;

	public GameObject quantityContainer;

	public Image stars;

	public Image BG;

	public TextMeshProUGUI Title;

	public CanvasGroup FrontCanvas;

	public GameObject Back;

	public bool isReadyToDisplay
	{
		get
		{
			// Without an icon or a streamer on it, nothing holds back display.
			if (icon)
			{
				SpriteStreamer spriteStreamer = icon.GetComponent<SpriteStreamer>();
				if (spriteStreamer)
				{
					return spriteStreamer.isReadyToDisplay;
				}
			}
			return true;
		}
	}

	public void SetQuantityActive(bool visible)
	{
		if (quantity)
		{
			quantity.gameObject.SetActive(visible);
		}
		if (quantityContainer)
		{
			quantityContainer.SetActive(visible);
		}
	}

	private void LateUpdate()
	{
		if (FrontCanvas && Back)
		{
			float y = base.transform.eulerAngles.y;
			// eulerAngles.y lies in 0 to 360, so the front shows when the tile faces within 90
			// degrees of forward; y = 180 shows the back.
			if (Mathf.Abs(y) < 90f || Mathf.Abs(y) > 270f)
			{
				FrontCanvas.alpha = 1f;
				Back.SetActive(value: false);
			}
			else
			{
				FrontCanvas.alpha = 0f;
				Back.SetActive(value: true);
			}
		}
	}

	public void RotateTo(float angle)
	{
		if (FrontCanvas && Back)
		{
			iTween.RotateTo(base.gameObject, iTween.Hash("rotation", new Vector3(0f, angle, 0f), "islocal", true, "time", 0.5f));
		}
	}
}
