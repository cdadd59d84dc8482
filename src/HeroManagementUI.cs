using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Onboarding;

/// <summary>
/// The tavern's hero screen; its StateMachine state shows the training, deck, card upgrade, talent
/// tree or hire panel.
/// </summary>
public class HeroManagementUI : Singleton<HeroManagementUI>
{
	/// <summary>
	/// Which panel the screen opens on.
	/// </summary>
	public enum EMode
	{
		HireAndTrain,
		Hire,
		CardManagement,
		TalentTree
	}

	/// <summary>
	/// The hero preview's background, fog and effect for one card element.
	/// </summary>
	[System.Serializable]
	public class ElementalItems
	{
		public Color HeroPreviewCameraBGColor;
		public Color HeroPreviewFogColor;
		public GameObject HeroPreviewFX;
	}

	public GameObject ui;
	public GameObject mainPanel;
	public TextMeshProUGUI heroName;
	public AbilitiesEquippedUI skillsPanel;
	public GameObject cardsPanel;
	public Transform heroList;
	public GameObject heroItemPrefab;
	public DeckManagementUI deckManagement;
	public CardUpgradeUI cardUpgrade;
	public TalentTreeUI talentTree;
	public TrainArchetypeDialog trainArchetype;
	public HireHeroUI hireScreen;
	public GameObject cardDecksContainer;
	public GameObject cardButtonSmallPrefab;
	public Button backButton;
	public Button cardsButton;
	public Button talentsButton;
	public Button fusionButton;
	public Button hireButton;
	/// <summary>
	/// Indexed by Card.ECardElement.
	/// </summary>
	public List<ElementalItems> elementalItems;

	public StateMachine SM { get; private set; }
	public EMode Mode { get; set; }
	public Archetype Archetype { get; private set; }
	public int SelectedDeck { get; private set; }
	public bool SkillsHidden { get; set; }
	public bool CardsHidden { get; set; }

	private Archetype hireTarget;
	private Card upgradeCard;
	private bool leaveMapAlone;
	private ActivationController activation = new ActivationController();

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		SM = GetComponent<StateMachine>();
	}

	void Start()
	{
		activation.Add(ui, () => IsOpen() && !CardOpeningUI.IsActive(), true);
		activation.Add(mainPanel, () => SM.CurrentState == "Active");
		activation.Add(skillsPanel.gameObject, () => SM.CurrentState == "Active" && !SkillsHidden && Archetype != null);
		activation.Add(cardsPanel, () => SM.CurrentState == "Active" && !CardsHidden);
		activation.Add(deckManagement.gameObject, () => SM.CurrentState == "CardManagement");
		activation.Add(cardDecksContainer, () => SM.CurrentState == "CardManagement");
		activation.Add(cardUpgrade.gameObject, () => SM.CurrentState == "CardUpgrade");
		activation.Add(talentTree.gameObject, () => SM.CurrentState == "TalentTree");
		activation.Add(hireScreen.gameObject, () => SM.CurrentState == "Hire");

		backButton.onClick.AddListener(Back);
		cardsButton.onClick.AddListener(() => SM.SendEvent("Cards"));
		talentsButton.onClick.AddListener(() => SM.SendEvent("Talents"));
		hireButton.onClick.AddListener(() => { hireTarget = null; SM.SendEvent("Hire"); });
		fusionButton.onClick.AddListener(() => deckManagement.ActivateWildcardFusion());

		// One button per deck, in deck order.
		for (int i = 0; i < cardDecksContainer.transform.childCount; i++)
		{
			int deck = i;
			Button b = cardDecksContainer.transform.GetChild(i).GetComponent<Button>();
			if (b)
			{
				b.onClick.AddListener(() =>
				{
					SelectedDeck = deck;
					deckManagement.RefreshDeck();
				});
			}
		}
	}

	void Update()
	{
		activation.Update();
	}

	public bool IsOpen()
	{
		return SM.CurrentState != "Inactive";
	}

	/// <summary>
	/// Open and on screen, i.e. not covered by a card opening.
	/// </summary>
	public bool IsActive()
	{
		return IsOpen() && ui.activeSelf;
	}

	public void Open()
	{
		Open(EMode.HireAndTrain, null);
	}

	public void Open(Archetype a)
	{
		Open(EMode.HireAndTrain, a);
	}

	public void Open(EMode mode)
	{
		Open(mode, null);
	}

	/// <summary>
	/// Shows the owned copy of a (else the last or first hero); in Hire mode an unowned a is shown
	/// in the hire list.
	/// </summary>
	public void Open(EMode mode, Archetype a)
	{
		Mode = mode;
		List<Archetype> owned = Singleton<Session>.Instance.Player.Archetypes;
		Archetype hero = a != null ? owned.Find(x => x.Id == a.Id) : null;
		if (hero == null && Archetype != null)
		{
			hero = owned.Find(x => x.Id == Archetype.Id);
		}
		if (hero == null && owned.Count > 0)
		{
			hero = owned[0];
		}
		if (hero != null)
		{
			SelectArchetype(hero);
		}
		hireTarget = (mode == EMode.Hire && a != null && !Singleton<Session>.Instance.Player.HasArchetype(a)) ? a : null;

		SM.SendEvent("Activate");
		if (mode == EMode.Hire)
		{
			SM.SendEvent("Hire");
		}
		else if (Archetype != null && mode == EMode.CardManagement)
		{
			SM.SendEvent("Cards");
		}
		else if (Archetype != null && mode == EMode.TalentTree)
		{
			SM.SendEvent("Talents");
		}
	}

	public void OpenCardUpgrade(Card card)
	{
		upgradeCard = card;
		SM.SendEvent("CardUpgrade");
	}

	/// <summary>
	/// Closes the screen and leaves the tavern view of the map.
	/// </summary>
	public void Close()
	{
		SM.SendEvent("Deactivate");
	}

	/// <summary>
	/// Closes the screen but leaves the map where it is, for callers that move the map themselves.
	/// </summary>
	public void Deactivate()
	{
		leaveMapAlone = true;
		SM.SendEvent("Deactivate");
		leaveMapAlone = false;
	}

	/// <summary>
	/// A sub-screen first unwinds its own states; the hire list sends "Back" here once it closes.
	/// </summary>
	public void Back()
	{
		if (SM.CurrentState == "Hire")
		{
			hireScreen.Back();
			return;
		}
		if (SM.CurrentState == "CardManagement" && deckManagement.SM.CurrentState != "Active")
		{
			deckManagement.Back();
			return;
		}
		if (SM.CurrentState == "TalentTree" && talentTree.SM.CurrentState != "Active")
		{
			talentTree.SM.SendEvent("Back");
			return;
		}
		SM.SendEvent("Back");
	}

	public void SelectArchetype(Archetype a)
	{
		Archetype owned = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
		Archetype = owned != null ? owned : a;
		SelectedDeck = Archetype.AttackDeckIndex;
		StartCoroutine(ShowHero(Archetype));
		if (IsOpen())
		{
			BuildHeroList();
		}
		Refresh();
		if (SM.CurrentState == "CardManagement")
		{
			deckManagement.RefreshDeck();
		}
		else if (SM.CurrentState == "TalentTree")
		{
			talentTree.Initialise(Archetype, false);
		}
	}

	public void Refresh()
	{
		foreach (HeroCollectionItem item in heroList.GetComponentsInChildren<HeroCollectionItem>())
		{
			item.Refresh();
		}
		if (Archetype == null)
		{
			return;
		}
		heroName.text = Archetype.archetypeName.Localise();
		trainArchetype.SetArchetype(Archetype);
		skillsPanel.Initialise(Archetype);
	}

	public void DoHeroCelebrate()
	{
		Singleton<WorldMap>.Instance.heroPreview.DoCelebrate();
	}

	public void EnableCardDeckButtons(bool enabled)
	{
		foreach (Button b in cardDecksContainer.GetComponentsInChildren<Button>(true))
		{
			b.interactable = enabled;
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.From == "Inactive")
		{
			StartCoroutine(Singleton<WorldMap>.Instance.GoToTavern());
			BuildHeroList();
			SingletonConfig<OnboardingManager>.Instance.SendEvent("OpenHeroManagement");
		}
		if (change.From == "CardUpgrade")
		{
			cardUpgrade.Close();
		}
		bool deck_screen = change.To == "CardManagement" || change.To == "CardUpgrade";
		if ((change.From == "CardManagement" || change.From == "CardUpgrade") && !deck_screen)
		{
			deckManagement.CloseCardDetails();
			deckManagement.SM.SendEvent("Deactivate");
		}

		switch (change.To)
		{
			case "Active":
				// Leaving the hire list without a hero to show (or in hire-only mode) closes the
				// screen.
				if (change.From == "Hire" && (Mode == EMode.Hire || Archetype == null))
				{
					SM.SendEvent("Back");
					return;
				}
				Refresh();
				break;
			case "CardManagement":
				// The deck screen may never have been shown yet, so its machine is started here.
				deckManagement.SM.Init();
				if (deckManagement.SM.CurrentState == "Inactive")
				{
					deckManagement.SM.SendEvent("Activate");
				}
				deckManagement.RefreshDeck();
				break;
			case "CardUpgrade":
				cardUpgrade.Open(upgradeCard);
				SingletonConfig<OnboardingManager>.Instance.SendEvent("OpenCardUpgrade");
				break;
			case "TalentTree":
				talentTree.Initialise(Archetype, false);
				talentTree.ResetScrollbar();
				SingletonConfig<OnboardingManager>.Instance.SendEvent("OpenTalentTree");
				break;
			case "Hire":
				hireScreen.Open(GetHireableArchetypes());
				if (hireTarget != null)
				{
					hireScreen.ShowInfo(hireTarget);
				}
				break;
			case "Inactive":
				if (change.From != string.Empty)
				{
					SkillsHidden = false;
					CardsHidden = false;
					if (!leaveMapAlone && Singleton<WorldMap>.Instance.Tavern)
					{
						Singleton<WorldMap>.Instance.OnTavernTapped();
					}
				}
				break;
		}
	}

	/// <summary>
	/// Heroes on sale that the player does not own, narrowed by an onboarding step if one is
	/// active.
	/// </summary>
	List<Archetype> GetHireableArchetypes()
	{
		IOverrideHireableHeroes step = SingletonConfig<OnboardingManager>.Instance.GetStep(typeof(IOverrideHireableHeroes)) as IOverrideHireableHeroes;
		return SingletonConfig<ArchetypeManager>.Instance.GetAvailableArchetypes().FindAll(x =>
			!Singleton<Session>.Instance.Player.HasArchetype(x) && (step == null || step.IsAllowedToHire(x)));
	}

	void BuildHeroList()
	{
		foreach (Transform child in heroList)
		{
			Destroy(child.gameObject);
		}
		foreach (Archetype a in Singleton<Session>.Instance.Player.Archetypes)
		{
			GameObject go = Instantiate(heroItemPrefab);
			go.transform.SetParent(heroList, false);
			HeroCollectionItem item = go.GetComponent<HeroCollectionItem>();
			item.Archetype = a;
			item.alertActivator = () => a.CanUpgradeAbility();
			Button b = go.GetComponentInChildren<Button>();
			if (b)
			{
				// Onboarding steps may keep the player on one hero.
				b.onClick.AddListener(() =>
				{
					if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("CanTapHeroManagementCards"))
					{
						SelectArchetype(a);
					}
				});
			}
		}
	}

	/// <summary>
	/// Loads the hero's model and puts it in the tavern preview with its element's look.
	/// </summary>
	IEnumerator ShowHero(Archetype a)
	{
		OnDemandGameObject model = a.combatantPrefab.performerParent;
		yield return StartCoroutine(model.Load(this));
		HeroPreview preview = Singleton<WorldMap>.Instance.heroPreview;
		// The hero is placed once the tavern's preview shows (the map turns to it as the screen opens).
		yield return new WaitUntil(() => preview == null || preview.gameObject.activeInHierarchy);
		if (a != Archetype || model.GetReference() == null || preview == null)
		{
			yield break;
		}
		preview.performer = model.GetReference().GetComponentInChildren<Performer>();
		preview.SetElementFX(a.elements[0]);
	}
}
