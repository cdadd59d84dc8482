/*
 * Runs the pack-opening screen through a StateMachine. Its state names (Inactive, OpenPack,
 * ShowCards, CardDetails) decide which child screens an ActivationController shows, and that
 * controller is re-evaluated in Update and on every transition. OpenCards or OpenMaterials resets
 * the layout and sends Activate. On the OpenPack to ShowCards transition, the store_item rewards
 * from ReceivedRewardsManager become face-down items fanned along an arc, each registered with
 * RevealHelper. Flipping an item lowers CardsToReveal; once it hits zero, Update can slide the fan
 * up to show bonus rewards, and a background tap closes the screen only when no bonus slide is
 * pending.
 */
using AdvancedInspector;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CardOpeningUI : Singleton<CardOpeningUI> {
	/// <summary>
	/// Read from the same GameObject in Awake. All visibility and flow checks compare CurrentState
	/// against literal state names, so renaming a state in the machine breaks these string checks.
	/// </summary>
	StateMachine _SM;
	public GameObject CardOpeningScreens;
	public GameObject Background;
	public GameObject PackBackgroundEffectPrefab;
	/// <summary>
	/// Live instance of PackBackgroundEffectPrefab, created on entering OpenPack and destroyed by
	/// ShutdownBackgroundEffect when the cards are shown.
	/// </summary>
	GameObject PackBackgroundEffect;
	public GameObject PackScreen;
	public Image CardPackImage;
	public Image CardPackImageInset;
	public GameObject CardsScreen;
	public GameObject CardLayout;
	public GameObject swipeToReveal;
	public GameObject tapToContinue;
	public GameObject materialPrefab;

	public CardRevealHelper RevealHelper;
	public TMPro.TextMeshProUGUI openPackText;
	public TMPro.TextMeshProUGUI BonusItemsTitle;
	public RewardCollection rewardCollection;
	public float PerRewardDelay;
	public float RewardAppearTime;
	public AudioSource RewardAudio;
	public float ActionCardScale = 1.15f;
	public float PackSpreadTime = 0.3f;
	public float ArcHeight = 200.0f;
	public float MaxArcAngle = 45.0f;
	public GameObject PackOpenForegroundEffectPrefab;
	/// <summary>
	/// Created on the OpenPack to ShowCards transition and destroyed whenever the machine leaves
	/// ShowCards.
	/// </summary>
	GameObject PackOpenForegroundEffect;
	public GameObject PackOpenBackgroundEffectPrefab;
	GameObject PackOpenBackgroundEffect;
	/// <summary>
	/// Indexed by casting a rarity enum to int in each FlipCard overload, so an entry must exist at
	/// every rarity index that can be revealed. A null entry just skips the glow.
	/// </summary>
	[CollectionAttribute(typeof(Card.ECardRarity))]
	public List<GameObject> RarityGlowPrefabs;
	/// <summary>
	/// Count of face-down items. Each Create method adds one (a feeder stack counts once) and each
	/// FlipCard removes one; AllCardsRevealed treats zero or below as done.
	/// </summary>
	int CardsToReveal;
	ActivationController activation = new ActivationController();

	/// <summary>
	/// When true on entering ShowCards, bonus store rewards are shown once every item is flipped;
	/// Update clears it after showing them.
	/// </summary>
	public bool RewardsToShow { get; set; }
	public bool FragmentsReceived { get; set; }
	/// <summary>
	/// Pending bonus slide tweens. It is raised on entering ShowCards with RewardsToShow set and
	/// lowered by BonusItemsRevealed when the slide finishes; CloseCardOpening waits for zero.
	/// </summary>
	int RewardsToReveal { get; set; }
	/// <summary>
	/// Set when any revealed Card is legendary and consumed by Update to send one onboarding event.
	/// </summary>
	bool SSRAwarded{ get; set; }
	public StateMachine SM { get { return _SM; } }

	protected override void Awake() {
		base.Awake();

		_SM = this.GetComponent<StateMachine>();

		// Each rule is evaluated by activation.Update, which is called here, in Start, in Update
		// and on every state change.
		activation.Add(CardOpeningScreens, () => { return _SM.CurrentState != "Inactive"; });
		activation.Add(PackScreen, () => { return _SM.CurrentState == "OpenPack"; });
		activation.Add(CardsScreen, () => { return _SM.CurrentState == "ShowCards" || _SM.CurrentState == "CardDetails"; });
		activation.Add(swipeToReveal, () => { return (_SM.CurrentState == "ShowCards" && !AllCardsRevealed()); });
		activation.Add(tapToContinue, () => { return (_SM.CurrentState == "ShowCards" && AllCardsRevealed()); });

		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();
	}

	void Start () {
		// Background is registered here rather than in Awake because CardOpeningUILoader assigns
		// it right after instantiating this object, after Awake has already run.
		activation.Add(Background, () => { return _SM.CurrentState != "Inactive"; });
		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();
	}

	void Update () {
		if(Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();
        // This holds every frame while everything is face up in ShowCards, so AllCardsRevealed is
        // sent repeatedly. The legendary and bonus blocks below clear their own flags, so each
        // runs once.
        if (_SM.CurrentState == "ShowCards"&& AllCardsRevealed() ) {
            Onboarding.OnboardingManager.Instance.SendEvent("AllCardsRevealed");
            if (SSRAwarded)
            {
                Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
                SSRAwarded = false;
            }
            if (RewardsToShow) {
				Onboarding.OnboardingManager.Instance.SendEvent("ShopRewards");
				// Slides the fan up 250 units over 0.55 s to make room for the bonus rewards. Its
				// oncomplete calls BonusItemsRevealed on this object, which lets CloseCardOpening
				// proceed.
				iTween.MoveTo(CardLayout.gameObject, iTween.Hash("position", new Vector3(0, 250, 0), "islocal", true, "easetype", iTween.EaseType.easeOutQuad, "oncomplete", "BonusItemsRevealed", "oncompletetarget", this.gameObject, "time", 0.55f));
				BonusItemsTitle.gameObject.SetActive(true);
				BonusItemsTitle.transform.localScale = new Vector3(0, 0, 1);
				iTween.ScaleTo(BonusItemsTitle.gameObject, iTween.Hash("scale", new Vector3(1, 1, 1), "easetype", iTween.EaseType.easeOutBack, "delay", 0.3f, "time", 0.2f));
				// All four lookups use the store_item source and must run before the Clear below
				// empties it.
				Dictionary<Reward.RewardType, int> rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string>() { "store_item" });
				Dictionary<Card, int> cards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string>() { "store_item" });
				Dictionary<FeederCard, int> feeder_cards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string>() { "store_item" });
				Dictionary<CraftingMaterial, int> chr_materials = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string>() { "store_item" });

				rewardCollection.Initialise(rewards, null, feeder_cards, null, null, chr_materials, cards, null, null, null, true, true, true);
				rewardCollection.Layout();
                rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform.parent, () => { return; }, 0.3f);

				Singleton<ReceivedRewardsManager>.Instance.Clear("store_item");
                if (FragmentsReceived) {
                    Onboarding.OnboardingManager.Instance.SendEvent("FragmentsIntro1");
                }
                RewardsToShow = false;

                FragmentsReceived = false;
            }
		}
	}

	public void Deactivate() {
		// After the close event, the fusion UI opens only if the player holds duplicates.
		// store_item rewards are cleared so a later opening starts empty.
		_SM.SendEvent("Deactivate");
		if (Singleton<CardFusionUI>.Instance != null && Singleton<Session>.Instance.Player.Duplicates.Count > 0)
			Singleton<CardFusionUI>.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
		Singleton<ReceivedRewardsManager>.Instance.Clear("store_item");
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Leaving ShowCards for any state, CardDetails included, removes the pack-open effects.
		if (change.From == "ShowCards") {
			if (PackOpenForegroundEffect)
				Destroy (PackOpenForegroundEffect);
			if (PackOpenBackgroundEffect)
				Destroy (PackOpenBackgroundEffect);
		}
		if (Singleton<FrontEnd>.Instance || Game.Instance)
			activation.Update();

		Debug.Log(string.Format("CardOpening [{0}] : {1} > {2}", change.EventTrigger, change.From, change.To));
		if (change.To == "OpenPack") {
			Singleton<FrontEnd>.Instance.FlashWhite();
			CreateBackgroundEffect();
			openPackText.text = "CARD_OPENING_OPEN_CARDS".Localise();
		}
		// The layout is built only on this exact transition, so returning from CardDetails does
		// not rebuild it.
		if (change.To == "ShowCards" && change.From == "OpenPack") {
			// Reset before the Create calls below count the items again.
			CardsToReveal = 0;
			if(RewardsToShow)
				RewardsToReveal++;
			RevealHelper.Clear();
			Singleton<FrontEnd>.Instance.FlashWhite();
			ShutdownBackgroundEffect();

			Dictionary<Card, int> cards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string>() { "store_item" });
			List<Card> unrevealed_cards = new List<Card>();
			// Expands counts into one entry per copy, e.g. {A:2, B:1} becomes A, A, B.
			foreach (var card in cards.Keys) {
				for (int i = 0; i < cards[card]; i++)
					unrevealed_cards.Add(card);
			}

			Dictionary<FeederCard, int> feeder_cards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string>() { "store_item" });
			var unrevealed_feeder_cards = new List<KeyValuePair<FeederCard, int>>();
			// Each feeder card gives a stack of min(count, 4), preceded by a stack of count - 4
			// when count exceeds 4. For example, 6 yields stacks of 2 then 4, and 3 yields one
			// stack of 3.
			foreach (var feeder_card in feeder_cards.Keys) {
				if (feeder_cards[feeder_card] > 4) {
					unrevealed_feeder_cards.Add(new KeyValuePair<FeederCard, int>(feeder_card, feeder_cards[feeder_card] - 4));
				}
				unrevealed_feeder_cards.Add(new KeyValuePair<FeederCard, int>(feeder_card, Mathf.Min(4, feeder_cards[feeder_card])));
			}

			Dictionary<Wildcard, int> wildcards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(new List<string>() { "store_item" });
			List<Wildcard> unrevealed_wildcards = new List<Wildcard>();
			foreach (var wc in wildcards.Keys)
			{
				for (int i = 0; i < wildcards[wc]; i++)
					unrevealed_wildcards.Add(wc);
			}

			// Only direct Card rewards are checked, and the loop stops at the first legendary.
			foreach(var Card in cards.Keys)
			{
				if (Card.IsLegendary())
				{
					SSRAwarded = true;
					break;
				}
			}

			List<GameObject> cardObjects = new List<GameObject>();
			// Each pass takes a Card when a coin flip (Range(0, 2) gives 0 or 1) lands on 0 or no
			// feeder stacks remain; otherwise it takes a feeder stack. Wildcards are taken only
			// once cards and feeder stacks are both used up, so they always come last.
			while (unrevealed_cards.Count > 0 || unrevealed_feeder_cards.Count > 0 || unrevealed_wildcards.Count > 0) {
				if (unrevealed_cards.Count > 0 && (UnityEngine.Random.Range(0, 2) == 0 || unrevealed_feeder_cards.Count <= 0))
				{
					cardObjects.Add(CreateCard(unrevealed_cards[0]));
					unrevealed_cards.RemoveAt(0);
					continue;
				}
				if (unrevealed_feeder_cards.Count > 0)
				{
					var feeder_card = unrevealed_feeder_cards[0];
					cardObjects.Add(CreateCard(feeder_card.Key, feeder_card.Value));
					unrevealed_feeder_cards.RemoveAt(0);
				}
				else
				{
					cardObjects.Add(CreateCard(unrevealed_wildcards[0]));
					unrevealed_wildcards.RemoveAt(0);
				}
			}

			// Tapping the background tries to close; CloseCardOpening ignores the tap until
			// everything is revealed.
			RevealHelper.OnClickBG = CloseCardOpening;

			var rectTransform = CardLayout.transform as RectTransform;
			// Spread scales with count relative to five: five items use the full width minus 400,
			// and ten use twice that.
			var lengthRatio = cardObjects.Count / 5.0f;
			var Width = ((rectTransform.rect.width - 400) * lengthRatio);
			rectTransform.localPosition = Vector3.zero;
			for (int i = 0; i < cardObjects.Count; i++) {
				cardObjects[i].transform.localPosition = Vector3.zero;
				// Items are moved through their CardContainer parent, so the card itself stays at
				// the container origin for the flip and scale tweens.
				var ObjTarget = cardObjects[i].transform.parent.gameObject;
				ObjTarget.transform.localPosition = Vector3.zero;
				// ratio runs from -0.5 to 0.5 across the items; with five items it is -0.5, -0.25,
				// 0, 0.25, 0.5.
				var ratio = cardObjects.Count == 1 ? 0.0f : (float)i / (float)(cardObjects.Count - 1);
				ratio -= 0.5f;
				var startX = cardObjects.Count == 1 ? 0 : ratio * Width;
				// cos gives 1 at the centre and 0 at the ends, so subtracting 0.5 makes an arch
				// from -0.5 to 0.5. With five items and ArcHeight 200, the centre sits at y 100
				// and the ends at -100. A single item gets ratio -0.5 and sits at -0.5 * 200 * 0.2
				// = -20.
				var Height = Mathf.Cos (ratio * Mathf.PI) - 0.5f;
				iTween.MoveTo (ObjTarget, iTween.Hash ("position", new Vector3 (startX, Height * ArcHeight * lengthRatio, 0), "islocal", true, "easetype", iTween.EaseType.easeOutQuad, "time", PackSpreadTime));
				var angle = cardObjects.Count == 1 ? 0 : MaxArcAngle * ratio;
				// angle is already in degrees, so MaxArcAngle is treated as degrees here; the
				// default of 45 at ratio 0.5 gives 22.5 degrees.
				ObjTarget.transform.localRotation = Quaternion.Euler (0, 0, angle);
			}

			if (PackOpenForegroundEffectPrefab) {
				PackOpenForegroundEffect = Instantiate (PackOpenForegroundEffectPrefab) as GameObject;
				PackOpenForegroundEffect.transform.SetParent (transform, false);
			}
			if (PackOpenBackgroundEffectPrefab) {
				PackOpenBackgroundEffect = Instantiate (PackOpenBackgroundEffectPrefab) as GameObject;
				PackOpenBackgroundEffect.transform.SetParent (Background.transform, false);
			}

			Onboarding.OnboardingManager.Instance.SendEvent("PackOpened");
		}
		if(change.To == "Inactive" && change.From != string.Empty)
		{
			Onboarding.OnboardingManager.Instance.SendEvent("CardOpeningUIClosed");
		}
	}

	void CreateBackgroundEffect() {
		PackBackgroundEffect = Instantiate (PackBackgroundEffectPrefab) as GameObject;
		PackBackgroundEffect.transform.SetParent (Background.transform, false);
	}

	void ShutdownBackgroundEffect() {
		if (PackBackgroundEffect) {
			var partical = PackBackgroundEffect.GetComponent<ParticleSystemAutoDestroy> ();
			if (partical)
				partical.ShutDown ();
			Destroy (PackBackgroundEffect);
		}
	}

	/// <summary>
	/// Adds a ParticleSystemScale influenced by the item and its parent, so parent must itself have
	/// a parent. Every item passed here sits under a CardContainer.
	/// </summary>
	void CreateForegroundEffect(GameObject parent, GameObject effect_prefab) {
		var effect_go = Instantiate(effect_prefab) as GameObject;
		effect_go.transform.SetParent(parent.transform, false);
		var effect = effect_go.AddComponent<ParticleSystemScale>() as ParticleSystemScale;
		effect.AddInfluencer(parent.transform);
		effect.AddInfluencer(parent.transform.parent.transform);
	}

	GameObject CreateMaterial(CraftingMaterial material)
	{
		// Counts as one face-down item, like every Create method.
		CardsToReveal++;

		var MaterialInstance = Instantiate(materialPrefab) as GameObject;
		var CardContainer = new GameObject("CardContainer");
		MaterialInstance.transform.SetParent(CardContainer.transform, false);
		CardContainer.transform.SetParent(CardLayout.transform, false);

		var mat_button = MaterialInstance.GetComponent<CraftingMaterialButton>();
		mat_button.Material = material;

		System.Action mat_details = () =>
		{
			string title = string.Empty;
			string detail = string.Empty;
			switch (material.materialType)
			{
				case CraftingMaterial.MaterialType.HeroCrystal:
					title = "INVENTORY_HERO_CRYSTAL".Localise();
					detail = "INVENTORY_HERO_CRYSTAL_USE".Localise();
					break;
				case CraftingMaterial.MaterialType.HeroRune:
					title = "INVENTORY_HERO_RUNE".Localise();
					detail = "INVENTORY_HERO_RUNE_USE".Localise();
					break;
				case CraftingMaterial.MaterialType.EvolutionMaterial:
					title = "INVENTORY_EVO_MATERIAL".Localise();
					detail = "INVENTORY_EVO_MATERIAL_USE".Localise();
					break;
			}
			string s = "{0}\n{1}";
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(s, title, detail), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		};

		// Face-down start: rotated 180 degrees about Y, with the front hidden and the back shown.
		// FlipCard rotates it back to 0.
		MaterialInstance.transform.localRotation = Quaternion.AngleAxis (180, Vector3.up);
		mat_button.FrontCanvas.alpha = 0.0f;
		mat_button.Back.SetActive(true);

		// RevealHelper gets the reveal action and the details action; the details action shows a
		// localised title and use text in a message box.
		RevealHelper.AddItem(MaterialInstance.transform as RectTransform, () => { FlipCard(mat_button); }, mat_details);

		return MaterialInstance;
	}

	/// <summary>
	/// Builds one stack of quantity copies inside one CardContainer, each a feeder prefab instance
	/// wrapping a copy of card. quantity must be at least 1, since cards[0] is used below.
	/// </summary>
	GameObject CreateCard(FeederCard card, int quantity = 1) {
		CardsToReveal++;
		var CardContainer = new GameObject("CardContainer");
		CardContainer.transform.SetParent(CardLayout.transform, false);

		var cards = new List<FeederCardButton>();
		var offsetStart = 40.0f;
		for(int i = 0; i < quantity; i++)
		{
			// Copies are spread evenly from (0, 0) to (40, -40); with quantity 3 the offsets are
			// 0, 20 and 40.
			var ratio = quantity == 1 ? 0.0f : (float)i / (float)(quantity - 1);
			var fcInstance = Instantiate(Globals.Instance.feederCardPrefab) as GameObject;
			var newCard = Instantiate(card.gameObject) as GameObject;
			newCard.transform.SetParent(fcInstance.transform);
			fcInstance.transform.SetParent(CardContainer.transform, false);
			fcInstance.transform.localPosition = Vector3.Lerp(Vector3.zero, new Vector3(offsetStart, -offsetStart), ratio);
			var card_button = fcInstance.GetComponent<FeederCardButton>();
			card_button.Card = newCard.GetComponent<FeederCard>();
			// Listeners are removed so taps reach only RevealHelper's actions.
			card_button.GetComponent<Button>().onClick.RemoveAllListeners();

			fcInstance.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
			card_button.FrontCanvas.alpha = 0.0f;
			card_button.Back.SetActive(true);

			cards.Add(card_button);
		}
		System.Action card_details = ShowFeederCardDetails;

		// Only the first copy is registered and returned. Revealing flips it, which counts the
		// stack once, and just rotates the other copies face up.
		RevealHelper.AddItem(cards[0].transform as RectTransform, () => {
			for (int i = 0; i < cards.Count; i++)
			{
				if (i == 0)
					FlipCard(cards[i]);
				else
					cards[i].RotateTo(0);
			}
		}, card_details);
		return cards[0].gameObject;
	}

	GameObject CreateCard(Card card)
	{
		CardsToReveal++;
		var newCard = Instantiate(Globals.Instance.cardPrefab) as GameObject;

		GameObject CardInstance = Instantiate(card.gameObject) as GameObject;
		CardInstance.transform.SetParent(newCard.transform);
		Card card_component = CardInstance.GetComponent<Card>();
		// Every CardEffectBase object on the copy is deactivated before display.
		var effects = CardInstance.GetComponentsInChildren<CardEffectBase>();
		foreach (var effect in effects)
			effect.gameObject.SetActive(false);

		var CardContainer = new GameObject("CardContainer");
		newCard.transform.SetParent(CardContainer.transform, false);
		CardContainer.transform.SetParent(CardLayout.transform, false);

		newCard.transform.localRotation = Quaternion.AngleAxis (180, Vector3.up);

		CardButtonNew card_button = newCard.GetComponent<CardButtonNew>();
		card_button.SetCard(card_component);
		card_button.GetComponent<Button>().onClick.RemoveAllListeners();

		// Hidden through MasterGroup, whereas the other item types hide their FrontCanvas.
		card_button.MasterGroup.alpha = 0.0f;
		card_button.Back.SetActive(true);

		RevealHelper.AddItem(newCard.transform as RectTransform,
			() => { FlipCard(card_button); },
			() => { ShowCardDetails(card_component); } );

		return newCard;
	}

	GameObject CreateCard(Wildcard card) {
		CardsToReveal++;

		var wcInstance = Instantiate(Globals.Instance.wildcardPrefab) as GameObject;
		var newCard = Instantiate(card.gameObject) as GameObject;
		newCard.transform.SetParent(wcInstance.transform);
		RewardUI ui = wcInstance.GetComponent<RewardUI>();
		ui.SetQuantityActive(false);

		Wildcard card_component = newCard.GetComponent<Wildcard>();

		var CardContainer = new GameObject("CardContainer");
		wcInstance.transform.SetParent(CardContainer.transform, false);
		CardContainer.transform.SetParent(CardLayout.transform, false);

		WildcardButton wc_button = wcInstance.GetComponentInChildren<WildcardButton>();
		// Only the button inside the wildcard UI is turned face down, not the wrapper.
		wc_button.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
		wc_button.Card = card_component;
		wc_button.GetComponent<Button>().onClick.RemoveAllListeners();

		// Registered with an empty details action, so the details gesture does nothing for
		// wildcards.
		RevealHelper.AddItem(wcInstance.transform as RectTransform,
			() => { FlipCard(wc_button); },
			() => { });

		return wcInstance;
	}

	/// <summary>
	/// Decrements before the checks so the last flip sees zero. Only this Card overload scales up
	/// and schedules ActionCardOpened, 0.5 s later, matching the scale tween.
	/// </summary>
	void FlipCard(CardButtonNew card_button) {
		CardsToReveal--;

		card_button.RotateTo(0.0f, 0.0f, false);

		iTween.ScaleTo(card_button.gameObject, iTween.Hash("scale", Vector3.one * ActionCardScale, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));

		CreateForegroundEffect(card_button.gameObject, Globals.Instance.cardFlipEffect);
		if (CardsToReveal == 0)
			Invoke("ActionCardOpened", 0.5f);
		if (RarityGlowPrefabs[(int)card_button.Card.CardRarity])
			CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.CardRarity]);
	}

	void ActionCardOpened()
	{
		Onboarding.OnboardingManager.Instance.SendEvent("ActionCardOpened");
	}

	/// <summary>
	/// Unlike the Card overload, there is no scale-up and no ActionCardOpened event.
	/// </summary>
	void FlipCard(FeederCardButton card_button) {
		CardsToReveal--;

		card_button.RotateTo(0);

		CreateForegroundEffect(card_button.gameObject, Globals.Instance.cardFlipEffect);
		if (RarityGlowPrefabs[(int)card_button.Card.FeederRarity])
			CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.FeederRarity]);
	}

	void FlipCard(CraftingMaterialButton mat_button) {
		CardsToReveal--;

		mat_button.RotateTo(0);

		CreateForegroundEffect(mat_button.gameObject, Globals.Instance.cardFlipEffect);
		if (RarityGlowPrefabs[(int) mat_button.Material.rarity])
			CreateForegroundEffect(mat_button.gameObject, RarityGlowPrefabs[(int) mat_button.Material.rarity]);
	}

	void FlipCard(WildcardButton card_button) {
		CardsToReveal--;

		card_button.RotateTo(0);

		CreateForegroundEffect(card_button.gameObject, Globals.Instance.cardFlipEffect);
		if (RarityGlowPrefabs[(int) card_button.Card.rarity])
			CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int) card_button.Card.rarity]);
	}

	/// <summary>
	/// Called as the oncomplete target of the bonus slide tween started in Update.
	/// </summary>
	void BonusItemsRevealed() {
		RewardsToReveal--;
	}

	void CloseCardOpening() {
		// Closes only when everything is revealed and no bonus slide is pending.
		if (_SM.CurrentState == "ShowCards" && AllCardsRevealed() && RewardsToReveal == 0) {
			Deactivate();
		}
	}

	void ShowCardDetails(Card card)
	{
		// Moves the machine to its details state; CardsScreen stays active there under the Awake
		// rule.
		_SM.SendEvent("Details");

		var newCardDetails = Instantiate(Globals.Instance.cardDetailsWindow) as GameObject;
		newCardDetails.transform.SetParent(CardsScreen.transform, false);
		CardDetails details = newCardDetails.GetComponent<CardDetails>();
		details.detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
		details.Card = card;

		// The dismiss button and the input manager's close path do the same thing: send
		// CloseDetails and destroy the window.
		details.dismissButton.onClick.AddListener(() => {
			_SM.SendEvent("CloseDetails");
			Destroy(newCardDetails);
		} );
		Singleton<ButtonInputManager>.Instance.AddUIToClose(details);
		details.onClose = () => {
			_SM.SendEvent("CloseDetails");
			Destroy(newCardDetails);
		};
		// Created under CardsScreen, then moved to the overlay canvas with its local values kept.
		newCardDetails.transform.SetParent (Singleton<FrontEnd>.Instance.OverlayCanvas.transform, false);
	}

	void ShowFeederCardDetails() {
		string title = "INVENTORY_FEEDER_CARD".Localise();
		string detail = "INVENTORY_FEEDER_CARD_USE".Localise();
		string s = "{0}\n{1}";
		Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(s, title, detail), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
	}

	/// <summary>
	/// Resets the same state as OpenCards without setting pack images, then sends Activate.
	/// </summary>
	public void OpenMaterials(Dictionary<CraftingMaterial, int> materials)
	{
		RewardsToShow = false;
		FragmentsReceived = false;
		rewardCollection.Clear();
		BonusItemsTitle.gameObject.SetActive(false);
		foreach (Transform child in CardLayout.transform)
			Destroy(child.gameObject);

		_SM.SendEvent("Activate");
	}

	/// <summary>
	/// Sets the pack art and shows the inset only when the store item has an inset image. Any
	/// RewardsToShow or FragmentsReceived set before this call is reset below, so set them
	/// afterwards.
	/// </summary>
	public void OpenCards(StoreItem si) {
		CardPackImage.GetComponent<SpriteStreamer>().Sprite = si.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");
		if (si.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("inset_image") != null)
		{
			CardPackImageInset.gameObject.SetActive(true);
			CardPackImageInset.GetComponent<SpriteStreamer>().Sprite = si.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("inset_image");
		}
		else
			CardPackImageInset.gameObject.SetActive(false);
		RewardsToShow = false;
		FragmentsReceived = false;
		rewardCollection.Clear();
		BonusItemsTitle.gameObject.SetActive(false);
		// Destroying the old CardContainers keeps the next fan from mixing with the previous one.
		foreach (Transform child in CardLayout.transform)
			Destroy(child.gameObject);


		_SM.SendEvent("Activate");
	}

	bool AllCardsRevealed() {
		return (CardsToReveal <= 0);
	}


	/// <summary>
	/// Returns false when no instance exists; otherwise returns whether the machine is outside
	/// Inactive.
	/// </summary>
	public static bool IsActive() {
		return Singleton<CardOpeningUI>.Instance != null && Singleton<CardOpeningUI>.Instance.IsInstanceActive();
	}

	bool IsInstanceActive() {
		return _SM.CurrentState != "Inactive";
	}
}
