/*
 * Keeps at most one info box alive through the static Instance: each Show closes the previous box,
 * instantiates the prefab under the main canvas, fills a title and one row per info item, and
 * records the card or combatant shown. That recorded subject is what ShouldPauseGame reports;
 * Close and OnDestroy clear Instance only while it still points at this box.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The battle info box for a tapped card or combatant, one at a time; the battle pauses while it is
/// open.
/// </summary>
public class InfoBoxUI : MonoBehaviour
{
	public static InfoBoxUI Instance { get; private set; }

	public TMPro.TextMeshProUGUI title;
	public Transform infoItems;

	public Card InfoCard { get; private set; }
	public Combatant InfoCombatant { get; private set; }

	public static void Show(Card card)
	{
		List<Card.InfoItem> card_effects = new List<Card.InfoItem>();
		List<Card.InfoItem> status_effects = new List<Card.InfoItem>();
		card.GetInfoItems(ref card_effects, ref status_effects, true);
		// Card effects come first, then status effects, in one list.
		card_effects.AddRange(status_effects);
		// The subject is recorded after Open returns, so ShouldPauseGame is true from then on.
		Open(card.Title, card_effects).InfoCard = card;
	}

	public static void Show(Combatant combatant)
	{
		List<Card.InfoItem> status_effects = new List<Card.InfoItem>();
		combatant.GetStatusEffects(ref status_effects);
		Open(combatant.Title, status_effects).InfoCombatant = combatant;
	}

	static InfoBoxUI Open(string title_key, List<Card.InfoItem> items)
	{
		if (Instance)
			Instance.Close();
		GameObject go = Instantiate(SingletonConfig<Globals>.Instance.characterInfoUIPrefab);
		go.transform.SetParent(Game.Instance.MainCanvas.transform, false);
		Instance = go.GetComponent<InfoBoxUI>();
		if (Instance.title)
			Instance.title.text = title_key.Localise();
		foreach (Card.InfoItem item in items)
		{
			GameObject row = Instantiate(SingletonConfig<Globals>.Instance.cardInfoElementPrefab);
			row.GetComponent<CardInfoItem>().Init(item);
			row.transform.SetParent(Instance.infoItems, false);
		}
		return Instance;
	}

	public bool ShouldPauseGame()
	{
		return InfoCard != null || InfoCombatant != null;
	}

	public void Close()
	{
		if (Instance == this)
			Instance = null;
		Destroy(gameObject);
	}

	void OnDestroy()
	{
		if (Instance == this)
			Instance = null;
	}
}
