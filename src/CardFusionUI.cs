/*
 * Drives the screen where a duplicate card or a wildcard is fused into an owned card to raise one
 * of its perks, or where a duplicate whose owned card has every perk maxed out is recycled for
 * rewards. Either OpenFusionUI overload sets Card, Duplicate or Wildcard and then calls ShowUI,
 * which sends "Activate" to the attached StateMachine. OnStateMachineStateChange builds the Fusion
 * or Recycle view and clears the session on exit. Choosing a perk slot calls FuseCard, whose
 * completion callback plays effects, drops the handled duplicate and starts the Deactivate
 * coroutine, which reopens the screen for the next queued duplicate. Visibility comes from an
 * ActivationController polled in Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CardFusionUI : Singleton<CardFusionUI>
{
	/// <summary>
	/// Holds the show/hide rules registered in Start; its Update runs every frame and after every
	/// state change, so visibility follows the state machine.
	/// </summary>
	private ActivationController activation = new ActivationController();
	public GameObject ui;
	public GameObject cardPosition;
	public GameObject rewards;
	public TMPro.TextMeshProUGUI banner;
	public TMPro.TextMeshProUGUI title;
	public GameObject perkSlots;
	public GameObject perkSlotPrefab;
	public Button tapToContinue;
	public Button dismissButton;
	public GameObject rewardsPopUpPrefab;
	public GameObject perkUpgradedGO;
	/// <summary>
	/// Local distance the perk-upgraded badge rises in FuseCard; Deactivate lowers it by the same
	/// amount, so the badge returns to its starting spot for the next fusion.
	/// </summary>
	public int perkUpgradedTranslation;
	public GameObject arrow;
	public GameObject wildcardContainer;
	public Button craftButton;
	public MaterialForCraftingUI wildcardDetails;
	public Color enoughCardsColor;
	public Color notEnoughCardsColor;
	/// <summary>
	/// Taken in Awake from a StateMachine on the same GameObject; the state names "Inactive",
	/// "Fusion" and "Recycle" drive every branch here.
	/// </summary>
	private StateMachine _SM;
	/// <summary>
	/// Queue of duplicates still to handle: index 0 is the current one and is removed after each
	/// fuse or recycle.
	/// </summary>
	public List<Card> Duplicates { get; set; }
	public Card Card { get; set; }
	/// <summary>
	/// Front entry of Duplicates; null in a wildcard fusion, which is how the banner text and the
	/// onboarding event tell the two cases apart.
	/// </summary>
	public Card Duplicate { get; set; }
	public PerkActivator Perk { get; set; }
	/// <summary>
	/// Non-null only in a wildcard fusion; it lets tap or dismiss close the Fusion state and
	/// enables the crafting route.
	/// </summary>
	public Wildcard Wildcard { get; set; }
	public StateMachine SM
	{
		get
		{
			return this._SM;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		this._SM = base.GetComponent<StateMachine>();
	}

	protected override bool Persistent
	{
		get
		{
			return false;
		}
	}

	private void Start()
	{
		// Shared by the tap and dismiss buttons. In Recycle it performs the recycle; in Fusion
		// only a wildcard session can be closed, so a duplicate fusion ends only by choosing a
		// perk.
		Action dismiss_action = delegate
		{
			if (this._SM.CurrentState == "Recycle")
			{
				this.RecycleCard();
			}
			else if (this._SM.CurrentState == "Fusion" && this.Wildcard != null)
			{
				this._SM.SendEvent("Deactivate");
			}
		};
		// The root UI shows in any state but Inactive, and only while none of the screens checked
		// by CanShow is open.
		this.activation.Add(this.ui, (() => (this._SM.CurrentState != "Inactive" && this.CanShow())), false);
		this.activation.Add(this.tapToContinue.gameObject, (() => this._SM.CurrentState == "Recycle" || (this._SM.CurrentState == "Fusion" && this.Wildcard != null)), false);
		// Clears the session before anything can open, so ShowUI and the state handlers start from
		// a blank state.
		this.Card = null;
		this.Duplicate = null;
		this.Duplicates = null;
		this.Perk = null;
		this.Wildcard = null;
		this.tapToContinue.onClick.RemoveAllListeners();
		this.tapToContinue.onClick.AddListener(delegate
		{
			dismiss_action();
		});
		// Starts disabled; OnStateMachineStateChange enables it for Recycle and for wildcard
		// fusions.
		this.dismissButton.enabled = false;
		this.dismissButton.onClick.RemoveAllListeners();
		this.dismissButton.onClick.AddListener(delegate
		{
			dismiss_action();
		});
		this.craftButton.onClick.RemoveAllListeners();
		this.craftButton.onClick.AddListener(delegate
		{
			this.OpenCraftingUI();
		});
	}

	public bool IsActive()
	{
		return this._SM.CurrentState != "Inactive";
	}

	public bool CanShow()
	{
		// False while a card pack opening, gold conversion or daily login calendar screen is
		// showing, so this UI stays hidden behind them.
		return !CardOpeningUI.IsActive() && (SingletonConfig<GoldConversion>.Instance == null || !SingletonConfig<GoldConversion>.Instance.IsOpen()) && (Singleton<DailyLoginUI>.Instance == null || !SingletonConfig<DailyLogin>.Instance.CanShowDailyLoginCalendar());
	}

	public void OpenFusionUI(List<Card> duplicates)
	{
		// Copies the list, so removing handled duplicates leaves the caller's list unchanged.
		this.Duplicates = new List<Card>(duplicates);
		// Puts duplicates whose owned copy can still be upgraded first and maxed-out ones last, so
		// fusions come before recycling; e.g. [maxed A, open B] becomes [B, A]. Equal pairs return
		// 0 and List.Sort is not stable, so order within each group may change.
		this.Duplicates.Sort(delegate(Card x, Card y)
		{
			bool x_maxed_out = SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(Singleton<Session>.Instance.Player.Collection.Find((Card c) => c.Id == x.Id));
			bool y_maxed_out = SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(Singleton<Session>.Instance.Player.Collection.Find((Card c) => c.Id == y.Id));
			if (!x_maxed_out && y_maxed_out)
			{
				return -1;
			}
			if (x_maxed_out && !y_maxed_out)
			{
				return 1;
			}
			return 0;
		});
		if (SingletonConfig<GuildWarController>.Instance != null && SingletonConfig<GuildWarController>.Instance.IsEventPopUpActive())
		{
			SingletonConfig<GuildWarController>.Instance.DeactivateEventPopUpAndRewardWheel();
		}
		this.ShowUI();
	}

	public void OpenFusionUI(Card card, Wildcard wcToFuse)
	{
		this.Wildcard = wcToFuse;
		this.Card = card;
		this.ShowUI();
	}

	private void ShowUI()
	{
		// In the duplicate flow the card to upgrade is the player's own copy with the front
		// duplicate's Id; with Duplicates null or empty, the Card set by the caller is kept.
		if (this.Duplicates != null && this.Duplicates.Count > 0)
		{
			this.Duplicate = this.Duplicates[0];
			Card card = Singleton<Session>.Instance.Player.Collection.Find((Card x) => x.Id == this.Duplicate.Id);
			if (card)
			{
				this.Card = card;
			}
			else
			{
				Debug.LogError("There isn't a card on the player collection with id " + this.Duplicate.Id);
			}
		}
		// Activates only when there is a card; the state change handler then picks the Fusion or
		// Recycle content.
		if (this.Card)
		{
			this._SM.SendEvent("Activate");
		}
		else
		{
			Debug.LogError("There isn't a card setup to fuse with");
		}
	}

	private void Update()
	{
		this.activation.Update();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "Fusion")
		{
			bool active = this.Wildcard != null;
			this.tapToContinue.enabled = (this.dismissButton.enabled = active);
			// A card with every perk at its maximum can't take a fusion, so the state machine
			// moves straight to Recycle, whose handler builds the rewards view instead.
			if (SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(this.Card))
			{
				this._SM.SendEvent("Recycle");
			}
			else
			{
				this.InitialiseFusionElements();
				if (this.Duplicate != null)
				{
					// The intro is sent only for a duplicate fusion, and only at the end of the
					// frame, after the views built above.
					base.StartCoroutine(this.SendOnboardingEvent());
				}
			}
		}
		else if (change.To == "Recycle")
		{
			this.dismissButton.enabled = true;
			this.InitialiseRecycleElements();
		}
		// Clears the session only on a real exit from an active state; the first entry into
		// Inactive (From empty) or Inactive to Inactive keeps it. Duplicates is not cleared, so
		// the remaining queue survives.
		if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
		{
			this.Card = null;
			this.Duplicate = null;
			this.Perk = null;
			this.Wildcard = null;
		}
		// Re-evaluates visibility at once rather than on the next Update.
		this.activation.Update();
	}

	private IEnumerator SendOnboardingEvent()
	{
		yield return new WaitForEndOfFrame();
		SingletonConfig<global::Onboarding.OnboardingManager>.Instance.SendEvent("CardFusionIntro");
		yield break;
	}

	private void SetUpCard()
	{
		// Removes the previous card view before placing a fresh one.
		foreach (object child_obj in this.cardPosition.transform)
		{
			Transform child = (Transform)child_obj;
			UnityEngine.Object.Destroy(child.gameObject);
		}
		GameObject card_go = UnityEngine.Object.Instantiate<GameObject>(SingletonConfig<Globals>.Instance.cardPrefab);
		CardButtonNew card_button = card_go.GetComponent<CardButtonNew>();
		card_button.DontShowHeroIcon = true;
		card_button.transform.SetParent(this.cardPosition.transform, false);
		card_button.SetCard(this.Card);
		if (card_button.GetComponent<Button>())
		{
			card_button.GetComponent<Button>().onClick.RemoveAllListeners();
			card_button.GetComponent<Button>().onClick.AddListener(delegate
			{
				this.ShowCardPreviewDetails(null);
			});
		}
	}

	public void InitialiseFusionElements()
	{
		this.rewards.SetActive(false);
		this.perkSlots.SetActive(true);
		this.banner.text = ((this.Duplicate != null) ? "DUPLICATE_FOUND".Localise() : "WILDCARD_FUSION_TITLE".Localise());
		this.title.text = "DUPLICATE_CHOOSE_PERK".Localise();
		this.title.color = this.enoughCardsColor;
		this.SetUpCard();
		this.RefreshPerks();
		this.SetupWildcard();
	}

	public void RefreshPerks()
	{
		if (this.Card.perkSlots == null)
		{
			Debug.LogError("Card " + this.Card.name + " doesn't have any perk slots defined!");
			return;
		}
		foreach (object child_obj in this.perkSlots.transform)
		{
			Transform child = (Transform)child_obj;
			UnityEngine.Object.Destroy(child.gameObject);
		}
		// Without a wildcard fusing is allowed; with one, the player needs
		// numWildcardsRequiredForFusion wildcards of the same rarity. E.g. required 3 and owning 2
		// gives can_fuse false, so every slot shows without its button.
		bool can_fuse = true;
		if (this.Wildcard != null)
		{
			int owned_wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll((Wildcard x) => x.rarity == this.Wildcard.rarity).Count;
			can_fuse = (owned_wildcards >= SingletonConfig<CardFusion>.Instance.numWildcardsRequiredForFusion);
		}
		// The loop index is cast to Card.ECardPerkSlot, so perkSlots order must match that enum.
		for (int i = 0; i < this.Card.perkSlots.Count; i++)
		{
			if (this.Card.perkSlots[i] == null)
			{
				Debug.LogError(((Card.ECardPerkSlot)i).ToString() + " isn't set up with a Perk Activator for card " + this.Card.name);
			}
			else
			{
				List<Card.InfoItem> card_effects = new List<Card.InfoItem>();
				List<Card.InfoItem> status_effects = new List<Card.InfoItem>();
				this.Card.GetPerkInfoItems((Card.ECardPerkSlot)i, ref card_effects, ref status_effects);
				// Slots with no card effects get no row.
				if (card_effects.Count > 0)
				{
					// Fraction scaled to a percentage: 0.05 becomes 5.
					float increase = SingletonConfig<CardFusion>.Instance.GetNextPCTTIncrease(this.Card.perkSlots[i], this.Card.CardRarity, (Card.ECardPerkSlot)i) * 100f;
					bool maxed_out = SingletonConfig<CardFusion>.Instance.PerkMaxedOut(this.Card.perkSlots[i], (Card.ECardPerkSlot)i);
					GameObject perk_slot_go = UnityEngine.Object.Instantiate<GameObject>(this.perkSlotPrefab);
					perk_slot_go.GetComponent<PerkSlotInfo>().Initialise(this.Card.perkSlots[i], card_effects[0], increase, maxed_out, can_fuse);
					perk_slot_go.transform.SetParent(this.perkSlots.transform, false);
				}
			}
		}
	}

	private void SetupWildcard()
	{
		this.arrow.SetActive(this.Wildcard != null);
		this.wildcardContainer.SetActive(this.Wildcard != null);
		if (this.Wildcard != null)
		{
			// Owning none of this rarity switches the title to a warning and shows the craft
			// button. Owning some but too few keeps the normal title, while RefreshPerks still
			// hides the slot buttons.
			int owned_wildcards = Singleton<Session>.Instance.Player.Wildcards.FindAll((Wildcard x) => x.rarity == this.Wildcard.rarity).Count;
			if (owned_wildcards == 0)
			{
				this.title.text = "WILDCARD_FUSION_NOT_OWNED".Localise();
				this.title.color = this.notEnoughCardsColor;
			}
			this.wildcardDetails.Initialise(this.Wildcard, false);
			this.wildcardDetails.SetRequired(SingletonConfig<CardFusion>.Instance.numWildcardsRequiredForFusion);
			this.craftButton.gameObject.SetActive(owned_wildcards == 0);
		}
	}

	/// <summary>
	/// Waits delayTime, closes the screen, stops the Fuse effect, moves the badge back down and
	/// hides it, then after another 0.2 seconds runs action, which FuseCard uses to reopen for the
	/// next duplicate.
	/// </summary>
	private IEnumerator Deactivate(float delayTime, Action action)
	{
		yield return new WaitForSeconds(delayTime);
		this._SM.SendEvent("Deactivate");
		CardButtonNew card_button = this.cardPosition.GetComponentInChildren<CardButtonNew>();
		if (card_button)
		{
			card_button.ShutdownParticleEffect("Fuse", true);
		}
		RectTransform perk_upgraded_rt = this.perkUpgradedGO.transform as RectTransform;
		Vector3 perk_upgraded_pos = perk_upgraded_rt.localPosition;
		perk_upgraded_pos.y -= (float)this.perkUpgradedTranslation;
		this.perkUpgradedGO.transform.localPosition = perk_upgraded_pos;
		this.perkUpgradedGO.SetActive(false);
		if (action != null)
		{
			yield return new WaitForSeconds(0.2f);
			action();
		}
		yield break;
	}

	public void FuseCard(PerkActivator perk)
	{
		// Index of this perk among the card's slots; -1 when it isn't found, and then nothing
		// happens.
		int slot = this.Card.perkSlots.FindIndex((PerkActivator x) => x != null && x.Id == perk.Id);
		if (perk != null && slot > -1)
		{
			// Computed before the fuse call with the same arguments RefreshPerks used for this
			// slot, so the badge shows the value the slot offered.
			float increase = SingletonConfig<CardFusion>.Instance.GetNextPCTTIncrease(perk, this.Card.CardRarity, (Card.ECardPerkSlot)slot) * 100f;
			SingletonConfig<CardFusion>.Instance.FuseCard(this.Card, this.Duplicate, this.Wildcard, perk.Id, delegate
			{
				Action action = null;
				// Drops the handled duplicate; if more remain, action reopens the screen for the
				// next one once Deactivate has closed it.
				if (this.Duplicates != null && this.Duplicates.Count > 0)
				{
					this.Duplicates.RemoveAt(0);
					if (this.Duplicates.Count > 0)
					{
						action = delegate()
						{
							this.ShowUI();
						};
					}
				}
				CardButtonNew card_button = this.cardPosition.GetComponentInChildren<CardButtonNew>();
				if (card_button)
				{
					GameObject fuse_effect_go = card_button.CreateParticleEffect("Fuse", false, true);
					ParticleSystem fuse_particles = fuse_effect_go.GetComponent<ParticleSystem>();
					fuse_particles.Play();
				}
				// Greys out every slot and blocks tap and dismiss during the two-second close, so
				// no second fuse or early exit can start.
				foreach (object child_obj in this.perkSlots.transform)
				{
					Transform child = (Transform)child_obj;
					child.gameObject.GetComponent<PerkSlotInfo>().Enable(false);
				}
				this.tapToContinue.enabled = false;
				this.dismissButton.enabled = false;
				List<Card.InfoItem> card_effects = new List<Card.InfoItem>();
				List<Card.InfoItem> status_effects = new List<Card.InfoItem>();
				this.Card.GetPerkInfoItems(perk, ref card_effects, ref status_effects);
				if (card_effects.Count > 0)
				{
					this.perkUpgradedGO.SetActive(true);
					this.perkUpgradedGO.GetComponent<PerkUpgraded>().Initialise(card_effects[0], increase);
					RectTransform perk_upgraded_rt = this.perkUpgradedGO.transform as RectTransform;
					Vector3 perk_upgraded_pos = perk_upgraded_rt.localPosition;
					perk_upgraded_pos.y += (float)this.perkUpgradedTranslation;
					// Raises the badge by perkUpgradedTranslation over one second, ignoring time
					// scale so it still moves when the game is paused.
					iTween.MoveTo(this.perkUpgradedGO, iTween.Hash(new object[]
					{
						"position",
						perk_upgraded_pos,
						"islocal",
						true,
						"time",
						1f,
						"ignoretimescale",
						true,
						"delay",
						0f,
						"easetype",
						iTween.EaseType.easeOutCubic
					}));
				}
				base.StartCoroutine(this.Deactivate(2f, action));
				// A wildcard fusion also refreshes the deck management view when it exists.
				if (this.Wildcard != null && Singleton<HeroManagementUI>.Instance)
				{
					Singleton<HeroManagementUI>.Instance.deckManagement.RefreshUI();
				}
			});
		}
	}

	private void InitialiseRecycleElements()
	{
		this.rewards.SetActive(true);
		this.perkSlots.SetActive(false);
		this.title.text = string.Format("{0}\n{1}:", "DUPLICATE_MAXED_OUT_CARD".Localise(), "DUPLICATE_RECYCLING_MATERIALS".Localise());
		this.SetUpCard();
		// Clears the previous reward items; GetRecycleRewards returns the GameObjects that are
		// parented here instead.
		foreach (object child_obj in this.rewards.transform)
		{
			Transform child = (Transform)child_obj;
			UnityEngine.Object.Destroy(child.gameObject);
		}
		List<GameObject> recycleRewards = SingletonConfig<CardFusion>.Instance.GetRecycleRewards(this.Duplicate);
		foreach (global::UnityEngine.GameObject reward in recycleRewards)
		{
			reward.transform.SetParent(this.rewards.transform, false);
		}
	}

	private void RecycleCard()
	{
		// On completion: drops the recycled duplicate and shows a rewards popup inside ui.
		// Dismissing the popup closes this screen and reopens it if duplicates remain. The reward
		// category is cleared right after the popup is generated.
		SingletonConfig<CardFusion>.Instance.RecycleDuplicateCard(this.Duplicate, delegate
		{
			this.Duplicates.RemoveAt(0);
			GameObject rewards_ui_go = UnityEngine.Object.Instantiate<GameObject>(this.rewardsPopUpPrefab);
			RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(this.ui.transform, false);
				rewards_ui.GenerateUI(SingletonConfig<CardFusion>.Instance.RewardsCategory);
				rewards_ui.SetupDismissButtons(delegate
				{
					this._SM.SendEvent("Deactivate");
					UnityEngine.Object.Destroy(rewards_ui_go);
					if (this.Duplicates.Count > 0)
					{
						this.ShowUI();
					}
				});
			}
			Singleton<ReceivedRewardsManager>.Instance.Clear(SingletonConfig<CardFusion>.Instance.RewardsCategory);
		});
	}

	public void ShowCardPreviewDetails(Action action = null)
	{
		// The details window is parented to this UI; closing it by its background button, its
		// dismiss button, its onClose or ButtonInputManager destroys it and then runs action.
		GameObject go = UnityEngine.Object.Instantiate<GameObject>(Globals.GetGlobals().cardDetailsWindow);
		go.transform.SetParent(base.transform, false);
		go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
		go.GetComponent<CardDetails>().Card = this.Card;
		Action onClose = delegate
		{
			UnityEngine.Object.Destroy(go);
			if (action != null)
			{
				action();
			}
		};
		go.GetComponent<Button>().onClick.AddListener(delegate
		{
			onClose();
		});
		go.GetComponent<CardDetails>().dismissButton.onClick.AddListener(delegate
		{
			onClose();
		});
		go.GetComponent<CardDetails>().onClose = onClose;
		Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
	}

	private void OpenCraftingUI()
	{
		// Crafting opens only during a wildcard fusion.
		if (this._SM.CurrentState == "Fusion" && this.Wildcard != null && Singleton<MaterialCraftingUI>.Instance)
		{
			Singleton<MaterialCraftingUI>.Instance.Initialise(this.Wildcard);
		}
	}
}
