/*
 * Client-side copy of the player's profile and inventory. Pull fetches it over HTTP, then
 * Deserialize fills the opt-in JSON members and rebuilds heroes, cards and the other collections
 * by hand. Only after that is GameFlow told to move on. Most mutators change local state first and
 * then queue a command through Send; adding a hero and buying energy act on the server's reply
 * instead. Stamina ticks locally through a RealtimeManager registered in Start, and PullStamina
 * replaces it with the server's values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;

/// <summary>
/// The player's profile, pulled from the server as JSON and kept in step through CommandManager
/// commands.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class Player : MonoBehaviour
{
	/// <summary>
	/// The server types the profile screens compare with.
	/// </summary>
	public static class ServerState
	{
		public const Session.ServerType Offline = Session.ServerType.Local;
	}

	public LevelUpDataWithBaseIntValue staminaLevels;
	public LevelUpDataWithBaseIntValue fameLevels;
	public LevelUpDataWithBaseIntValue archetypeLevelCaps;
	public int fameLevelCap;
	public int maxSameCardsInDeck;
	public int staminaPointRefillTime;
	public int staminaRefillCost;
	/// <summary>
	/// One slot per EnergyOffer.Context, indexed by its integer value; ReadEnergyOffers fills it,
	/// and a slot is null when the server offers nothing there.
	/// </summary>
	public EnergyOffer[] energyOffers = new EnergyOffer[Enum.GetValues(typeof(EnergyOffer.Context)).Length];

	/// <summary>
	/// With OptIn serialisation, PopulateObject fills only members marked JsonProperty; the lists
	/// further down are rebuilt by hand in Deserialize.
	/// </summary>
	[JsonProperty("id")] public string PlayerId { get; set; }
	[JsonProperty("name")] public string PlayerName { get; set; }
	[JsonProperty("guildId")] public string PlayerGuildId { get; set; }
	[JsonProperty("gold")] public int Gold { get; set; }
	[JsonProperty("gems")] public int Gems { get; set; }
	[JsonProperty("fragments")] public int Fragments { get; set; }
	[JsonProperty("battleKeys")] public int BattleKeys { get; set; }
	[JsonProperty("raidKeys")] public int RaidKeys { get; set; }
	[JsonProperty("guildPointsBalance")] public int GuildPointsBalance { get; set; }
	[JsonProperty("battleKeysPurchasedDuringCurrentWar")] public int BattleKeysPurchasedDuringCurrentWar { get; set; }
	[JsonProperty("guildForWarEvent")] public string GuildForWarEvent { get; set; }
	[JsonProperty("cheater")] public bool Cheater { get; set; }
	[JsonProperty("blockInvites")] public bool BlockInvites { get; set; }
	[JsonProperty("serverVersion")] public string LastServerVersion { get; set; }
	[JsonProperty("fameLevel")] public int FameLevel { get; set; }
	[JsonProperty("fame")] int fame;
	[JsonProperty("stamina")] int stamina;
	/// <summary>
	/// A negative value means no refill countdown is running; TickStamina then does nothing, and
	/// the Stamina setter starts a new countdown.
	/// </summary>
	[JsonProperty("secondsToMoreStamina")] int secondsToMoreStamina = -1;
	[JsonProperty("currentClass")] Archetype.Class currentClass;

	[JsonProperty("totalGemsBought")] public int TotalGemsBought { get; set; }
	[JsonProperty("totalGemsSpent")] public int TotalGemsSpent { get; set; }
	[JsonProperty("totalGemsEarned")] public int TotalGemsEarned { get; set; }
	[JsonProperty("totalGoldBought")] public int TotalGoldBought { get; set; }
	[JsonProperty("totalGoldSpent")] public int TotalGoldSpent { get; set; }
	[JsonProperty("totalGoldEarned")] public int TotalGoldEarned { get; set; }
	[JsonProperty("totalFragmentsSpent")] public int TotalFragmentsSpent { get; set; }
	[JsonProperty("totalRaidKeysSpent")] public int TotalRaidKeysSpent { get; set; }
	[JsonProperty("totalRaidKeysEarned")] public int TotalRaidKeysEarned { get; set; }
	[JsonProperty("totalBattleKeysBought")] public int TotalBattleKeysBought { get; set; }
	[JsonProperty("totalBattleKeysSpent")] public int TotalBattleKeysSpent { get; set; }
	[JsonProperty("totalCampaignDungeonsEntered")] public int TotalCampaignDungeonsEntered { get; set; }
	[JsonProperty("totalCampaignDungeonsWon")] public int TotalCampaignDungeonsWon { get; set; }
	[JsonProperty("totalGuildPointsEarned")] public int TotalGuildPointsEarned { get; set; }
	[JsonProperty("totalVIPTimeGifted")] public int TotalVIPTimeGifted { get; set; }

	/// <summary>
	/// Owned hero and card objects are instantiated under this Player and destroyed when removed or
	/// reloaded.
	/// </summary>
	public List<Archetype> Archetypes { get; private set; } = new List<Archetype>();
	public List<Card> Collection { get; private set; } = new List<Card>();
	public List<Card> Duplicates { get; private set; } = new List<Card>();
	public List<FeederCard> FeederCards { get; private set; } = new List<FeederCard>();
	public List<Wildcard> Wildcards { get; private set; } = new List<Wildcard>();
	public List<string> CompletedDungeons { get; private set; } = new List<string>();
	public List<string> IntroducedLocations { get; private set; } = new List<string>();
	public List<string> VisitedLocations { get; private set; } = new List<string>();
	public List<string> CompletedOnboardingSteps { get; private set; } = new List<string>();
	public Dictionary<DungeonFlow.EGameMode, List<Archetype>> TeamOrders { get; private set; } = new Dictionary<DungeonFlow.EGameMode, List<Archetype>>();

	/// <summary>
	/// Per dungeon Id, a bitmask of earned stars with three bits per difficulty.
	/// </summary>
	Dictionary<string, int> dungeonStars = new Dictionary<string, int>();
	/// <summary>
	/// Counts by material Id; craftingMaterials below keeps every material type seen, even after
	/// its count drops to zero.
	/// </summary>
	Dictionary<string, int> craftingMaterialCounts = new Dictionary<string, int>();
	List<CraftingMaterial> craftingMaterials = new List<CraftingMaterial>();
	float masterVolume = 1f;
	float musicVolume = 1f;

	void Start()
	{
		// RealtimeManager calls TickStamina with the seconds elapsed.
		gameObject.AddComponent<RealtimeManager>().Add(TickStamina);
	}

	#region Server
	/// <summary>
	/// Fetches this player's profile, loads it and moves the game flow on from LoadPlayer.
	/// </summary>
	public void Pull()
	{
		// The player id and session key travel as query parameters; the reply text goes straight
		// to OnPulled.
		string uri = string.Format("v1/player/get?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			StartCoroutine(OnPulled(response.DataAsText));
		});
		HTTPRequestManager.Instance.AddRequest(request);
	}

	IEnumerator OnPulled(string json)
	{
		yield return StartCoroutine(Deserialize(json, true));
		// Sent only after Deserialize, including its on-demand card loads, has finished.
		GameFlow.Instance.GetComponent<StateMachine>().SendEvent("Success");
	}

	/// <summary>
	/// Fetches stamina, its refill timer and the energy offers on hand.
	/// </summary>
	public void PullStamina(Action on_pulled = null)
	{
		// The connecting overlay is shown only when a caller waits on the result, so a background
		// refresh stays silent.
		if (on_pulled != null)
		{
			ConnectingUI.Instance.Push();
		}
		string uri = string.Format("v1/player/stamina?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			JObject data = JObject.Parse(response.DataAsText);
			// The server's values replace the local stamina and countdown directly, bypassing the
			// Stamina setter.
			UpdateStaminaValues((int)data["stamina"], (int)data["secondsToMoreStamina"]);
			ReadEnergyOffers(data["energyOffers"] as JObject);
			if (on_pulled != null)
			{
				ConnectingUI.Instance.Pop();
				on_pulled();
			}
		});
		HTTPRequestManager.Instance.AddRequest(request);
	}

	/// <summary>
	/// Loads a profile; only the session's own player feeds daily login, quests and audio
	/// preferences.
	/// </summary>
	public IEnumerator Deserialize(string json, bool session_player)
	{
		JObject data = JObject.Parse(json);
		// Fills the JsonProperty members from the same text; everything else is read from data
		// below.
		JsonConvert.PopulateObject(json, this);

		// Destroys the previous heroes and cards so that repeated loads do not pile up objects.
		Archetypes.ForEach(x => Destroy(x.gameObject));
		Collection.ForEach(x => Destroy(x.gameObject));
		Duplicates.ForEach(x => Destroy(x.gameObject));
		Archetypes.Clear();
		Collection.Clear();
		Duplicates.Clear();

		List<Card.CardPersistence> cards = Read<List<Card.CardPersistence>>(data, "cards");
		List<Card> prefabs = new List<Card>();
		foreach (Card.CardPersistence p in cards)
		{
			// FindCard always appends exactly one entry, null when the card cannot be found, so
			// prefabs[i] lines up with cards[i] in the loop below.
			yield return StartCoroutine(FindCard(p.configId, prefabs));
		}
		for (int i = 0; i < cards.Count; i++)
		{
			if (prefabs[i] != null)
			{
				AddOwnedCard(CreateCard(prefabs[i], cards[i]));
			}
		}
		// The deck screen pages through every hero deck card, owned or not.
		if (session_player && CardManager.Instance != null)
		{
			List<Card> catalogue = new List<Card>();
			foreach (OnDemandConfigResource resource in ConfigResourceManager.Instance.GetOnDemandResources<Card>())
			{
				// Loads every on-demand card so CardManager can list all hero deck cards, owned or
				// not.
				yield return StartCoroutine(FindCard(resource.Id, catalogue));
			}
			CardManager.Instance.ResetHeroDeckCards();
			CardManager.Instance.AddHeroDeckCards(catalogue.FindAll(x => x != null && x.heroDeckCard));
		}

		foreach (Archetype.ArchetypePersistence p in Read<List<Archetype.ArchetypePersistence>>(data, "archetypes"))
		{
			Archetype prefab = FindArchetype(p.id);
			if (prefab == null)
			{
				Debug.LogError("Cannot find archetype " + p.id);
				continue;
			}
			// A hero saved without decks gets an empty list before CopyFromPersistence reads it.
			p.decks = p.decks ?? new List<List<string>>();
			Archetype archetype = CreateArchetype(prefab);
			Archetypes.Add(archetype);
			archetype.CopyFromPersistence(this, p);
		}

		FeederCards.Clear();
		foreach (var entry in Read<Dictionary<string, int>>(data, "feederCards"))
		{
			FeederCard card = ConfigResourceManager.Instance.GetResource<FeederCard>(entry.Key);
			// Stored as id to count. Each unit becomes its own list entry pointing at the same
			// resource, so a count of 3 adds three references; unknown ids add nothing.
			for (int i = 0; card != null && i < entry.Value; i++)
			{
				FeederCards.Add(card);
			}
		}
		Wildcards.Clear();
		foreach (var entry in Read<Dictionary<string, int>>(data, "wildcards"))
		{
			Wildcard wildcard = ConfigResourceManager.Instance.GetResource<Wildcard>(entry.Key);
			for (int i = 0; wildcard != null && i < entry.Value; i++)
			{
				Wildcards.Add(wildcard);
			}
		}
		craftingMaterials.Clear();
		craftingMaterialCounts.Clear();
		foreach (var entry in Read<Dictionary<string, int>>(data, "craftingMaterials"))
		{
			// Goes through the string overload, which logs and skips unknown ids.
			AddCraftingMaterials(entry.Key, entry.Value);
		}

		CompletedDungeons = Read<List<string>>(data, "completedDungeons");
		dungeonStars = Read<Dictionary<string, int>>(data, "dungeonStars");
		IntroducedLocations = Read<List<string>>(data, "introducedLocations");
		VisitedLocations = Read<List<string>>(data, "visitedLocations");
		CompletedOnboardingSteps = Read<List<string>>(data, "completedOnboardingSteps");
		TeamOrders.Clear();
		foreach (var entry in Read<Dictionary<DungeonFlow.EGameMode, List<string>>>(data, "teamOrders"))
		{
			// Team ids are mapped to owned heroes; an id with no matching hero leaves a null slot.
			TeamOrders[entry.Key] = entry.Value.ConvertAll(id => Archetypes.Find(x => x.Id == id));
		}
		ReadEnergyOffers(data["energyOffers"] as JObject);

		if (session_player)
		{
			// Volumes come from local PlayerPrefs, defaulting to 1, not from the server; only the
			// master volume is applied here.
			masterVolume = PlayerPrefs.GetFloat("MasterVolume", 1f);
			musicVolume = PlayerPrefs.GetFloat("MusicVolume", 1f);
			AudioListener.volume = masterVolume;
			if (DailyLogin.Instance != null)
			{
				DailyLogin.Instance.Initialise(Read<DailyLogin.DailyLoginPersistence>(data, "dailyLogin"));
			}
			if (QuestManager.Instance != null)
			{
				QuestManager.Instance.Initialise(Read<Dictionary<string, Quest.Persistence>>(data, "activeQuests"), Read<List<string>>(data, "completedQuests"));
			}
			if (DailyQuests.Instance != null)
			{
				DailyQuests.Instance.Initialise(Read<DailyQuests.DailyQuestsPersistence>(data, "dailyQuests"));
			}
			if (DungeonManager.Instance != null)
			{
				// Clearing the cache makes the open dungeon list recompute from the new profile.
				DungeonManager.Instance.CachedOpenDungeonSequences = null;
			}
		}
	}

	static T Read<T>(JObject data, string key) where T : new()
	{
		JToken token = data[key];
		// A missing or null key gives a fresh empty T, so callers can iterate the result without
		// null checks. Example: with no dungeonStars key, the result is an empty dictionary.
		return token == null || token.Type == JTokenType.Null ? new T() : token.ToObject<T>();
	}

	void ReadEnergyOffers(JObject offers)
	{
		// A missing offers object leaves the current offers untouched.
		if (offers == null)
		{
			return;
		}
		foreach (EnergyOffer.Context context in Enum.GetValues(typeof(EnergyOffer.Context)))
		{
			// Keys are the context names; a missing or null entry clears that slot.
			JToken id = offers[context.ToString()];
			energyOffers[(int)context] = id == null || id.Type == JTokenType.Null ? null : ConfigResourceManager.Instance.GetResource<EnergyOffer>(id.ToString());
		}
	}

	/// <summary>
	/// Queues one command; on_response gets the command's "resp" object and says whether it is
	/// valid.
	/// </summary>
	void Send(string cmd, Dictionary<string, object> args, Func<JObject, bool> on_response = null, bool immediate = false)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = cmd;
		// Each call sends a packet holding just this one command.
		command.args = args ?? new Dictionary<string, object>();
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Debug.Log("Server  response: " + response);
			JArray replies = response as JArray;
			// Without on_response, any reply counts as valid. on_response receives null when the
			// reply is not a non-empty array.
			return on_response == null || on_response(replies != null && replies.Count > 0 ? replies[0]["resp"] as JObject : null);
		};
		// immediate uses SendImmediate; otherwise AddPacket queues the packet in CommandManager.
		if (immediate)
		{
			CommandManager.Instance.SendImmediate(packet);
		}
		else
		{
			CommandManager.Instance.AddPacket(packet);
		}
	}
	#endregion

	#region Cards and heroes
	IEnumerator FindCard(string config_id, List<Card> result)
	{
		// Loaded config resources are tried first, then the on-demand resource, which is loaded if
		// needed.
		Card card = ConfigResourceManager.Instance.GetResource<Card>(config_id);
		if (card == null)
		{
			OnDemandConfigResource on_demand = ConfigResourceManager.Instance.GetOnDemandResource<Card>(config_id);
			if (on_demand != null && !on_demand.IsLoaded)
			{
				yield return StartCoroutine(on_demand.Load(this));
			}
			if (on_demand != null && on_demand.GetReference() != null)
			{
				card = on_demand.GetReference().GetComponent<Card>();
			}
		}
		if (card == null)
		{
			Debug.LogError("Cannot find card " + config_id);
		}
		// Even a null result is added, which keeps the callers' lists aligned by index.
		result.Add(card);
	}

	Archetype FindArchetype(string id)
	{
		// Heroes known to ArchetypeManager take precedence over config resources with the same id.
		Archetype archetype = ArchetypeManager.Instance != null ? ArchetypeManager.Instance.archetypes.Find(x => x != null && x.Id == id) : null;
		return archetype != null ? archetype : ConfigResourceManager.Instance.GetResource<Archetype>(id);
	}

	Card CreateCard(Card prefab, Card.CardPersistence persistence)
	{
		GameObject go = Instantiate(prefab.gameObject);
		go.transform.SetParent(transform);
		Card card = go.GetComponent<Card>();
		// Without persistence the card keeps its prefab defaults; callers set AddedTime and other
		// fields afterwards.
		if (persistence != null)
		{
			card.CopyFromPersistence(persistence);
		}
		return card;
	}

	Archetype CreateArchetype(Archetype prefab)
	{
		GameObject go = Instantiate(prefab.gameObject);
		go.transform.SetParent(transform);
		return go.GetComponent<Archetype>();
	}

	/// <summary>
	/// A second copy of a card with perks waits in Duplicates to be fused or recycled.
	/// </summary>
	void AddOwnedCard(Card card)
	{
		// A card goes to Duplicates only if it has at least one filled perk slot and its Id is
		// already in Collection. Example: a first copy goes to Collection, a second copy with a
		// perk goes to Duplicates, and a second copy without perks also goes to Collection.
		bool duplicate = card.perkSlots != null && card.perkSlots.Exists(x => x != null) && Collection.Exists(x => x.Id == card.Id);
		(duplicate ? Duplicates : Collection).Add(card);
	}

	void OnCardAdded(Card card)
	{
		AddOwnedCard(card);
		if (QuestManager.Instance != null)
		{
			QuestManager.Instance.OnRefreshCardCount();
		}
	}

	public Card AddCardToCollection(Card card, bool immediate)
	{
		Card added = CreateCard(card, null);
		added.AddedTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		added.IsNew = true;
		// The persistence is taken before the card is filed, so the command carries its new flag
		// and time.
		Card.CardPersistence persistence = added.GetPersistentData();
		OnCardAdded(added);
		Send("add_card", new Dictionary<string, object> { { "card", persistence } }, null, immediate);
		return added;
	}

	public Card AddCardToCollectionWithoutNotifyingServer(Card card, Card.CardPersistence persistence)
	{
		Card added = CreateCard(card, persistence);
		OnCardAdded(added);
		return added;
	}

	public void RemoveCard(Card card)
	{
		// Duplicates is searched only when Collection did not hold the card. The card also leaves
		// every deck of every hero before its object is destroyed; no command is sent.
		if (!Collection.Remove(card))
		{
			Duplicates.Remove(card);
		}
		foreach (Archetype archetype in Archetypes)
		{
			archetype.Decks.ForEach(deck => deck.Remove(card));
		}
		Destroy(card.gameObject);
	}

	public List<Card> GetCardsInDecks()
	{
		List<Card> cards = new List<Card>();
		foreach (Archetype archetype in Archetypes)
		{
			// Cards already collected are skipped, so a card used in several decks appears once.
			archetype.Decks.ForEach(deck => cards.AddRange(deck.Where(x => !cards.Contains(x))));
		}
		return cards;
	}

	public bool CanEquip(Card card)
	{
		return Archetypes.Exists(x => x.CanEquip(card));
	}

	/// <summary>
	/// Puts new_card in the deck at deck_card's place (either argument may be the deck card).
	/// </summary>
	public bool SwapCards(Archetype archetype, Card deck_card, Card new_card, int deck_index)
	{
		if (archetype == null || deck_index < 0 || deck_index >= archetype.Decks.Count)
		{
			return false;
		}
		List<Card> deck = archetype.Decks[deck_index];
		// If deck_card is not in the deck, the two arguments are exchanged, so callers may pass
		// them in either order.
		if (!deck.Contains(deck_card))
		{
			Card swap = deck_card;
			deck_card = new_card;
			new_card = swap;
		}
		int index = deck.IndexOf(deck_card);
		// Fails when neither card is in the deck, when the incoming card is already in it, or when
		// the incoming card is not in Collection; cards in Duplicates cannot be equipped.
		if (index < 0 || deck.Contains(new_card) || !Collection.Contains(new_card))
		{
			return false;
		}
		deck[index] = new_card;
		Send("swap_cards", new Dictionary<string, object>
		{
			{ "archetype", archetype.Id }, { "deck", deck_index }, { "old_card", deck_card.PersistenceId }, { "new_card", new_card.GetPersistentData().id }
		});
		QuestManager.Instance.OnPutCardInDeck(new_card);
		return true;
	}

	public Card GetLatestSSR()
	{
		// The legendary card with the newest AddedTime, or null when none is owned.
		return Collection.Where(x => x.IsLegendary()).OrderBy(x => x.AddedTime).LastOrDefault();
	}

	public Archetype GetArchetypeWithTooManyDuplicates()
	{
		// Example: with maxSameCardsInDeck 2, a deck holding three cards of one Id makes its hero
		// the result. Returns null when no deck breaks the limit.
		return Archetypes.Find(a => a.Decks.Exists(deck => deck.GroupBy(x => x.Id).Any(g => g.Count() > maxSameCardsInDeck)));
	}

	public bool HasArchetype(Archetype archetype)
	{
		return archetype != null && Archetypes.Exists(x => x.Id == archetype.Id);
	}

	/// <summary>
	/// Sends cmd for a hero with its initial cards as first deck; once the server takes them, they
	/// are the player's and on_added runs.
	/// </summary>
	public void AddArchetype(Archetype archetype, bool immediate = false, string cmd = "add_archetype", Action on_added = null)
	{
		if (HasArchetype(archetype))
		{
			Debug.LogError("Player already has archetype " + archetype.archetypeName);
			return;
		}
		StartCoroutine(DoAddArchetype(archetype, immediate, cmd, on_added));
	}

	IEnumerator DoAddArchetype(Archetype prefab, bool immediate, string cmd, Action on_added)
	{
		List<Card> prefabs = new List<Card>();
		// Missing initial cards are skipped: FindCard adds null for them and the loop below
		// filters it out.
		foreach (OnDemandCard initial in prefab.initialCards ?? new List<OnDemandCard>())
		{
			yield return StartCoroutine(FindCard(initial.Id, prefabs));
		}
		Archetype archetype = CreateArchetype(prefab);
		List<Card> deck = new List<Card>();
		List<Card.CardPersistence> cards = new List<Card.CardPersistence>();
		foreach (Card card in prefabs.Where(x => x != null))
		{
			Card added = CreateCard(card, null);
			added.AddedTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			cards.Add(added.GetPersistentData());
			deck.Add(added);
		}
		archetype.Decks.Add(deck);
		Send(cmd, new Dictionary<string, object> { { "archetype", archetype.GetPersistentData() }, { "cards", cards } }, resp =>
		{
			// On refusal, the new hero and its cards are destroyed, and the reply still counts as
			// valid. On success they join the lists, with the cards going straight into
			// Collection.
			if (!(bool)resp["success"])
			{
				Destroy(archetype.gameObject);
				deck.ForEach(x => Destroy(x.gameObject));
				return true;
			}
			Archetypes.Add(archetype);
			Collection.AddRange(deck);
			if (on_added != null)
			{
				on_added();
			}
			return true;
		}, immediate);
	}

	/// <summary>
	/// Hiring is paid by the caller (SpendGold); the server charges the same with "hire_archetype".
	/// </summary>
	public void HireArchetype(Archetype archetype, Action on_hired)
	{
		// The cost is looked up from the hero count before hiring and is used here only for
		// analytics. Example: with three heroes, the value at level 3 is reported.
		int cost = ArchetypeManager.Instance.archetypeHireCost.ComputeLevelValue(Archetypes.Count);
		AddArchetype(archetype, false, "hire_archetype", on_hired);
		Analytics.OnArchetypeHire(archetype, cost);
	}

	public void EquipAbility(Archetype archetype, ArchetypeAbility.AbilityType type, ArchetypeAbility ability, Action on_equipped)
	{
		// The local hero changes first, and a null ability unequips that slot. on_equipped runs
		// only after the server replies.
		if (ability == null)
		{
			archetype.UnequipAbility(type);
		}
		else
		{
			archetype.EquipAbility(ability);
		}
		Send("equip_ability", new Dictionary<string, object> { { "archetype", archetype.Id }, { "type", type.ToString() }, { "ability", ability == null ? null : ability.Id } }, resp =>
		{
			if (on_equipped != null)
			{
				on_equipped();
			}
			return true;
		});
	}

	public void SetTeamOrder(DungeonFlow.EGameMode mode, List<Archetype> team)
	{
		// Stores a copy, so later changes to the caller's list do not alter the saved order; empty
		// slots are sent as null.
		TeamOrders[mode] = new List<Archetype>(team);
		Send("set_team_order", new Dictionary<string, object> { { "game_mode", mode.ToString() }, { "team", team.ConvertAll(x => x == null ? null : x.Id) } });
	}

	public Archetype.Class CurrentClass
	{
		get { return currentClass; }
		set
		{
			currentClass = value;
			// Sends the command on every assignment, even when the class is unchanged.
			Send("set_class", new Dictionary<string, object> { { "class", value.ToString() } });
		}
	}

	public Archetype CurrentArchetype
	{
		get
		{
			// Falls back to the first hero when none has the current class, and to null when there
			// are no heroes.
			Archetype archetype = Archetypes.Find(x => x.archetypeClass == currentClass);
			return archetype != null ? archetype : Archetypes.FirstOrDefault();
		}
	}

	public int ArchetypeLevelCap
	{
		get { return archetypeLevelCaps.ComputeLevelValue(FameLevel); }
	}
	#endregion

	#region Inventory
	public FeederCard AddFeederCard(FeederCard card, bool notify_server, int quantity = 1, bool notify_quests = true)
	{
		// Adds quantity references to the same resource. The server gets one command carrying the
		// quantity, and quests are notified once whatever the quantity.
		for (int i = 0; i < quantity; i++)
		{
			FeederCards.Add(card);
		}
		if (notify_server)
		{
			Send("add_feeder_cards", new Dictionary<string, object> { { "feeder_card", card.Id }, { "quantity", quantity } });
		}
		if (notify_quests && QuestManager.Instance != null)
		{
			QuestManager.Instance.OnAddFeederCard(card);
		}
		return card;
	}

	public void RemoveFeederCard(FeederCard card)
	{
		// Removes one entry with a matching Id; nothing happens when none is held, and no command
		// is sent.
		int index = FeederCards.FindIndex(x => x.Id == card.Id);
		if (index >= 0)
		{
			FeederCards.RemoveAt(index);
		}
	}

	public void AddWildcard(Wildcard wildcard, bool notify_server = false, int quantity = 1)
	{
		for (int i = 0; i < quantity; i++)
		{
			Wildcards.Add(wildcard);
		}
		if (notify_server)
		{
			Send("add_wildcards", new Dictionary<string, object> { { "wildcard", wildcard.Id }, { "quantity", quantity } });
		}
		// Quests are told even when notify_server is false.
		if (QuestManager.Instance != null)
		{
			QuestManager.Instance.OnAddWildcard(wildcard);
		}
	}

	public void AddWildcard(string wildcard_id, bool notify_server, int quantity)
	{
		AddWildcard(ConfigResourceManager.Instance.GetResource<Wildcard>(wildcard_id), notify_server, quantity);
	}

	public void RemoveWildcard(Wildcard wildcard)
	{
		RemoveWildcards(wildcard.Id, 1);
	}

	public void RemoveWildcard(string wildcard_id)
	{
		RemoveWildcards(wildcard_id, 1);
	}

	public void RemoveWildcards(string wildcard_id, int quantity)
	{
		for (int i = 0; i < quantity; i++)
		{
			// Stops early when the player runs out: asking to remove 3 with 2 held removes 2.
			int index = Wildcards.FindIndex(x => x.Id == wildcard_id);
			if (index < 0)
			{
				return;
			}
			Wildcards.RemoveAt(index);
		}
	}

	public List<CraftingMaterial> CraftingMaterials
	{
		// Returns a copy, so callers cannot change the inventory through it.
		get { return new List<CraftingMaterial>(craftingMaterials); }
	}

	public int GetCraftingMaterial(CraftingMaterial material)
	{
		int count;
		return material != null && craftingMaterialCounts.TryGetValue(material.Id, out count) ? count : 0;
	}

	/// <summary>
	/// Adds (or with a negative amount takes away) materials; the callers send the server command.
	/// </summary>
	public void AddCraftingMaterials(CraftingMaterial material, int amount)
	{
		if (!craftingMaterials.Exists(x => x.Id == material.Id))
		{
			craftingMaterials.Add(material);
		}
		// The sum is stored without a clamp, and a material stays listed after its count reaches
		// zero.
		craftingMaterialCounts[material.Id] = GetCraftingMaterial(material) + amount;
	}

	public void AddCraftingMaterials(string material_id, int amount)
	{
		CraftingMaterial material = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(material_id);
		if (material == null)
		{
			Debug.LogError("Cannot find crafting material " + material_id);
			return;
		}
		AddCraftingMaterials(material, amount);
	}

	/// <summary>
	/// Takes the gold and runs on_spent; without enough gold it offers the conversion and returns
	/// false.
	/// </summary>
	public bool SpendGold(int amount, Action on_spent)
	{
		// Only the local balance changes and no command is sent; on_spent runs straight away.
		if (Gold < amount)
		{
			MessageBoxManager.Instance.Enqueue("NOT_ENOUGH_GOLD_USE_CONVERSION".Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction("FE_YES".Localise(), o => GoldConversion.Instance.Open()),
				new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
			});
			return false;
		}
		Gold -= amount;
		TotalGoldSpent += amount;
		if (on_spent != null)
		{
			on_spent();
		}
		return true;
	}

	/// <summary>
	/// Debug grant: the server decides what is given and answers with the new balances.
	/// </summary>
	public void GimmeStuff()
	{
		Send("admin_gimme_stuff", null, resp =>
		{
			// Stamina goes through its setter, so a refill countdown starts if the new value is
			// below the maximum.
			Gold = (int)resp["gold"];
			Gems = (int)resp["gems"];
			Fragments = (int)resp["fragments"];
			RaidKeys = (int)resp["raidKeys"];
			Stamina = (int)resp["stamina"];
			return true;
		});
	}
	#endregion

	#region Stamina and fame
	public int Stamina
	{
		get { return stamina; }
		set
		{
			stamina = value;
			// An ongoing countdown is kept; a new one starts only when none is running.
			if (stamina < MaxStamina && secondsToMoreStamina < 0)
			{
				secondsToMoreStamina = staminaPointRefillTime;
			}
		}
	}

	public int SecondsToMoreStamina
	{
		// Hides the -1 marker, showing 0 when no refill is running.
		get { return Math.Max(secondsToMoreStamina, 0); }
	}

	public int BaseMaxStamina
	{
		get { return staminaLevels.ComputeLevelValue(FameLevel); }
	}

	public int MaxStamina
	{
		get
		{
			int bonus = Shop.Instance != null ? Shop.Instance.GetSubscriptionMaxStaminaBonusPercentage() : 0;
			// Integer percent bonus: a base of 60 with a 25 bonus gives 60 + 1500 / 100 = 75, and
			// a base of 50 gives 50 + 12 = 62.
			return BaseMaxStamina + BaseMaxStamina * bonus / 100;
		}
	}

	public void UpdateStaminaValues(int stamina_left, int seconds_to_more)
	{
		stamina = stamina_left;
		secondsToMoreStamina = seconds_to_more;
	}

	/// <summary>
	/// One stamina point comes back every staminaPointRefillTime seconds until the maximum.
	/// </summary>
	void TickStamina(int seconds)
	{
		if (secondsToMoreStamina < 0)
		{
			return;
		}
		secondsToMoreStamina -= seconds;
		// Example: refill time 300, countdown 100, stamina 10 of 12, and 700 seconds elapsed. The
		// countdown drops to -600, two points are added as it rises to -300 and then 0, and the
		// loop stops at the maximum, which ends the countdown. Max(..., 1) keeps a zero refill
		// time from looping forever.
		while (secondsToMoreStamina <= 0 && stamina < MaxStamina)
		{
			stamina++;
			secondsToMoreStamina += Math.Max(staminaPointRefillTime, 1);
		}
		if (stamina >= MaxStamina)
		{
			secondsToMoreStamina = -1;
		}
	}

	/// <summary>
	/// Buys the offer's energy; the server confirms the cost and the new stamina.
	/// </summary>
	public bool BuyStamina(EnergyOffer offer)
	{
		// Any currency other than gold or gems is paid from fragments.
		int balance = offer.currency == Globals.ECurrency.Gold ? Gold : offer.currency == Globals.ECurrency.Gems ? Gems : Fragments;
		if (balance < offer.cost)
		{
			bool gold = offer.currency == Globals.ECurrency.Gold;
			// A gold shortfall offers conversion; a shortfall in any other currency opens the gems
			// shop.
			MessageBoxManager.Instance.Enqueue((gold ? "NOT_ENOUGH_GOLD_USE_CONVERSION" : "NOT_ENOUGH_GEMS_USE_SHOP").Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
				{
					if (gold)
					{
						GoldConversion.Instance.Open();
					}
					else
					{
						Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "energy_offer");
					}
				}),
				new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
			});
			return false;
		}
		// Sent immediately with the overlay shown; the method returns true before the server
		// replies.
		ConnectingUI.Instance.Push();
		Send("buy_energy_offer", new Dictionary<string, object> { { "offer", offer.Id } }, resp =>
		{
			ConnectingUI.Instance.Pop();
			// Balances drop by the server's cost, not the offer's; the reply counts as valid only
			// when the two agree.
			int cost = (int)resp["cost"];
			int new_stamina = (int)resp["stamina"];
			switch (offer.currency)
			{
				case Globals.ECurrency.Gold: Gold -= cost; TotalGoldSpent += cost; break;
				case Globals.ECurrency.Gems: Gems -= cost; TotalGemsSpent += cost; break;
				default: Fragments -= cost; TotalFragmentsSpent += cost; break;
			}
			// Campaign keys go to the player's stamina through its setter; any other energy type
			// sets the arena's stamina.
			if (offer.type == EnergyType.CampaignKey)
			{
				Stamina = new_stamina;
				Analytics.OnRefillDungeonStamina(cost, offer.amount);
			}
			else
			{
				Arena.Instance.Stamina = new_stamina;
				Analytics.OnRefillPitStamina(cost, offer.amount);
			}
			if (offer.bonusReward != null)
			{
				offer.bonusReward.GiveReward("energy_offer");
			}
			return cost == offer.cost;
		}, true);
		return true;
	}

	public int Fame
	{
		get { return fame; }
		set
		{
			fame = value;
			// Carries fame over level-ups until the cap. Example: if level 3 needs 100 and level 4
			// needs 120, setting 250 at level 3 leaves level 5 with 30. At fameLevelCap the
			// surplus stays as fame.
			while (FameLevel < fameLevelCap && fame >= FameToNextLevel)
			{
				fame -= FameToNextLevel;
				FameLevel++;
				if (ProgressEvents.Instance != null)
				{
					ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventFameLevel(FameLevel));
				}
				Analytics.OnFameLevelUp();
			}
			if (DungeonManager.Instance != null)
			{
				DungeonManager.Instance.CachedOpenDungeonSequences = null;
			}
		}
	}

	public int FameToNextLevel
	{
		get { return fameLevels.ComputeLevelValue(FameLevel); }
	}
	#endregion

	#region Dungeons, locations, onboarding
	public bool HasCompletedDungeon(DungeonBase dungeon)
	{
		return dungeon != null && CompletedDungeons.Contains(dungeon.Id);
	}

	public int GetDungeonStars(DungeonBase dungeon)
	{
		int stars;
		return dungeon != null && dungeonStars.TryGetValue(dungeon.Id, out stars) ? stars : 0;
	}

	public bool HasDungeonStar(DungeonBase dungeon, DungeonManager.EDungeonStars star)
	{
		return (GetDungeonStars(dungeon) & (int)star) != 0;
	}

	/// <summary>
	/// Each difficulty has its own three star bits (see DungeonFlow.GetStarRating).
	/// </summary>
	public bool HasOneStarredDungeon(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		// Example: difficulty 1 reads bits 3 to 5. A mask of 40 (binary 101000) gives 5 there, so
		// one star is held but not all three.
		return ((GetDungeonStars(dungeon) >> (3 * (int)difficulty)) & 7) != 0;
	}

	public bool HasThreeStarredDungeon(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		return ((GetDungeonStars(dungeon) >> (3 * (int)difficulty)) & 7) == 7;
	}

	/// <summary>
	/// Stars earned in all dungeons except the listed ones.
	/// </summary>
	public int GetTotalStarCount(List<string> excluded_dungeons)
	{
		int count = 0;
		foreach (var entry in dungeonStars.Where(x => !excluded_dungeons.Contains(x.Key)))
		{
			// bits &= bits - 1 clears the lowest set bit, so the loop counts set bits: 13 (binary
			// 1101) adds 3. excluded_dungeons must not be null.
			for (int bits = entry.Value; bits != 0; bits &= bits - 1)
			{
				count++;
			}
		}
		return count;
	}

	public void AddDungeonStars(DungeonBase dungeon, int stars)
	{
		int old_stars = GetDungeonStars(dungeon);
		// Stars are merged with OR, and nothing is sent when no new bit is added. Example: old
		// stars 5 with new stars 4 changes nothing; with new stars 2 the mask becomes 7. The
		// command carries only the stars passed in.
		if ((old_stars | stars) == old_stars)
		{
			return;
		}
		dungeonStars[dungeon.Id] = old_stars | stars;
		DungeonManager.Instance.CachedOpenDungeonSequences = null;
		Send("add_dungeon_stars", new Dictionary<string, object> { { "dungeon", dungeon.Id }, { "stars", stars } });
	}

	/// <summary>
	/// Marks the dungeon complete and, unless skip_rewards, gives its rewards for the current
	/// difficulty.
	/// </summary>
	public void OnDungeonComplete(DungeonSequence sequence, DungeonBase dungeon, bool skip_rewards)
	{
		if (!CompletedDungeons.Contains(dungeon.Id))
		{
			CompletedDungeons.Add(dungeon.Id);
		}
		// Without a DungeonFlow the difficulty is taken as NORMAL.
		DungeonBase.EDungeonDifficulty difficulty = DungeonFlow.Instance != null ? DungeonFlow.Instance.Difficulty : DungeonBase.EDungeonDifficulty.NORMAL;
		// With skip_rewards the command still goes out, carrying an empty reward list.
		List<string> rewards = skip_rewards ? new List<string>() : GiveDungeonRewards(dungeon, difficulty);
		DungeonManager.Instance.CachedOpenDungeonSequences = null;
		Send("complete_dungeon", new Dictionary<string, object>
		{
			{ "dungeon_sequence", sequence == null ? null : sequence.Id }, { "dungeon", dungeon.Id }, { "difficulty", (int)difficulty }, { "rewards", rewards }
		});
	}

	/// <summary>
	/// Raid: gives the dungeon's rewards without a battle.
	/// </summary>
	public void GiveDungeonRewards(DungeonBase dungeon, List<string> archetypes, Action on_given)
	{
		DungeonBase.EDungeonDifficulty difficulty = DungeonFlow.Instance.Difficulty;
		List<string> rewards = GiveDungeonRewards(dungeon, difficulty);
		Send("give_dungeon_rewards", new Dictionary<string, object>
		{
			{ "dungeon", dungeon.Id }, { "difficulty", (int)difficulty }, { "rewards", rewards }, { "archetypes", archetypes }
		});
		// on_given runs right after the command is queued, not after the server replies.
		if (on_given != null)
		{
			on_given();
		}
	}

	List<string> GiveDungeonRewards(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		List<string> ids = new List<string>();
		foreach (Reward reward in dungeon.GetSortedRewards(difficulty))
		{
			reward.GiveReward("dungeon", dungeon.GetRewardLevel(difficulty), false, true);
			// Only the ids of the sorted Reward components are returned and sent; the feeder card
			// and material rewards below are given but not listed.
			ids.Add(reward.Id);
		}
		dungeon.GetRewards<FeederCardReward>(difficulty).ForEach(x => x.GiveReward("dungeon"));
		dungeon.GetRewards<CraftingMaterialReward>(difficulty).ForEach(x => x.GiveReward("dungeon"));
		return ids;
	}

	public void OnLocationIntroduced(string location_id)
	{
		// Sent only the first time a location is introduced; OnLocationVisited follows the same
		// rule for visits.
		if (!IntroducedLocations.Contains(location_id))
		{
			IntroducedLocations.Add(location_id);
			Send("introduce_location", new Dictionary<string, object> { { "location", location_id } });
		}
	}

	public void OnLocationVisited(DungeonSequence sequence)
	{
		if (sequence != null && !VisitedLocations.Contains(sequence.Id))
		{
			VisitedLocations.Add(sequence.Id);
			Send("visit_location", new Dictionary<string, object> { { "location", sequence.Id } });
		}
	}

	/// <summary>
	/// A missing step is no requirement.
	/// </summary>
	public bool HasCompletedOnboardingStep(OnboardingStep step)
	{
		return step == null || CompletedOnboardingSteps.Contains(step.Id);
	}

	/// <summary>
	/// OnboardingManager sends complete_onboarding_step itself.
	/// </summary>
	public void SetOnboardingStepAsComplete(OnboardingStep step)
	{
		if (!CompletedOnboardingSteps.Contains(step.Id))
		{
			CompletedOnboardingSteps.Add(step.Id);
		}
	}

	public bool PlayerCurrentlyOnFragmentsOnboarding()
	{
		// True while any of the three fragment intro steps is in a state other than Inactive.
		return OnboardingManager.Instance != null && OnboardingManager.Instance.GetSteps<OnboardingStep>().Exists(x =>
			(x is FragmentsIntro1 || x is FragmentsIntro2 || x is FragmentsIntro3) && x.GetComponent<StateMachine>().CurrentState != "Inactive");
	}
	#endregion

	#region Audio
	public float MasterVolume
	{
		get { return masterVolume; }
		set
		{
			masterVolume = value;
			// The master volume takes effect at once through AudioListener; MusicVolume is only
			// stored.
			AudioListener.volume = value;
		}
	}

	public float MusicVolume
	{
		get { return musicVolume; }
		set { musicVolume = value; }
	}

	public void SaveAudioPreferences()
	{
		// Writes the keys that Deserialize reads back for the session player.
		PlayerPrefs.SetFloat("MasterVolume", masterVolume);
		PlayerPrefs.SetFloat("MusicVolume", musicVolume);
		PlayerPrefs.Save();
	}
	#endregion
}
