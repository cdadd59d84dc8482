/*
 * Runs a card-evolution screen through a StateMachine. Selecting a card caches its evolution
 * level, level and experience. The "Details" state then lists the neutral and elemental materials
 * needed, shows the gold cost and previews the card as if already evolved. The preview changes the
 * selected card in place, so ResetCard restores the cached values before each evaluation,
 * evolution or exit, and OnCardEvolved re-caches after a real evolution. Evolve checks materials,
 * then gold, and prompts about missing resources or a legendary card's first evolution. DoEvolve
 * records pre-evolution stats and hands off to the Evolution service, whose callback moves the
 * machine to "Results".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System;
using Onboarding;

public class EvolutionUI : Singleton<EvolutionUI>
{
	[UnityEngine.Serialization.FormerlySerializedAs("materialTextPrefab")]
	public GameObject materialPrefab;

	public GameObject ui;

	public Button dimmer;
	public Button    evolveButton;
	public TextMeshProUGUI evolveCost;
	public Button shopButton;
	public Button backButton;

	public GameObject materialRequirements;
	public GameObject detailsPanel;
	public CardDetails cardDetails;

	private GameObject instancedEvolveFX;

	public Color enoughGoldColor;
	public Color notEnoughGoldColor;

	private ActivationController activation = new ActivationController();

	/// <summary>
	/// Can be set directly or through SelectCard, but only SelectCard refreshes the cache that
	/// ResetCard restores from.
	/// </summary>
	public Card SelectedCard { get; set; }

	public bool CanEvolveCard
	{
		get
		{
			// Uses the gold cost from the requirements last loaded by RefreshUI together with the
			// selected card's materials.
			return (CanEvolve(SelectedCard) == EvolveErrorCode.NoError);
		}
	}

	/// <summary>
	/// Written by both DoEvolve and PreviewEvo, so it holds the pre-evolution value from whichever
	/// ran last.
	/// </summary>
	public int PreviousMaxValue {get; private set;}
	public float PreviousPerkTriggerChance{ get; private set;}

	public StateMachine SM { get; set; }

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
	}
	
	protected override bool Persistent
	{
		get { return false; }
	}

	private void Start()
	{
		// The main UI hides while the shop is open, a card opening plays or crafting is active;
		// the null checks let it show when those screens have no instance.
		activation.Add(ui, () => (SM.CurrentState != "Inactive" && (ShopUI.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen") && CardOpeningUI.IsActive() == false && (CraftingUI.Instance == null || CraftingUI.Instance.IsActive() == false)), true);
		activation.Add(evolveButton.gameObject, () => (SM.CurrentState == "Details"), false);
		activation.Add(detailsPanel, () => (SM.CurrentState == "Details"), false);

		dimmer.onClick.AddListener(() => SM.SendEvent("Quit"));

		// Cleared first so a single shop handler stays attached.
		shopButton.onClick.RemoveAllListeners();
		shopButton.onClick.AddListener(() => 
		{
			SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "evolution");
		});
	}

	public bool IsActive()
	{
		return (SM.CurrentState != "Inactive");
	}

	public void Deactivate()
	{
		SM.SendEvent("Quit");
	}

	public void SetButtonsActive(bool active)
	{
		backButton.enabled = active;

		// Cleared on every call, so passing false leaves the dimmer with no handler and it no
		// longer quits the screen.
		dimmer.onClick.RemoveAllListeners();

		if (active == true)
		{
			dimmer.onClick.AddListener(() => SM.SendEvent("Quit"));
		}
	}

	private void Update()
	{
		// The conditions depend on other screens' state as well as this machine's, so they are
		// re-checked every frame.
		activation.Update();
	}

	public void Open(Card card)
	{
		SelectCard(card);
		SM.SendEvent("Activate");

		StartCoroutine(SendOnboardingEvent());
	}

	private IEnumerator SendOnboardingEvent()
	{
		// workaround. Opening the window and sending the event in the same frame doesn't work
		yield return new WaitForEndOfFrame();

		SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("EvolutionOpen");
	}

	private int evolutionLevelCached;
	private int levelCached;
	private int experienceCached;

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		// On leaving, the cached values are restored so the preview's raised evolution level does
		// not stick, and the deck view is redrawn.
		if (change.EventTrigger == "Back" || change.EventTrigger == "Quit")
		{
			if (SelectedCard)
			{
				ResetCard();

				if (HeroManagementUI.Instance && HeroManagementUI.Instance.deckManagement)
				{
					HeroManagementUI.Instance.deckManagement.RefreshUI();
				}
			}
		}

		if (change.To == "Details")
		{
			if (change.From == "Inactive")
			{
				Analytics.OnNavAction("apothecary", "main_area", "enter");
			}

			// Returning from Results to Details destroys the evolve effect created for the results
			// window.
			if (change.From == "Results" && instancedEvolveFX!= null )
			{
				Destroy(instancedEvolveFX);
			}

			SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenApothecary");

			RefreshUI();
		}
		else if (change.To == "Results")
		{
			// Each entry into Results creates a new details window under this screen; the dismiss
			// button and onClose share one action that destroys it, quits and refreshes the deck.
			GameObject go = (GameObject)Instantiate(SingletonConfig<Globals>.Instance.cardDetailsWindow);
			go.transform.SetParent(transform, false);

			CardDetails card_details = go.GetComponent<CardDetails>();
			card_details.detailsElements.mode = CardDetailsSharedElements.Mode.EvolutionResult;
			card_details.Card = SelectedCard;

			Action onClose = () =>
			{
				Destroy(go);
				SM.SendEvent("Quit");
				Singleton<HeroManagementUI>.Instance.deckManagement.RefreshDeck();
			};

			card_details.dismissButton.onClick.AddListener(() => onClose());
			card_details.onClose = onClose;

			Singleton<ButtonInputManager>.Instance.AddUIToClose(card_details);

			// The effect is created only if the card button has none named "Evolve", so it is not
			// stacked.
			if (card_details.detailsElements.cardButton && !card_details.detailsElements.cardButton.HasParticleEffect("Evolve"))
			{
				instancedEvolveFX = card_details.detailsElements.cardButton.CreateParticleEffect("Evolve", true, false);
				var fx = instancedEvolveFX.GetComponent<ParticleSystem>();
				fx.Play();
			}
		}
	}

	public void RefreshUI()
	{
		//We've got the opportunity to reset stuff here of the displayed card
		ResetCard();

		// Looked up at the real evolution level that ResetCard just restored; for example, a card
		// cached at evolution level 1 uses the requirements for 1, not the previewed 2.
		evoRequirement = SingletonConfig<Evolution>.Instance.GetEvolutionRequirements(
			(Evolution.ELevelsForEvolution)SelectedCard.EvolutionLevel, 
			SelectedCard.CardRarity);
		SetUpRequiredMaterials();

		evolveCost.text = GoldCost.ToString();

		UIDesaturate evolve_button_uideset = evolveButton.GetComponent<UIDesaturate>();
		float desat = 0;

		// Missing materials fully desaturate the button and leave the cost colour as it was;
		// otherwise the cost is coloured by whether the player's gold covers it.
		if (EvolutionUI.EvolveErrorCode.NotEnoughMaterials == CanEvolve(SelectedCard))
		{
			desat = 1;
		}
		else
		{
			evolveCost.color = (Session.Instance.Player.Gold >= GoldCost ? enoughGoldColor : notEnoughGoldColor);
		}

		evolve_button_uideset.SetDesaturation(desat);

		//Now we do preview the evo card
		PreviewEvo();
	}

	private int GoldCost
	{
		get
		{
			// With no requirements loaded yet, the cost is 0.
			if (evoRequirement == null)
				return 0;

			return evoRequirement.gold;
		}
	}

	private GameObject GetMaterialGO(Card.ECardElement element)
	{
		CraftingMaterial material = SingletonConfig<Evolution>.Instance.GetMaterialForEvolution(
			(Evolution.ELevelsForEvolution)SelectedCard.EvolutionLevel, 
			element);
		// The neutral slot takes the neutral count, and any other element takes the elemental
		// count.
		int required = (element == Card.ECardElement.Neutral ? 
			evoRequirement.neutralMaterials : 
			evoRequirement.elementalMaterials);

		GameObject go = (GameObject)UnityEngine.Object.Instantiate(materialPrefab);

		EvolutionMaterialUI material_ui = go.GetComponent<EvolutionMaterialUI>();

		material_ui.Initialise(material, required);

		material_ui.craftButton.onClick.RemoveAllListeners();
		material_ui.craftButton.onClick.AddListener(
			() =>
			{
				if (MaterialCraftingUI.Instance) 
				{
					MaterialCraftingUI.Instance.Initialise(material, required);
				}
			});

		return go;
	}

	private void SetUpRequiredMaterials()
	{
		// Old entries are destroyed before two new ones are added: neutral first, then the card's
		// own element.
		foreach (Transform child in materialRequirements.transform) 
		{
			Destroy (child.gameObject);
		}

		GameObject nMaterialGo = GetMaterialGO(Card.ECardElement.Neutral);
		nMaterialGo.transform.SetParent(materialRequirements.transform, false);

		GameObject materialGo = GetMaterialGO(SelectedCard.CardElement);
		materialGo.transform.SetParent(materialRequirements.transform, false);
	}

	public void SelectCard(Card card)
	{		
		SelectedCard = card;
		CacheCardEvo();
		SM.SendEvent("Details");
	}

	public void GoToEvolutionMenu()
	{
		// Any card in the collection that is ready to evolve opens the card list; if none is, a
		// message box is shown instead.
		int num_cards_ready_to_evolve = Session.Instance.Player.Collection.FindAll(x => x.IsReadyToEvolve).Count;

		if (num_cards_ready_to_evolve > 0)
		{
			SM.SendEvent("CardList");
		}
		else
		{
			MessageBox.ButtonData ok_button = 
				new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic);
			List<MessageBox.ButtonData> button_list = new List<MessageBox.ButtonData>() { ok_button };

			// Show an error: no cards are ready to evolve
			MessageBoxManager.Instance.Enqueue("APOTHECARY_NO_CARDS_READY".Localise(), true, button_list);
		}
	}

	Evolution.EvolutionRequirements evoRequirement;

	public enum EvolveErrorCode
	{
		NoError,
		NotEnoughMaterials,
		NotEnoughGold
	}

	/// <summary>
	/// Materials are checked before gold, so a card lacking both reports NotEnoughMaterials.
	/// </summary>
	private EvolveErrorCode CanEvolve(Card card)
	{
		if (SingletonConfig<Evolution>.Instance.PlayerHasEnoughMaterialsToEvolve(card))
		{
			if (Session.Instance.Player.Gold >= GoldCost)
				return EvolveErrorCode.NoError;
			else
				return EvolveErrorCode.NotEnoughGold;
		}

		return EvolveErrorCode.NotEnoughMaterials;
	}

	public void Evolve()
	{
		//We are going to evolve, so we need to reset the card first
		ResetCard();

		// Runs on the card's real values, because the preview was just undone.
		switch (CanEvolve(SelectedCard))
		{
			case EvolveErrorCode.NotEnoughMaterials:
			{
				MessageBox.ButtonData ok_button = 
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic);
				List<MessageBox.ButtonData> button_list = new List<MessageBox.ButtonData>() { ok_button };

				// Show an error: not enough materials
				MessageBoxManager.Instance.Enqueue("APOTHECARY_NOT_ENOUGH_MATERIALS".Localise(), true, button_list);
			}
			
			break;
			case EvolveErrorCode.NotEnoughGold:
			{
				// "Yes" opens the gold conversion screen; "No" has an empty action.
				MessageBox.ButtonData pay_button = new MessageBox.ButtonDataAction(
					"FE_YES".Localise(), 
					(MessageBox.ButtonData o) => 
					{
						SingletonConfig<GoldConversion>.Instance.Open();
					},
					MessageBox.ButtonData.ButtonType.Generic);

				MessageBox.ButtonData title_items_button = new MessageBox.ButtonDataAction(
					"FE_NO".Localise(),
					(MessageBox.ButtonData o) => 
					{
					},
					MessageBox.ButtonData.ButtonType.Cancel);

				List<MessageBox.ButtonData> button_list = new List<MessageBox.ButtonData>() { pay_button, title_items_button };
				MessageBoxManager.Instance.Enqueue("NOT_ENOUGH_GOLD_USE_CONVERSION".Localise(), true, button_list);
			}
			break;

			case EvolveErrorCode.NoError:
			{
				// Only a legendary card at evolution level 0 needs confirmation before DoEvolve
				// runs.
				if (SelectedCard.IsLegendary() && SelectedCard.EvolutionLevel == 0)
				{
					MessageBox.ButtonData yesButton = new MessageBox.ButtonDataAction(
						"FE_YES".Localise(), 
						(MessageBox.ButtonData o) =>
						{
							DoEvolve();
						}
						, MessageBox.ButtonData.ButtonType.Generic);

					MessageBox.ButtonData nobutton = new MessageBox.ButtonData(
						"FE_NO".Localise(), 
						MessageBox.ButtonData.ButtonType.Cancel);

					List<MessageBox.ButtonData> button_list = new List<MessageBox.ButtonData>() { yesButton, nobutton };

					// Ask for confirmation before the first evolution of a legendary card
					MessageBoxManager.Instance.Enqueue("SSR_FIRST_EVO".Localise(), false, button_list);
				}
				else
				{
					DoEvolve();
				}
			}
			break;
		}
	}

	private void OnCardEvolved()
	{
		// Applied after the Evolution service calls back: evolution level 2, level 14 and
		// experience 300 become 3, 0 and 0, and CacheCardEvo makes these the new restore point.
		++SelectedCard.EvolutionLevel;

		SelectedCard.Level = 0;
		SelectedCard.Experience = 0;

		CacheCardEvo();
		//We are evolving, need to reset the cached vals and send the event
		SM.SendEvent("Result");
	}

	private void DoEvolve()
	{
		//These values are going to be subtracted
		int MaxValue = 0;
		int MinValue = 0;			//not used yet
		bool valueFlag = false;		//not used yet
		//Get the relevant values of the current card (pre evo) use negative 1 here to get the actual level 0 card (since it will be doubled in the public func)
		SelectedCard.GetValue(SingletonConfig<CardManager>.Instance.GetTotalLevels(SelectedCard.EvolutionLevel) - 1, ref MaxValue, ref MinValue, ref valueFlag);

		//Store those values
		PreviousMaxValue = MaxValue;

		//Check to see if it has a perk
		if (SelectedCard.GetComponent<PerkActivator>() != null)
		{
			//Get the perk trigger chance of the card BEFORE Evo
			PreviousPerkTriggerChance = SelectedCard.GetComponent<PerkActivator>().GetProbability(SelectedCard.Level);
		}

		// GoldCost comes from the requirements that RefreshUI loaded for the card's current
		// evolution level.
		SingletonConfig<Evolution>.Instance.Evolve(
			SelectedCard, 
			GoldCost, 
			OnCardEvolved);
	}

	private void PreviewEvo()
	{
		//We are going to preview  an evo
		ResetCard();

		//These values are going to be subtracted
		int MaxValue = 0;
		int MinValue = 0;			//not used yet
		bool valueFlag = false;		//not used yet
		//Get the relevant values - use negative 1 here to get the actual level 0 card (since it will be doubled in the public func)
		SelectedCard.GetValue(SingletonConfig<CardManager>.Instance.GetTotalLevels(SelectedCard.EvolutionLevel) - 1, ref MaxValue, ref MinValue, ref valueFlag);
		// Read before the card is raised, so the value belongs to the current evolution level.
		PreviousMaxValue = MaxValue;

		//Show the card as if the evolution had succeeded; ResetCard restores the cached values
		++SelectedCard.EvolutionLevel;

		SelectedCard.Level = 0;
		SelectedCard.Experience = 0;

		// cardDetails shows the card at level 0 of the next evolution level, and the card stays
		// changed until ResetCard runs.
		cardDetails.Card = SelectedCard;
	}

	private void ResetCard()
	{
		//First reset the card
		SelectedCard.EvolutionLevel = evolutionLevelCached;
		SelectedCard.Level = levelCached;
		SelectedCard.Experience = experienceCached;
	}

	private void CacheCardEvo()
	{
		// Snapshot that ResetCard restores, taken on selection and after a successful evolution.
		evolutionLevelCached = SelectedCard.EvolutionLevel;
		levelCached = SelectedCard.Level;
		experienceCached = SelectedCard.Experience;
	}
}
