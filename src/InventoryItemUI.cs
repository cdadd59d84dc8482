using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One inventory row: the item's streamed icon, its name and how many the player holds.
/// </summary>
public class InventoryItemUI : MonoBehaviour
{
	public Image icon;
	public TextMeshProUGUI title;
	public TextMeshProUGUI quantity;
	public Button button;

	public void SetItem(OnDemandSprite sprite, string name, int amount)
	{
		SpriteStreamer streamer = icon.GetComponent<SpriteStreamer>();
		if (streamer == null)
		{
			streamer = icon.gameObject.AddComponent<SpriteStreamer>();
		}
		streamer.Sprite = sprite;
		title.text = name.Localise();
		quantity.text = string.Format("x{0}", amount);
	}
}
