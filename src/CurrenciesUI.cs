/*
 * Copies the session player's gold and gem totals into two text fields every frame.
 */
using UnityEngine;
using TMPro;

public class CurrenciesUI : MonoBehaviour
{
	public TextMeshProUGUI gold;
	[UnityEngine.Serialization.FormerlySerializedAs("keys")]
	public TextMeshProUGUI gems;

	void Start()
	{

	}

	void Update()
	{
		// Skipped while no player is loaded.
		if (Session.Instance.Player)
		{
			gold.text = Session.Instance.Player.Gold.ToString();
			gems.text = Session.Instance.Player.Gems.ToString();
		}
	}
}
