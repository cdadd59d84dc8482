/*
 * Drives the guild info panel from a StateMachine on the same GameObject, whose state names
 * (CreateGuild, GuildHub, Manage, JoinGuild, InvitePlayers, SearchGuild, Chat, Inactive) are
 * compared as strings throughout. Awake registers every panel, button and window with an
 * ActivationController under a predicate over that state and the shown Guild, and each Update and
 * state change re-evaluates them. OnStateMachineStateChange forwards events to the parent GuildUI
 * state machine, snapshots and restores editable guild data around Manage, and rebuilds the member
 * list or the chat history. The chat view merges GuildController's message, join request and
 * booster request items. The booster windows share boosterRequestDonatingTo and loadingItems,
 * which keeps the donate window transparent until every card button reports ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Guild, motto and RefreshUIElements are not declared here and are inherited from GuildInfoBase,
/// which also declares the Refresh method overridden below.
/// </summary>
public class GuildInfoUI : GuildInfoBase
{
	/// <summary>
	/// Parent UI whose own SM receives OpenGuild, Back, Quit and SearchGuild events from this
	/// panel; it also supplies DisplayGuild, windowTitle, searchMinFame and showJoinType.
	/// </summary>
	public GuildUI guildUI;

	// Views that always exist and have buttons to change
	public GameObject guildItems;
	public GameObject searchItems;
	public Button searchButton;
	public InputField searchInput;
	public ScrollRect guildmemberListcrollRect;
	public RectTransform guildMemberList;

	// Prefabs
	public GameObject guildMemberButtonPrefab;
	public GameObject guildInviteButtonPrefab;
	public GameObject neutralChatPrefab;
	public GameObject playerChatPrefab;
	public GameObject requestBoosterPrefab;
	public GameObject requestJoinPrefab;
	public GameObject infoChatPrefab;

	// Time saving references
	public GameObject guildEmptyElements;
	public GameObject createGuildElements;
	public GameObject joinGuildElements;
	public TextMeshProUGUI joinButtonText;
	public Button joinButton;
	public GameObject guildHubElements;
	public GameObject manageGuildElements;

	public GameObject saveButton;
	/// <summary>
	/// Copy of the guild's editable data taken on entering Manage with edit rights; it is restored
	/// if Manage is left without Save, and is null at all other times.
	/// </summary>
	private Guild preEditedGuildData;
	public GameObject denyButton;
	public GameObject inviteButton;
	public GameObject messageAllButton;
	public GameObject guildInfoElements;
	public GameObject chatElements;
	public GameObject memberInfoElements;
	public GuildMemberInfo memberInfo;
	public GameObject mottoContainer;

	public GameObject guildTabs;
	public UIDesaturate chatTabDesat;
	public UIDesaturate myGuildTabDesat;
	public UIDesaturate searchTabDesat;
	public UIDesaturate guildTabDesat;
	public GameObject chatTabBar;
	public GameObject myGuildTabBar;
	public GameObject searchTabBar;
	public GameObject guildTabBar;

	// invite window
	public RectTransform searchResultsList;

	// advanced search
	public TextMeshProUGUI playerSearchMinFameText;
	public Text playerSearchLanguage;
	public GameObject advancedSearchElements;

	public Transform chatHistoryItems;
	public RectTransform chatViewport;

	public TextMeshProUGUI requestButtonText;
	public Button requestButton;
	public GameObject requestBoostersWindow;
	/// <summary>
	/// While true the request window is shown; RequestBoosters sets it back to false before sending
	/// the request.
	/// </summary>
	public bool requestingBoosters { get; set; }
	public Transform requestBoosterList;
	public GameObject requestBoosterButtonPrefab;

	public GameObject donateBoostersWindow;
	public CanvasGroup donateBoosterCanvas;
	public Transform donateBoosterList;
	public GameObject boosterRequestReceivingTitle;
	public GameObject boosterRequestDonatingTitle;
	/// <summary>
	/// Request shown in the donate or view window; non-null shows donateBoostersWindow, and its
	/// donation count picks between the receiving title with donor list (some donations) and the
	/// donating title (none).
	/// </summary>
	private GuildBoosterCardRequest boosterRequestDonatingTo { get; set; }
	public GameObject boosterDonorPrefab;
	public Transform boosterDonorList;

	public Image giftPointsBarFill;
	public Button giftCollectButton;

	public List<GameObject> editIcons;
	public GameObject editNameIcon;

	// Chat
	public Button chatButton;
	public TextMeshProUGUI onlineText;
	public GameObject onlineGroup;
	public TextMeshProUGUI giftPointsResetTimer;
	/// <summary>
	/// Counts of donatable booster requests scrolled out of view, recomputed by
	/// CheckForOffscreenBooster; each counter's container is shown only while its count is above
	/// zero.
	/// </summary>
	private int numRequestsAbove = 0;
	private int numRequestsBelow = 0;
	public TextMeshProUGUI numRequestsAboveText;
	public TextMeshProUGUI numRequestsBelowText;
	public GameObject numRequestsAboveContainer;
	public GameObject numRequestsBelowContainer;
	public Button saySomethingButton;

	[HideInInspector]
	public GuildDuelUI guildDuel;
	public GameObject guildDuelPrefab;
	public GameObject duelButton;
	
	public StateMachine SM;

	/// <summary>
	/// Card buttons whose content is still loading; Update drops entries that are null or ready,
	/// and while any remain the donate canvas alpha is held at zero.
	/// </summary>
	List<IOnDemandDisplayStatus> loadingItems;

	private ActivationController activation;

	/// <summary>
	/// True only while creating a guild that has been assigned.
	/// </summary>
	public bool IsInCreateMode()
	{
		return this.Guild != null && this.SM.CurrentState == "CreateGuild";
	}

	/// Can we edit the content of this guild?
	public bool IsInEditMode()
	{
		// Editable either while creating, or in Manage when Guild.CanEdit allows the local player
		// id.
		return (Guild != null && SM.CurrentState == "CreateGuild") ||
			(SM.CurrentState == "Manage" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId));
	}

	/// <summary>
	/// While true the chat add methods skip their auto-scroll; set for the whole of
	/// RebuildChatHistory and while chat items are hidden by ActivateChatHistoryItems(false).
	/// </summary>
	bool isRebuildingChat { get; set; }

	/// <summary>
	/// The predicates are closures, so they read SM, Guild and the booster fields each time
	/// activation.Update runs rather than once here; the request booster buttons are also created
	/// once here.
	/// </summary>
	void Awake()
	{
		loadingItems = new List<IOnDemandDisplayStatus>();
		SM = GetComponent<StateMachine>();
		activation = new ActivationController();

		// Inactive state for this instance may not be the same as the controlling GuildUI.SM
		activation.Add(
			guildItems,
			() => SM.CurrentState != "InvitePlayers" && !(SM.CurrentState == "SearchGuild" && Guild == null));

		activation.Add(
			searchItems,
			() => SM.CurrentState == "InvitePlayers");

		activation.Add(
			createGuildElements,
			() => SM.CurrentState == "CreateGuild");

		activation.Add(
			guildEmptyElements,
			() => SM.CurrentState == "GuildHub" && IsEmpty());

		activation.Add(
			joinGuildElements,
			() => SM.CurrentState == "JoinGuild");

		activation.Add(
			guildHubElements,
			() => SM.CurrentState == "GuildHub");

		activation.Add(
			manageGuildElements,
			() => SM.CurrentState == "Manage");

		activation.Add(
			saveButton.gameObject,
			() => SM.CurrentState == "Manage" && IsInEditMode());

		activation.Add(
			memberInfoElements,
			() => SM.CurrentState == "Manage" && memberInfo.GuildMember != null);

		// Deny appears only when viewing a guild other than the player's own that was reached
		// through an invitation.
		activation.Add(
			denyButton,
			() => Guild != null && !IsPlayersGuild() && guildUI.showJoinType == GuildUI.EShowJoinType.Invite);

		activation.Add(
			joinButton.gameObject,
			JoinButtonAvailable);

		// Invite needs permission and free room; for example a maximumSize of 30 with 30 members
		// hides it.
		activation.Add(
			inviteButton,
			() => Guild != null && Guild.CanInvite(Singleton<Session>.Instance.PlayerId) && Guild.GetMemberCount() < SingletonConfig<GuildController>.Instance.maximumSize);

		activation.Add(
			messageAllButton,
			() => Guild != null && Guild.CanMessageAll(Singleton<Session>.Instance.PlayerId));

		// An empty motto is still shown when editable so it can be filled in.
		activation.Add(
			mottoContainer,
			() => Guild != null && (Guild.motto != string.Empty || IsInEditMode()));

		activation.Add(
			guildInfoElements,
			() => SM.CurrentState == "Manage" ||
				SM.CurrentState == "CreateGuild" ||
				SM.CurrentState == "JoinGuild" ||
				SM.CurrentState == "InvitePlayers" ||
				SM.CurrentState == "GuildHub" ||
				(SM.CurrentState == "SearchGuild" && Guild != null));

		// Tabs show outside CreateGuild when the shown guild is the player's own, and always while
		// searching.
		activation.Add(
			guildTabs,
			() => (SM.CurrentState != "CreateGuild" && IsPlayersGuild()) ||
				SM.CurrentState == "SearchGuild"
			);

		activation.Add(
			chatElements,
			() => SM.CurrentState == "Chat");

		activation.Add(
			requestBoostersWindow,
			() => requestingBoosters);

		activation.Add(
			donateBoostersWindow,
			() => boosterRequestDonatingTo != null);

		activation.Add(
			boosterDonorList.gameObject,
			() => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0);
		
		// The receiving and donating titles are mutually exclusive on whether the request has any
		// donations.
		activation.Add(
			boosterRequestReceivingTitle,
			() => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0);

		activation.Add(
			boosterRequestDonatingTitle,
			() => boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count == 0);

		activation.Add(
			numRequestsAboveContainer,
			() => numRequestsAbove > 0);

		activation.Add(
			numRequestsBelowContainer,
			() => numRequestsBelow > 0);

		// Duelling is offered only in the player's own guild and only with at least one other
		// member.
		activation.Add(
			duelButton,
			() => Guild != null && IsPlayersGuild() && Guild.GetMemberCount() > 1);

		foreach (GameObject editIcon in editIcons)
		{
			activation.Add(
				editIcon,
				() => IsInEditMode());
		}

		activation.Add(
			editNameIcon,
			() => IsInCreateMode());

		activation.Add(
			onlineGroup,
			() => SM.CurrentState == "Chat");

		// Request boosters buttons
		foreach (Card.ECardElement el in System.Enum.GetValues(typeof(Card.ECardElement)))
		{
			GameObject buttonGo = UnityEngine.Object.Instantiate<GameObject>(requestBoosterButtonPrefab);
			buttonGo.transform.SetParent(requestBoosterList, false);
			GuildBoosterButton boosterButton = buttonGo.GetComponent<GuildBoosterButton>();
			boosterButton.Element = el;
			Button button = buttonGo.GetComponent<Button>();
			button.onClick.AddListener(delegate()
			{
				RequestBoosters(el);
			});
		}
	}

	/// <summary>
	/// All four conditions must hold, e.g. a guild with minFameLevel 5 stays unavailable to a
	/// player at fame 4 whatever its access type.
	/// </summary>
	bool JoinButtonAvailable()
	{
		bool available =
			Guild != null &&
			Guild.minFameLevel <= Singleton<Session>.Instance.Player.FameLevel &&
			Guild.accessType != EGuildAccess.Closed &&
			Guild.GetMemberCount() < SingletonConfig<GuildController>.Instance.maximumSize;

		// If the join type is invite only, they can't join unless they've been invited
		// Also when they request to join they become an invitee so we can't disable the button or they won't be able to accept it
		if (Guild != null && Guild.accessType == EGuildAccess.InviteOnly)
		{
			// if they've already requested, disable the button
			if (SingletonConfig<GuildController>.Instance.PlayerJoinRequests.Contains(Guild.id))
				return false;
		}

		// Non-invite-only guilds fall through here, as do invite-only guilds the player has not
		// yet requested to join.
		return available;
	}

	/// <summary>
	/// Compares the shown guild with the player's guild using ==, so it is false while Guild is
	/// null and the player has a guild.
	/// </summary>
	bool IsPlayersGuild()
	{
		return SingletonConfig<GuildController>.Instance.PlayerGuild == Guild;
	}

	/// <summary>
	/// Looks at the player's own guild, not the shown one: true when it exists with at most one
	/// member.
	/// </summary>
	bool IsEmpty()
	{
		return (SingletonConfig<GuildController>.Instance.PlayerGuild != null &&
			SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count <= 1);
	}

	void Update()
	{
		activation.Update();

		// Walks backwards so RemoveAt does not shift entries that are still to be checked.
		for (int i = loadingItems.Count - 1; i >= 0; i--)
		{
			if (loadingItems[i] == null || loadingItems[i].isReadyToDisplay)
			{
				loadingItems.RemoveAt(i);
			}
		}

		if (SM.CurrentState == "Chat")
		{
			CheckForOffscreenBooster();

			// The online label takes the active member count first and the total member count
			// second.
			onlineText.text = string.Format(
				"GUILD_SOCIAL_PLAYERS_ONLINE".Localise(),
				SingletonConfig<GuildController>.Instance.ActiveMembers,
				SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count);

			// Donate boosters window
			if (loadingItems.Count > 0)
			{
				// We need to know the heights of the elements before we scroll, so hide the window until
				// they're all loaded
				donateBoosterCanvas.alpha = 0f;
			}
			else
			{
				// Eases alpha toward 1 by deltaTime*10 per frame, about 0.17 of the remaining gap
				// at 60 fps.
				donateBoosterCanvas.alpha = Mathf.Lerp(donateBoosterCanvas.alpha, 1f, Time.deltaTime * 10f);
			}

			// While a request cooldown runs, the button shows the remaining TimeSpan and cannot be
			// pressed.
			if (SingletonConfig<GuildController>.Instance.SecondsToNextRequest > 0)
			{
				System.TimeSpan ts = TimeSpan.FromSeconds(SingletonConfig<GuildController>.Instance.SecondsToNextRequest);
				requestButtonText.text = string.Format("GUILD_NEXT_REQUEST_COUNTDOWN".Localise(), ts.ToString());
				requestButton.interactable = false;
			}
			else
			{
				requestButtonText.text = "GUILD_BUTTON_REQUEST_BOOSTERS".Localise();
				requestButton.interactable = true;
			}

			int giftPoints = Guild.GetGiftPoints(Singleton<Session>.Instance.PlayerId);
			// Progress within the current reward band: with 100 points required, 2 collections and
			// 250 points this is (250 - 200) / 100 = 0.5.
			float fillPercent = (float)(giftPoints - (SingletonConfig<GuildController>.Instance.giftPointsRequiredForReward * SingletonConfig<GuildController>.Instance.GiftCollections)) /
				((float)SingletonConfig<GuildController>.Instance.giftPointsRequiredForReward);
			if (giftPoints == 0)
			{
				// Give it a lower value so it's not lerping very slowly from a non-zero value when there are no points
				giftPointsBarFill.fillAmount = 0f;
			}
			else
			{
				giftPointsBarFill.fillAmount = Mathf.Lerp(giftPointsBarFill.fillAmount, fillPercent, Time.deltaTime * 5f);
			}

			// A reward is collectable once points reach required*(collections+1), e.g. 300 in the
			// example above; the pulse component is added only if missing and removed otherwise.
			if (giftPoints >= (SingletonConfig<GuildController>.Instance.giftPointsRequiredForReward * (SingletonConfig<GuildController>.Instance.GiftCollections + 1)))
			{
				UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
				if (pulse == null)
				{
					pulse = giftCollectButton.gameObject.AddComponent<UIPulse>();
					pulse.MaxScale = 1.1f;
				}

				giftCollectButton.interactable = true;
			}
			else
			{
				UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
				if (pulse != null)
				{
					pulse.Remove();
				}

				giftCollectButton.interactable = false;
			}

			// The reset timer shows only inside the warning window and never for negative seconds;
			// {0:c} prints the TimeSpan in constant format, e.g. 90 seconds as 00:01:30.
			if (SingletonConfig<GuildController>.Instance.SecondsToNextGiftPointsInterval < SingletonConfig<GuildController>.Instance.giftPointsIntervalWarningInSeconds &&
				SingletonConfig<GuildController>.Instance.SecondsToNextGiftPointsInterval >= 0)
			{
				System.TimeSpan ts = new System.TimeSpan(0, 0,
					SingletonConfig<GuildController>.Instance.SecondsToNextGiftPointsInterval);
				giftPointsResetTimer.text = string.Format("{0:c}", ts);
			}
			else
			{
				giftPointsResetTimer.text = string.Empty;
			}
		}
		else if (SM.CurrentState == "JoinGuild")
		{
			// Same test JoinGuild() uses, so the label matches the action: join when open or
			// invited, otherwise request to join.
			if (Guild.accessType == EGuildAccess.Open || SingletonConfig<GuildController>.Instance.GuildInvitations.Find(x => x.id == Guild.id) != null)
			{
				joinButtonText.text = "GUILD_BUTTON_JOIN".Localise();
			}
			else
			{
				joinButtonText.text = "GUILD_BUTTON_REQUEST_TO_JOIN".Localise();
			}
		}
	}

	/// Called from the scroll view when the number of children changes
	public void JumpToBottomOfChat()
	{
		RectTransform rect = chatHistoryItems as RectTransform;
		LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
		if (rect.rect.height > chatViewport.rect.height)
		{
			rect.anchoredPosition = new Vector2(0, rect.rect.height - chatViewport.rect.height);
		}
	}

	/// <summary>
	/// Within 50 units of the bottom counts as at the bottom, and content shorter than the viewport
	/// always does.
	/// </summary>
	bool IsAtBottomOfChat()
	{
		RectTransform rect = chatHistoryItems as RectTransform;
		if (rect.rect.height > chatViewport.rect.height)
		{
			float pos = rect.anchoredPosition.y;
			float bottom = rect.rect.height - chatViewport.rect.height;
			if (Mathf.Abs(pos - bottom) > 50)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Counts only requests the player can donate to; off is the item's distance below the viewport
	/// top, e.g. child y -100 with content y 300 gives -200 (above), child y -900 gives 600 which
	/// is below a 400 viewport.
	/// </summary>
	void CheckForOffscreenBooster()
	{
		RectTransform rect = chatHistoryItems as RectTransform;
		if (rect.rect.height > chatViewport.rect.height)
		{
			// Counters are reset and recounted only when the content overflows the viewport;
			// otherwise they and their labels keep their previous values.
			numRequestsAbove = 0;
			numRequestsBelow = 0;

			if (SingletonConfig<GuildController>.Instance)
			{
				for (int i = 0; i < rect.transform.childCount; i++)
				{
					Transform child = rect.transform.GetChild(i);
					GuildBoosterRequestMessageUI ui = child.GetComponent<GuildBoosterRequestMessageUI>();
					if (ui != null && ui.CanDonateTo())
					{
						RectTransform trans = ui.transform as RectTransform;
						float off = -(trans.anchoredPosition.y + rect.anchoredPosition.y);
						if (off < 0)
						{
							numRequestsAbove++;
						}
						if (off > chatViewport.rect.height)
						{
							numRequestsBelow++;
						}
					}
				}
			}

			numRequestsAboveText.text = numRequestsAbove.ToString();
			numRequestsBelowText.text = numRequestsBelow.ToString();
		}
	}

	/// <summary>
	/// Scans from the last child so the first match is the nearest request above the view; it is
	/// scrolled to half a viewport below the top edge, e.g. content y 800, off -200, viewport 400
	/// gives 800 - 200 - 200 = 400.
	/// </summary>
	public void NextRequestAbove()
	{
		RectTransform rect = chatHistoryItems as RectTransform;
		if (rect.rect.height > chatViewport.rect.height)
		{
			for (int i = rect.transform.childCount - 1; i >= 0; i--)
			{
				Transform child = rect.transform.GetChild(i);
				GuildBoosterRequestMessageUI ui = child.GetComponent<GuildBoosterRequestMessageUI>();
				if (ui != null && ui.CanDonateTo())
				{
					RectTransform trans = ui.transform as RectTransform;
					float off = -(trans.anchoredPosition.y + rect.anchoredPosition.y);
					if (off < 0)
					{
						Vector2 pos = rect.anchoredPosition;
						pos.y += off;
						pos.y -= chatViewport.rect.height / 2f;
						// Clamping keeps the content between its top and the bottom offset used by
						// JumpToBottomOfChat.
						pos.y = Mathf.Clamp(pos.y, 0, (rect.rect.height - chatViewport.rect.height));
						rect.anchoredPosition = pos;

						CheckForOffscreenBooster();
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Scans from the first child so the first match is the nearest request below the view, e.g.
	/// content y 0, off 700, viewport 400 gives 700 - 200 = 500 before clamping.
	/// </summary>
	public void NextRequestBelow()
	{
		RectTransform rect = chatHistoryItems as RectTransform;
		if (rect.rect.height > chatViewport.rect.height)
		{
			for (int i = 0; i < rect.transform.childCount; i++)
			{
				Transform child = rect.transform.GetChild(i);
				GuildBoosterRequestMessageUI ui = child.GetComponent<GuildBoosterRequestMessageUI>();
				if (ui != null && ui.CanDonateTo())
				{
					RectTransform trans = ui.transform as RectTransform;
					float off = -(trans.anchoredPosition.y + rect.anchoredPosition.y);
					if (off > chatViewport.rect.height)
					{
						Vector2 pos = rect.anchoredPosition;
						pos.y += off - chatViewport.rect.height / 2f;
						pos.y = Mathf.Clamp(pos.y, 0, (rect.rect.height - chatViewport.rect.height));
						rect.anchoredPosition = pos;

						CheckForOffscreenBooster();
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Dims every tab and shows every bar, then undims and hides the bar of the tab matching the
	/// current state; states with no tab, such as CreateGuild or JoinGuild, leave all four dimmed.
	/// </summary>
	void UpdateTabs()
	{
		chatTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		myGuildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		searchTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		guildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		chatTabBar.SetActive(true);
		myGuildTabBar.SetActive(true);
		searchTabBar.SetActive(true);
		guildTabBar.SetActive(true);

		if (SM.CurrentState == "Chat")
		{
			chatTabDesat.SetDesaturation(0);
			chatTabBar.SetActive(false);
		}
		else if (SM.CurrentState == "GuildHub" || SM.CurrentState == "Manage")
		{
			myGuildTabDesat.SetDesaturation(0);
			myGuildTabBar.SetActive(false);
		}
		else if (SM.CurrentState == "InvitePlayers")
		{
			searchTabDesat.SetDesaturation(0);
			searchTabBar.SetActive(false);
		}
		else if (SM.CurrentState == "SearchGuild")
		{
			guildTabDesat.SetDesaturation(0);
			guildTabBar.SetActive(false);
		}
	}

	/// <summary>
	/// Runs for every transition; the two blocks below handle the target state and then the state
	/// being left, and activation.Update at the end applies visibility immediately instead of on
	/// the next frame.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// sneak in an extra check before the UI updates so that the buttons update on the new player guild
		if (change.From == "SearchGuild")
		{
			Guild = SingletonConfig<GuildController>.Instance.PlayerGuild;
			guildUI.SM.SendEvent("OpenGuild");
		}

		UpdateTabs();

		// An empty From marks the machine's initial entry, which is skipped; otherwise closing
		// either denies the shown invite or backs out and quits the parent UI, and always clears
		// its DisplayGuild.
		if (change.To == "Inactive" && change.From != string.Empty)
		{
			if (change.EventTrigger == "Deny")
			{
				guildUI.DenyInvite(Guild);
			}
			else
			{
				if (change.From == "CreateGuild")
				{
					guildUI.SM.SendEvent("Back");
				}

				if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
				{
					guildUI.SM.SendEvent("Quit");
				}
			}

			guildUI.DisplayGuild = null;
		}
		else if (change.To == "CreateGuild")
		{
			guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
		}
		else if (change.To == "InvitePlayers")
		{
			searchInput.text = string.Empty;
			guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
			// Player search starts from the guild's own minimum fame; the label shows that value
			// plus one, and an empty search runs straight away.
			guildUI.searchMinFame = SingletonConfig<GuildController>.Instance.PlayerGuild.minFameLevel;
			SearchForPlayers(string.Empty);
			playerSearchMinFameText.text = (guildUI.searchMinFame + 1).ToString();
			// An empty SearchLanguage shows the localised "any" text; SearchForPlayers maps this
			// label back through LanguageInLocalToLanguageInEnglish.
			playerSearchLanguage.text = Singleton<GuildUI>.Instance.SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : Singleton<GuildUI>.Instance.SearchLanguage;
		}
		else if (change.To == "JoinGuild")
		{
			RebuildMemberList();
		}
		else if (change.To == "Chat")
		{
			// Create this lazily
			if (Guild != null && guildDuel == null)
			{
				GameObject duelGo = GameObject.Instantiate(guildDuelPrefab);
				duelGo.transform.SetParent(transform, false);
				guildDuel = duelGo.GetComponent<GuildDuelUI>();
				guildDuel.SetUpDungeon(DungeonFlow.EGameMode.GuildDuel,
					SingletonConfig<GuildController>.Instance.dungeon,
					SingletonConfig<GuildController>.Instance.sceneName,
					SingletonConfig<GuildController>.Instance.partySize);

				guildDuel.RebuildDuelMemberList(Guild.members, null);
				// Clearing listeners first leaves exactly one duel handler on the button.
				duelButton.GetComponent<Button>().onClick.RemoveAllListeners();
				duelButton.GetComponent<Button>().onClick.AddListener(() => {
					guildDuel.Activate();
					});
			}

			if (Guild.members.Count > 1)
			{
				guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
			}

			// Activates the chat elements before the history is rebuilt, so the layout pass in
			// JumpToBottomOfChat runs on visible content.
			activation.Update();

			// if you haven't clicked the chat in a while, it might have new messages
			RebuildChatHistory();

			// Also collects any uncollected donations made to the player's own booster request.
			AwardBoosterDonations();
		}
		else if (change.To == "Manage" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId))
		{
			// Snapshot taken before edits so leaving Manage without Save can restore it.
			preEditedGuildData = new Guild();
			preEditedGuildData.CopyEditableData(Guild);
			// Edit mode with an empty motto shows a placeholder prompt; leaving Manage resets the
			// text to the real motto.
			if (Guild.motto == string.Empty)
			{
				motto.text = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
			}
		}
		else if (change.To == "SearchGuild")
		{
			// clear your current guild (so you don't see your guild and the buttons don't point to it)
			Guild = null;
			guildUI.SM.SendEvent("SearchGuild");
		}

		if (change.From == "Manage")
		{
			// Edits are already applied to Guild, so Save just sends them; any other exit from
			// Manage copies the snapshot back and refreshes the shown fields.
			if (change.EventTrigger == "Save" && Guild.CanEdit(Singleton<Session>.Instance.PlayerId))
			{
				SingletonConfig<GuildController>.Instance.SendEditCommand();
			}
			else
			{
				if (Guild.CanEdit(Singleton<Session>.Instance.PlayerId) && preEditedGuildData != null)
				{
					Guild.CopyEditableData(preEditedGuildData);
					RefreshUIElements();
				}
			}

			preEditedGuildData = null;
			motto.text = Guild.motto;
		}
		else if (change.From == "InvitePlayers")
		{
			RebuildMemberList();
		}

		activation.Update();
	}

	protected override void Refresh()
	{
		RebuildMemberList();
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, so iterating the transform while destroying
	/// its children does not skip any; one button per member is then added and scrolling reset.
	/// </summary>
	public void RebuildMemberList()
	{
		RefreshUIElements();

		foreach (Transform child in guildMemberList)
		{
			GameObject.Destroy(child.gameObject);
		}

		guildMemberList.anchoredPosition = Vector2.zero;

		if (Guild != null)
		{
			for (int i = 0; i < Guild.members.Count; i++)
			{
				GuildMember gm = Guild.members[i];
				GameObject buttonGo = UnityEngine.Object.Instantiate<GameObject>(guildMemberButtonPrefab);
				buttonGo.transform.SetParent(guildMemberList, false);
				GuildMemberButton gmb = buttonGo.GetComponent<GuildMemberButton>();
				gmb.GuildMember = gm;
				gmb.infoUI = this;
			}
		}

		if (Guild != null && guildDuel != null)
		{
			guildDuel.RebuildDuelMemberList(Guild.members, null);
		}
	}

	/// <summary>
	/// Merges all three chat lists and sorts them ascending by TimeStamp; join and booster requests
	/// are always shown, but only the newest maxMessagesToShow plain messages.
	/// </summary>
	public void RebuildChatHistory()
	{
		foreach (Transform child in chatHistoryItems)
		{
			GameObject.Destroy(child.gameObject);
		}

		// Suppresses per-item scrolling during the rebuild so only the single jump at the end
		// happens.
		isRebuildingChat = true;
		List<GuildController.ChatItemBase> items = new List<GuildController.ChatItemBase>();
		items.AddRange(SingletonConfig<GuildController>.Instance.MessageChatItems.Cast<GuildController.ChatItemBase>());
		items.AddRange(SingletonConfig<GuildController>.Instance.JoinRequestChatItems.Cast<GuildController.ChatItemBase>());
		items.AddRange(SingletonConfig<GuildController>.Instance.BoosterRequestChatItems.Cast<GuildController.ChatItemBase>());
		items.Sort((x, y) => { return x.TimeStamp == y.TimeStamp ? 0 : (x.TimeStamp < y.TimeStamp ? -1 : 1); });

		// With 50 messages and a limit of 20 this is 30, so messages 0 to 29 are skipped; a limit
		// above the count makes it negative and every message is shown.
		int firstMaxMessage = SingletonConfig<GuildController>.Instance.MessageChatItems.Count - SingletonConfig<GuildController>.Instance.maxMessagesToShow;

		int j = 0;
		for (int i = 0; i < items.Count; i++)
		{
			GuildController.ChatItemBase item = items[i];

			GuildController.ChatItemMessage message = item as GuildController.ChatItemMessage;
			if (message != null)
			{
				if (j >= firstMaxMessage)
				{
					AddChatItem(message);
				}
				j++;
			}

			GuildController.ChatItemBoosterRequest boosterRequest = item as GuildController.ChatItemBoosterRequest;
			if (boosterRequest != null)
			{
				AddChatBoosterRequest(boosterRequest);
			}

			GuildController.ChatItemJoinRequest joinRequest = item as GuildController.ChatItemJoinRequest;
			if (joinRequest != null)
			{
				AddJoinRequest(joinRequest);
			}
		}

		isRebuildingChat = false;
		JumpToBottomOfChat();
	}

	/// Inactive chat history items if the clickable background is open
	public void ActivateChatHistoryItems(bool activate)
	{
		isRebuildingChat = !activate;
		chatHistoryItems.gameObject.SetActive(activate);
	}

	public void DoSearch()
	{
		SearchForPlayers(searchInput.text);
	}

	/// <summary>
	/// The search button stays hidden until GuildController calls back; each result gets an invite
	/// button that invites that player to the shown Guild and then destroys itself.
	/// </summary>
	public void SearchForPlayers(string search)
	{
		foreach (Transform child in searchResultsList)
		{
			GameObject.Destroy(child.gameObject);
		}

		guildMemberList.anchoredPosition = Vector2.zero;

		string lang = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(playerSearchLanguage.text);
		int minFame = guildUI.searchMinFame;

		searchButton.gameObject.SetActive(false);
		SingletonConfig<GuildController>.Instance.SearchForPlayers(search, lang, minFame, delegate(List<PlayerInfo> players)
		{
			searchButton.gameObject.SetActive(true);
			foreach (PlayerInfo player_copy2 in players)
			{
				GameObject invite_go = UnityEngine.Object.Instantiate<GameObject>(guildInviteButtonPrefab);
				invite_go.transform.SetParent(searchResultsList, false);
				GuildInviteButton invite_button = invite_go.GetComponent<GuildInviteButton>();
				invite_button.Player = player_copy2;
				// Each listener captures its own copy of the player and its own button object.
				PlayerInfo player_copy = player_copy2;
				invite_button.inviteButton.onClick.AddListener(delegate()
				{
					SingletonConfig<GuildController>.Instance.SendInvite(Guild, player_copy);
					UnityEngine.Object.Destroy(invite_go);
				});
			}
		});
	}

	public void SaySomething()
	{
		// Opens the shared on-screen keyboard with OnEndEditChatMessage as the callback.
		Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(OnEndEditChatMessage, string.Empty, -1, Singleton<GuildUI>.Instance.messageAllPrefab);
	}

	public void OnEndEditChatMessage(string s)
	{
		// Whitespace-only input is dropped, but a non-empty message is published untrimmed.
		string trimmed = s.Trim();
		if (trimmed != string.Empty)
		{
			Chat.PublishMessage(s);
		}
	}

	public void AddChatItem(GuildController.ChatItemMessage message)
	{
		// Measured before the item is added, so the view follows new items only if the reader was
		// already at the bottom.
		bool atBottom = IsAtBottomOfChat();

		// Messages with data use the info prefab; others use the player's own or the neutral chat
		// prefab depending on the sender id.
		if (message.Message.data != string.Empty)
		{
			GameObject messageGo = Instantiate<GameObject>(infoChatPrefab);
			message.ui = messageGo;
			GuildInfoMessageUI messageUi = messageGo.GetComponent<GuildInfoMessageUI>();
			messageUi.Message = message;
			messageGo.transform.SetParent(chatHistoryItems, false);
		}
		else
		{
			GameObject messageGo = message.Message.playerId == Singleton<Session>.Instance.PlayerId ?
				Instantiate<GameObject>(playerChatPrefab) : Instantiate<GameObject>(neutralChatPrefab);
			message.ui = messageGo;
			GuildChatElement messageUi = messageGo.GetComponent<GuildChatElement>();
			// if it's unknown, the guild may not have this member anymore

			if (Guild.PlayerIdToName(message.Message.playerId) == "???")
			{
				messageUi.PlayerName = message.Message.playerName;
			}
			else
			{
				messageUi.PlayerName = Guild.PlayerIdToName(message.Message.playerId);
			}

			messageUi.Message = message;
			messageGo.transform.SetParent(chatHistoryItems, false);
		}

		if (atBottom && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}

	public void AddChatBoosterRequest(GuildController.ChatItemBoosterRequest request)
	{
		bool atBottom = IsAtBottomOfChat();

		GameObject messageGo = Instantiate<GameObject>(requestBoosterPrefab);
		GuildBoosterRequestMessageUI messageUi = messageGo.GetComponent<GuildBoosterRequestMessageUI>();
		messageUi.PlayerName = Guild.PlayerIdToName(request.Request.playerId);
		messageUi.BoosterRequest = request;
		messageGo.transform.SetParent(chatHistoryItems, false);

		if (atBottom && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}

	public void AddJoinRequest(GuildController.ChatItemJoinRequest request)
	{
		bool atBottom = IsAtBottomOfChat();

		GameObject messageGo = Instantiate<GameObject>(requestJoinPrefab);
		GuildJoinRequestMessageUI messageUi = messageGo.GetComponent<GuildJoinRequestMessageUI>();
		messageUi.Request = request;
		messageGo.transform.SetParent(chatHistoryItems, false);

		if (atBottom && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}

	/// Sometimes a booster request will be deleted while we are in the guild settings
	/// In this case we may not get new chat messages for it, so we need to refresh the buttons (delete the old one)
	public void RefreshChatHistory()
	{
		List<GuildJoinRequestMessageUI> joinUis = chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>().ToList();
		foreach (GuildJoinRequestMessageUI join_ui in joinUis)
		{
			if (SingletonConfig<GuildController>.Instance.JoinRequestChatItems.Find(x => { return x.Request.playerId == join_ui.Request.Request.playerId; }) == null)
			{
				Destroy(join_ui.gameObject);
			}
		}

		foreach (GuildController.ChatItemJoinRequest request in SingletonConfig<GuildController>.Instance.JoinRequestChatItems)
		{
			if (joinUis.Find(x => x.Request.Request.playerId == request.Request.playerId) == null)
			{
				AddJoinRequest(request);
			}
		}

		List<GuildBoosterRequestMessageUI> boosterUis = chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().ToList();
		foreach (GuildBoosterRequestMessageUI booster_ui in boosterUis)
		{
			if (SingletonConfig<GuildController>.Instance.BoosterRequestChatItems.Find(x => { return x.Request.id == booster_ui.BoosterRequest.Request.id; }) == null)
			{
				Destroy(booster_ui.gameObject);
			}
			else
			{
				booster_ui.RefreshUI();
			}
		}

		foreach (GuildController.ChatItemBoosterRequest request in SingletonConfig<GuildController>.Instance.BoosterRequestChatItems)
		{
			GuildBoosterRequestMessageUI ui = boosterUis.Find(x => x.BoosterRequest.Request.id == request.Request.id);
			if (ui == null)
			{
				AddChatBoosterRequest(request);
			}
			else
			{
				ui.BoosterRequest = request;
			}
		}
	}

	/// <summary>
	/// Shows a request's donations; with collect true it skips already-collected ones, marks the
	/// rest collected, adds each resolved card to the player and sends one collect command for the
	/// guild.
	/// </summary>
	public void PopulateViewDonationWindow(GuildBoosterCardRequest request, bool collect)
	{
		donateBoosterCanvas.alpha = 0f;

		loadingItems.Clear();
		foreach (Transform child in donateBoosterList)
		{
			GameObject.Destroy(child.gameObject);
		}

		foreach (Transform child in boosterDonorList)
		{
			GameObject.Destroy(child.gameObject);
		}

		boosterRequestDonatingTo = request;

		List<FeederCard> added_feeders = new List<FeederCard>();

		for (int i = 0; i < request.donations.Count; i++)
		{
			if (collect && request.donations[i].collected)
			{
				continue;
			}
			if (collect)
			{
				// A donation is marked collected before its card is looked up, so one whose
				// boosterId resolves to no FeederCard is still marked but gets no UI and no card.
				request.donations[i].collected = true;
			}
			FeederCard card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<FeederCard>(request.donations[i].boosterId);
			if (card != null)
			{
				GameObject go = UnityEngine.Object.Instantiate<GameObject>(SingletonConfig<Globals>.Instance.feederCardRewardUIPrefab);
				go.transform.SetParent(donateBoosterList, false);
				FeederCardButton fcb = go.GetComponentInChildren<FeederCardButton>();
				if (fcb)
				{
					fcb.Card = card;
					loadingItems.Add(fcb);
				}

				go = UnityEngine.Object.Instantiate<GameObject>(boosterDonorPrefab);
				go.transform.SetParent(boosterDonorList, false);
				Text donorT = go.GetComponentInChildren<Text>();
				if (donorT)
				{
					donorT.text = Guild.PlayerIdToName(request.donations[i].playerId);
				}

				if (collect)
				{
					Singleton<Session>.Instance.Player.AddFeederCard(card, false, 1, false);
					added_feeders.Add(card);
				}
			}
		}

		if (collect)
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "guild_collect_booster_card_donation";
			cmd.args.Add("guildId", Guild.id);
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			// The packet validation logs the response, reports the collected cards to analytics
			// and returns true.
			packet.validate = delegate(object response)
			{
				Debug.Log(response);
				Analytics.OnCollectBoosterCardDonations(added_feeders);
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Lists every feeder card of the requested element up to maxGiftRarity with how many the
	/// player owns; owned cards donate on click and close the window, unowned ones are fully
	/// desaturated; with no donations left a message box is queued instead.
	/// </summary>
	public void PopulateDonateBoosterWindow(GuildBoosterCardRequest request)
	{
		if (SingletonConfig<GuildController>.Instance.BoosterDonationsLeft > 0)
		{
			donateBoosterCanvas.alpha = 0f;

			foreach (Transform child in donateBoosterList)
			{
				GameObject.Destroy(child.gameObject);
			}

			foreach (Transform child in boosterDonorList)
			{
				GameObject.Destroy(child.gameObject);
			}

			boosterRequestDonatingTo = request;
			// add all the booster types
			List<FeederCard> cards = SingletonConfig<ConfigResourceManager>.Instance.GetResources<FeederCard>();
			Dictionary<string, int> boosters = new Dictionary<string, int>();
			for (int i = 0; i < cards.Count; i++)
			{
				FeederCard card = cards[i];
				if (card.Element == request.element && card.rarity <= SingletonConfig<GuildController>.Instance.maxGiftRarity)
				{
					// Dictionary.Add throws on a duplicate key, so feeder card ids must be unique
					// among the configured resources.
					boosters.Add(card.Id, 0);
				}
			}

			// count the boosters we have
			for (int i = 0; i < Singleton<Session>.Instance.Player.FeederCards.Count; i++)
			{
				FeederCard card = Singleton<Session>.Instance.Player.FeederCards[i];
				if (boosters.ContainsKey(card.Id))
				{
					// Cards outside the listed element and rarity range are ignored when counting.
					boosters[card.Id]++;
				}
			}

			foreach (KeyValuePair<string, int> kvp in boosters)
			{
				FeederCard card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<FeederCard>(kvp.Key);
				if (card != null)
				{
					GameObject go = UnityEngine.Object.Instantiate<GameObject>(SingletonConfig<Globals>.Instance.feederCardRewardUIPrefab);
					go.transform.SetParent(donateBoosterList, false);
					FeederCardButton fcb = go.GetComponentInChildren<FeederCardButton>();
					if (fcb)
					{
						fcb.Card = card;
						loadingItems.Add(fcb);
					}

					RewardUI reward = go.GetComponent<RewardUI>();
					if (reward)
					{
						reward.quantity.text = kvp.Value.ToString();
					}

					if (kvp.Value > 0)
					{
						Button selectCardButton = go.GetComponentInChildren<Button>();
						if (selectCardButton)
						{
							selectCardButton.onClick.AddListener(delegate
							{
								SingletonConfig<GuildController>.Instance.DonateBooster(request, card);
								// Clearing the target hides the donate window through its
								// activation predicate.
								boosterRequestDonatingTo = null;
							});
						}
					}
					else
					{
						// You don't have this card
						UIDesaturate desat = go.AddComponent<UIDesaturate>();
						desat.SetDesaturation(1.0f);
					}
				}
			}
		}
		else
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(
				() => NoDonationsLeftString(),
				true,
				new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
				() => SingletonConfig<GuildController>.Instance.BoosterDonationsLeft > 0,
				null,
				null);
		}
	}

	/// <summary>
	/// Rewrites {1} to {1:c} so the countdown prints in constant format, e.g. 5400 seconds as
	/// 01:30:00, with the per-interval cap as {0}.
	/// </summary>
	string NoDonationsLeftString()
	{
		System.TimeSpan ts = new System.TimeSpan(0, 0,
			SingletonConfig<GuildController>.Instance.SecondsToNextBoosterDonationsInterval);
		string s = "GUILD_DONATION_CAP_REACHED".Localise();
		s = s.Replace("{1}", "{1:c}");
		return string.Format(s, SingletonConfig<GuildController>.Instance.maxBoosterDonationsPerInterval, ts);
	}

	public void CloseDonateBoosterWindow()
	{
		loadingItems.Clear();
		boosterRequestDonatingTo = null;

		foreach (Transform child in donateBoosterList)
		{
			GameObject.Destroy(child.gameObject);
		}

		foreach (Transform child in boosterDonorList)
		{
			GameObject.Destroy(child.gameObject);
		}
	}

	public void RequestBoosters(Card.ECardElement element)
	{
		// Closes the element picker before sending the request.
		requestingBoosters = false;
		SingletonConfig<GuildController>.Instance.RequestBoosters(element);
	}

	public void CollectBonusGift()
	{
		SingletonConfig<GuildController>.Instance.CollectBonusGift();
	}

	/// Click join or request to join button
	public void JoinGuild()
	{
		if (Guild != null)
		{
			if (Guild.accessType == EGuildAccess.Open || SingletonConfig<GuildController>.Instance.GuildInvitations.Find(x => x.id == Guild.id) != null)
			{
				SingletonConfig<GuildController>.Instance.JoinGuild(Guild, delegate()
				{
					SM.SendEvent("OpenGuild");
					Refresh();
				});
			}
			else
			{
				SingletonConfig<GuildController>.Instance.RequestToJoinGuild(Guild);
			}
		}
	}

	public bool CanEditMember(GuildMember other)
	{
		// Member editing is possible only in Manage, and then per member through Guild.CanEdit.
		if (SM.CurrentState == "Manage")
		{
			return Guild.CanEdit(Singleton<Session>.Instance.PlayerId, other.playerId);
		}

		return false;
	}

	public void EditMember(GuildMember gm)
	{
		// Setting GuildMember makes memberInfoElements appear through its activation predicate;
		// FinishEditingMember clears it to hide them.
		memberInfo.GuildMember = gm;
		memberInfo.infoUI = this;
	}

	public void FinishEditingMember()
	{
		memberInfo.GuildMember = null;
	}

	/// <summary>
	/// Looks only at the local player's own request, and does nothing unless at least one donation
	/// is uncollected.
	/// </summary>
	public void AwardBoosterDonations()
	{
		GuildBoosterCardRequest request = SingletonConfig<GuildController>.Instance.PlayerGuild.boosterCardRequests.Find(x => x.playerId == Singleton<Session>.Instance.PlayerId);
		if (request != null)
		{
			GuildBoosterCardDonation donation = request.donations.Find(x => x.collected == false);
			if (donation != null)
			{
				PopulateViewDonationWindow(request, true);

				// mark request for deletion
				if (request.donations.Count >= SingletonConfig<GuildController>.Instance.numberOfBoostersToRequest)
				{
					SingletonConfig<GuildController>.Instance.DeleteBoosterRequest(request);
				}
			}
		}
	}
}
