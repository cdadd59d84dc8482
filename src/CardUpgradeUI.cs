/*
 * Feeds boosters and spare cards into one card: Refresh rebuilds the tappable lists, and each tap
 * adds a feeder to used, which drives the shown experience gain and gold cost. Upgrade snapshots
 * used, spends the gold, then sends an "upgrade_card" command with the booster and card ids; on a
 * successful response it removes the fed items from the player, applies the server's level and
 * experience, and notifies quests, analytics and onboarding. Open must run before Refresh, since
 * Refresh reads Card.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Levels a card by feeding it boosters and spare cards for gold ("upgrade_card"); a card ready to
/// evolve goes on to evolution.
/// </summary>
public class CardUpgradeUI : MonoBehaviour
{
	public CardDetailsSharedElements details;
	/// <summary>
	/// Boosters and spare cards as card buttons.
	/// </summary>
	public Transform collection;
	/// <summary>
	/// Boosters as inventory rows, one per kind.
	/// </summary>
	public Transform inventoryList;
	public GameObject inventoryItemPrefab;
	public TextMeshProUGUI experienceGain;
	public TextMeshProUGUI goldCost;
	public Button upgradeButton;
	/// <summary>
	/// The upgrade button of the older card management layout.
	/// </summary>
	public Button confirmButton;
	public Button evolveButton;
	public Button shopButton;

	public Card Card { get; private set; }

	/// <summary>
	/// Feeders chosen since Open, Close or the last successful upgrade, one entry per tap, in tap
	/// order.
	/// </summary>
	private List<ICardFeeder> used = new List<ICardFeeder>();

	void Start()
	{
		upgradeButton.onClick.AddListener(Upgrade);
		confirmButton.onClick.AddListener(Upgrade);
		shopButton.onClick.AddListener(() => SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "card_upgrade"));
		AddEvolveListener();
	}

	public void Open(Card card)
	{
		Card = card;
		used.Clear();
		details.mode = CardDetailsSharedElements.Mode.Upgrade;
		details.Card = card;
		details.Refresh();
		Refresh();
	}

	public void Close()
	{
		used.Clear();
		TurnOffParticleEffects();
		Card = null;
	}

	public bool HasUsedAnyCards()
	{
		return used.Count > 0;
	}

	/// <summary>
	/// Boosters or cards bought while the panel is open become available to feed.
	/// </summary>
	public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards)
	{
		// Rebuilds only while a card is open, since Refresh reads Card.
		if (Card != null)
		{
			Refresh();
		}
	}

	public void TurnOffParticleEffects()
	{
		foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
		{
			ps.Stop();
		}
	}

	public void AddEvolveListener()
	{
		evolveButton.onClick.AddListener(() => StartCoroutine(Evolve()));
	}

	/// <summary>
	/// Opens the evolution screen for the card and refreshes once it is closed again.
	/// </summary>
	public IEnumerator Evolve()
	{
		if (Card == null)
		{
			yield break;
		}
		// Waits for the end of the frame, then polls each frame until evolution closes; Card is
		// checked again because Close may have cleared it meanwhile.
		yield return new WaitForEndOfFrame();
		Singleton<EvolutionUI>.Instance.Open(Card);
		while (Singleton<EvolutionUI>.Instance.IsActive())
		{
			yield return null;
		}
		if (Card != null)
		{
			details.Refresh();
			Refresh();
		}
	}

	int ExperienceGain()
	{
		int total = 0;
		// Sum of each feeder's experience for this card; an empty feed gives 0.
		used.ForEach(x => total += x.GetExperienceFeedValue(Card));
		return total;
	}

	int GoldCost()
	{
		int total = 0;
		used.ForEach(x => total += x.GetFeedingCost());
		return total;
	}

	/// <summary>
	/// The player's boosters that are not in the feed yet.
	/// </summary>
	List<FeederCard> FreeBoosters()
	{
		// Copies the player's list and removes each used booster once, so using one of three
		// boosters of a kind leaves two to show.
		List<FeederCard> boosters = new List<FeederCard>(Singleton<Session>.Instance.Player.FeederCards);
		foreach (ICardFeeder f in used)
		{
			FeederCard booster = f as FeederCard;
			if (booster != null)
			{
				boosters.Remove(booster);
			}
		}
		return boosters;
	}

	void Use(ICardFeeder feeder)
	{
		// Nothing is added once the card cannot level up.
		if (!Card.CanLevelUp)
		{
			return;
		}
		used.Add(feeder);
		Refresh();
		SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("AddBooster");
	}

	void Refresh()
	{
		foreach (Transform child in collection)
		{
			Destroy(child.gameObject);
		}
		foreach (Transform child in inventoryList)
		{
			Destroy(child.gameObject);
		}

		List<FeederCard> boosters = FreeBoosters();
		List<FeederCard> kinds = new List<FeederCard>();
		// One button and one inventory row per booster Id, in first-seen order. Example: free
		// boosters A, B, A give rows A with 2 and B with 1.
		boosters.ForEach(x => { if (!kinds.Exists(y => y.Id == x.Id)) kinds.Add(x); });
		foreach (FeederCard kind in kinds)
		{
			FeederCard booster = kind;
			int count = boosters.FindAll(x => x.Id == booster.Id).Count;

			GameObject button_go = Instantiate(SingletonConfig<Globals>.Instance.feederCardPrefab);
			button_go.transform.SetParent(collection, false);
			button_go.GetComponent<FeederCardButton>().Card = booster;
			button_go.GetComponent<Button>().onClick.AddListener(() => Use(booster));

			GameObject item_go = Instantiate(inventoryItemPrefab);
			item_go.transform.SetParent(inventoryList, false);
			InventoryItemUI item = item_go.GetComponent<InventoryItemUI>();
			item.SetItem(booster.onDemandSprite, booster.cardName, count);
			item.button.onClick.AddListener(() => Use(booster));
		}

		// Spares skip the card being upgraded and any already in the feed.
		foreach (Card spare in Singleton<Session>.Instance.Player.Duplicates)
		{
			if (spare == Card || used.Contains(spare))
			{
				continue;
			}
			Card feed = spare;
			GameObject card_go = Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
			card_go.transform.SetParent(collection, false);
			card_go.GetComponent<CardButtonNew>().SetCard(feed);
			card_go.GetComponent<Button>().onClick.AddListener(() => Use(feed));
		}

		experienceGain.text = string.Format("+{0}", ExperienceGain());
		goldCost.text = GoldCost().ToString();
		upgradeButton.interactable = HasUsedAnyCards();
		confirmButton.interactable = HasUsedAnyCards();
		evolveButton.gameObject.SetActive(Card.IsReadyToEvolve);
	}

	void Upgrade()
	{
		if (!HasUsedAnyCards())
		{
			return;
		}
		// Card, feed, gold and experience are captured now, so the request and response keep this
		// upgrade's values even if the panel changes before the server answers.
		Card card = Card;
		List<ICardFeeder> feed = new List<ICardFeeder>(used);
		int gold = GoldCost();
		int experience = ExperienceGain();

		Singleton<Session>.Instance.Player.SpendGold(gold, () =>
		{
			Singleton<ConnectingUI>.Instance.Push();

			// The id lists hold one entry per fed item for the command; the per-id counts go only
			// to analytics. Example: boosters X, X and card C give feeder_ids [X, X], card_ids
			// [C], feeder_counts {X: 2}.
			Dictionary<string, int> feeder_counts = new Dictionary<string, int>();
			Dictionary<string, int> card_counts = new Dictionary<string, int>();
			List<string> feeder_ids = new List<string>();
			List<string> card_ids = new List<string>();
			foreach (ICardFeeder f in feed)
			{
				FeederCard booster = f as FeederCard;
				Dictionary<string, int> counts = booster != null ? feeder_counts : card_counts;
				string id = booster != null ? booster.Id : ((Card)f).GetPersistentData().id;
				(booster != null ? feeder_ids : card_ids).Add(id);
				counts[id] = counts.ContainsKey(id) ? counts[id] + 1 : 1;
			}

			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "upgrade_card";
			command.args.Add("card", card.GetPersistentData().id);
			command.args.Add("feeder_cards", feeder_ids);
			command.args.Add("cards", card_ids);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = delegate (object response)
			{
				Singleton<ConnectingUI>.Instance.Pop();

				// Reads the first command's "resp"; an unsuccessful response still returns true
				// and changes nothing locally.
				JObject command_response = (response as JArray)[0]["resp"] as JObject;
				if (!(bool)command_response["success"])
				{
					return true;
				}
				foreach (ICardFeeder f in feed)
				{
					if (f is FeederCard)
					{
						Singleton<Session>.Instance.Player.RemoveFeederCard((FeederCard)f);
					}
					else
					{
						Singleton<Session>.Instance.Player.RemoveCard((Card)f);
					}
				}
				// The old level is kept so quests get the number of levels gained, e.g. 4 to 6
				// reports 2.
				int level_before = card.Level;
				card.Level = (int)command_response["level"];
				card.Experience = (int)command_response["experience"];

				SingletonConfig<QuestManager>.Instance.OnUpgradeCard(card, card.Level - level_before);
				Analytics.OnUpgradeCard(card, feeder_counts, card_counts, gold, experience);
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("CardUpgraded");

				// The panel is reset only if it still shows the upgraded card.
				if (Card == card)
				{
					used.Clear();
					details.Refresh(true);
					Refresh();
				}
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		});
	}
}
