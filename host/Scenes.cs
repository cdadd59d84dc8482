// The scenes the code loads by name, built in code (the scene assets are not here): each holds the objects
// the code finds in it, with their state machines; inspector references left empty get blanks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace Host
{
	public static class Scenes
	{
		// Screens of the front end that FrontEnd, WorldMap and the map code reach as singletons.
		// (ShopUI and CardOpeningUI are not here: the Shop loads them from its prefabs when it opens.)
		static readonly string[] frontEndScreens =
		{
			"HeroManagementUI", "LetterBox", "EvolutionUI", "BountiesUI", "GauntletUI", "PitUI", "QuestUI",
			"PlayerProfileUI", "MapHeaderUI", "TavernUI", "CardFusionUI", "DailyQuestsUI", "InventoryUILoader",
			"ArenaUI", "TouchScreenKeyboardWrapper", "MaterialCraftingUI", "GuildWarUI",
		};

		public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>
		{
			{ "empty", () => { } },
			{ "startup", BuildDialogs },
			{ "eventsystem", BuildDialogs },
			{ "WorldMap_01", BuildWorldMap },
			{ "frontend", BuildFrontEnd },
			{ "gff_hybrid_double_trouble", BuildBattle },
			{ "battle_meadow", () => { } },
		};

		public static void Register()
		{
			foreach (var pair in Builders)
				Engine.RegisterScene(pair.Key, pair.Value);
		}

		// The scenes shown while (re)connecting: an EventSystem and a canvas, so the session's dialogs show and take taps.
		static void BuildDialogs()
		{
			Create("EventSystem");
			new GameObject("Canvas").AddComponent<Canvas>();
		}

		// Game and the round loop it finds with GetComponent sit on one object, the root of the battle's UI. Its
		// camera rig eases its look-at over a curve; the speed button shows four bars; the intro shows when the
		// fight is ready.
		static void BuildBattle()
		{
			GameObject go = new GameObject("Game", typeof(RectTransform));
			Game game = go.AddComponent<Game>();
			game.GameManager = go.AddComponent<SynchronizedGame>();
			Wire(game);
			Blanks.Fill(go, 5);
			Prepare(go);
			GameCamera camera = game.MainCamera.gameObject.AddComponent<GameCamera>();
			camera.LookAtCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
			camera.TimeToLookAtCharacter = camera.TimeToLookAtNeutral = camera.TimeToLookAtNeutralWhenDragging = 0.3f;
			GameObject bars = new GameObject("Bars", typeof(RectTransform));
			bars.transform.SetParent(game.SpeedButton.transform, false);
			Row<UnityEngine.UI.Image>(bars.transform, "Bar", 4);
			game.IntroUI.gameObject.SetActive(false);
			game.LimitBreakAnnounce.gameObject.SetActive(false);
			game.coinTossSpeedBoostPrefab = Resources.Load<GameObject>("battle/coin-toss-boost");
			Boot.CardParticles(game.PlayerCardUI.GetComponent<CombatantCardUI>().CardButtonPrefab.GetComponent<CardButtonNew>());
			game.BaseGameSpeed = 1f;
			game.CombatantSpacing = 2f;
			game.FloatyTextPrefabs = Enum.GetNames(typeof(Game.FloatyTextType)).Select(n => Blanks.Prefab("FloatyText" + n, true)).ToList();
			// The teams face each other in front of the main camera; the hand's card buttons are dragged onto
			// combatants, over whom a marker per card type shows; the line drawn to the target is made of shaded sections.
			game.MainCamera.tag = "MainCamera";
			game.AlliesMarker.position = new Vector3(-3, 0, 10);
			game.EnemiesMarker.position = new Vector3(3, 0, 10);
			game.PlayerCardUI.GetComponent<CombatantCardUI>().CardButtonPrefab.AddComponent<CardButtonMovement>();
			// The hand's limit-break place holds a card button of its own, shown with the charge fill.
			CombatantCardUI hand = game.PlayerCardUI.GetComponent<CombatantCardUI>();
			hand.LimitBreakSlot.CardUI = UnityEngine.Object.Instantiate(hand.CardButtonPrefab, hand.LimitBreakContent.transform, false).GetComponent<CardButtonNew>();
			game.TargetingLinePrefab.GetComponent<TargetingLine>().SectionPrefab.AddComponent<MeshRenderer>().sharedMaterial = new Material();
			game.TargetGroupPrefabs = Enum.GetNames(typeof(Card.ECardType)).Select(n => Blanks.Prefab("TargetGroup" + n)).ToList();
			Persistent.Add(game.tapToExit.AddComponent<UnityEngine.UI.Button>().onClick, game.ReportRoundResults);
			Persistent.Add(game.AutoBattleButtonContainer.AddComponent<UnityEngine.UI.Button>().onClick, game.ToggleAIControl);
			Persistent.Add(game.SpeedButton.AddComponent<UnityEngine.UI.Button>().onClick, game.ToggleGameSpeed);
			game.tapToExit.SetActive(false);
			DungeonCompletionUI completion = game.completionUI;
			completion.TopStars = Row<UnityEngine.UI.Image>(completion.starsObject.transform, "TopStar", 3);
			completion.ObjectiveStars = Row<UnityEngine.UI.Image>(completion.starsObject.transform, "ObjectiveStar", 3);
			completion.ObjectiveText = Row<TMPro.TextMeshProUGUI>(completion.starsObject.transform, "ObjectiveText", 3);
			GameObject moreLoot = new GameObject("MoreLoot", typeof(RectTransform));
			moreLoot.transform.SetParent(completion.transform, false);
			completion.moreLootUntil.transform.SetParent(moreLoot.transform, false);
			Persistent.Add(completion.BackToMapButton.onClick, completion.ReturnToFrontEnd);
			Persistent.Add(completion.MainMenuButton.onClick, completion.GoToMainMenu);
			Persistent.Add(completion.PlayAgainButton.onClick, completion.PlayAgain);
			// The revive's price sits on its button, the stamina count in the stamina row the screen shows and hides.
			completion.ReviveGemsText.transform.SetParent(completion.ReviveButton.transform, false);
			completion.StaminaValue.transform.SetParent(completion.Stamina.transform, false);
			// The crescendo meter's object carries the component that fills it; the turns' text sits in the
			// container the meter hides after the last step.
			BattleCrescendoUI meter = game.BattleCrescendoUI.AddComponent<BattleCrescendoUI>();
			Blanks.Fill(game.BattleCrescendoUI, 3);
			meter.TurnsText.transform.SetParent(meter.TurnsContainer.transform, false);
			BuildSettings();
			GiveRewardRows();
		}

		// The map holds one location per campaign sequence of the DungeonManager.
		static void BuildWorldMap()
		{
			WorldMap map = Create("WorldMap").GetComponent<WorldMap>();
			// The campaign buildings are tinted per element (one colour per element, as the scene holds them).
			map.buildingElementTints = Enum.GetValues(typeof(Card.ECardElement)).Cast<object>().Select(e => Color.white).ToArray();
			foreach (DungeonSequence sequence in DungeonManager.Instance.dungeonSequences)
			{
				DungeonSequenceLocation location = new GameObject(sequence.name).AddComponent<DungeonSequenceLocation>();
				location.dungeonSequence = sequence;
				location.transform.SetParent(map.campaignMap.transform, false);
				Blanks.Fill(location.gameObject, 5);
				map.dungeonSequenceLocations.Add(location);
			}
			// One building per place of the main map (named after it), tapped as the player taps it.
			foreach (FrontEnd.MapLocation place in Enum.GetValues(typeof(FrontEnd.MapLocation)).Cast<FrontEnd.MapLocation>().Where(l => l <= FrontEnd.MapLocation.HeroHire))
			{
				MapLocation location = new GameObject(place.ToString()).AddComponent<MapLocation>();
				location.location = place;
				location.LocationTag = "MS_" + place.ToString().ToUpperInvariant();
				location.transform.SetParent(map.mainMap.transform, false);
				Blanks.Fill(location.gameObject, 2);
				map.mapLocations.Add(location);
			}
		}

		static void BuildFrontEnd()
		{
			Create("EventSystem");
			// The screens start before FrontEnd, whose Start opens some of them (fusion of duplicates, quests...).
			// One that keeps itself across loads (a persistent singleton) is made once, with the first front end.
			foreach (string screen in frontEndScreens.Where(s => UnityEngine.Object.FindObjectOfType(Boot.GameType(s)) == null))
				Create(screen, true);
			GameObject frontEnd = Create("FrontEnd", true);
			// The guild war screen sits in the front end's scene (not kept across loads), as the guild screen whose
			// crests it shows: a battle's scene load closes it, and the front end reopens its battle log after.
			UnityEngine.Object.FindObjectOfType<GuildWarUI>().transform.SetParent(frontEnd.transform, false);
			// So does the daily quests panel, which checks the front end's screens while it is open.
			UnityEngine.Object.FindObjectOfType<DailyQuestsUI>().transform.SetParent(frontEnd.transform, false);
			BuildSettings();
			FrontEnd fe = frontEnd.GetComponent<FrontEnd>();
			fe.dungeons = fe.dungeonsUI.GetComponent<StateMachine>();
			fe.dungeonsUI.dungeonInfoPrefab = Resources.Load<GameObject>("ui/CampaignDungeonInfo");
			fe.dungeonsUI.objectiveStars = Row<UnityEngine.UI.Image>(fe.dungeonsUI.transform, "ObjectiveStar", 3);
			Persistent.Add(fe.dungeonsUI.battleButton.onClick, fe.dungeonsUI.Battle);
			// The team window's battle button and items start hidden, as the window starts shut (the screen's
			// activation shows them while it is open).
			fe.dungeonsUI.battleButton.gameObject.SetActive(false);
			fe.dungeonsUI.chooseTeamItems.SetActive(false);
			Persistent.Add(fe.dungeonsUI.multiRaidButton.onClick, fe.dungeonsUI.OnTapMulti);
			Persistent.Add(fe.dungeonsUI.moreLootButton.onClick, fe.dungeonsUI.MoreLoot);
			RewardRow(fe.dungeonsUI.rewardsReceivedPrefab.GetComponent<RaidRewardsReceivedUI>().ownRewardCollection);
			// The hero screen's collection grid holds 2 rows of 4 cards.
			DeckManagementUI deck = UnityEngine.Object.FindObjectOfType<HeroManagementUI>().deckManagement;
			deck.numRows = 2;
			deck.numColumns = 4;
			deck.cardEntryPrefab = UIPrefab("heroes/ui/CardCollectionEntry");
			deck.GetComponentInParent<HeroManagementUI>().cardButtonSmallPrefab = UIPrefab("heroes/ui/CardButtonSmall");
			// The tavern's hero preview takes a look and an effect (art) per element.
			deck.GetComponentInParent<HeroManagementUI>().elementalItems = Enum.GetNames(typeof(Card.ECardElement)).Select(n => new HeroManagementUI.ElementalItems { HeroPreviewFX = Blanks.Prefab("hero-fx-" + n) }).ToList();
			// The talent tree's background picture and particles, one per element.
			TalentTreeUI tree = deck.GetComponentInParent<HeroManagementUI>().talentTree;
			tree.bgImages = Enum.GetNames(typeof(Card.ECardElement)).Select(n => Resources.Load<Sprite>("art/talent-bg-" + n)).ToList();
			tree.bgParticles = Enum.GetNames(typeof(Card.ECardElement)).Select(n => Blanks.Prefab("talent-fx-" + n)).ToList();
			// Texts shown or hidden with a panel of their own: the trainer's talent points, the talent's extra infos.
			foreach (Component text in new Component[] { tree.GetComponentInParent<HeroManagementUI>().trainArchetype.talentPoints, tree.upgradeUI.infoOtherAbility, tree.upgradeUI.infoCondition })
			{
				GameObject panel = new GameObject(text.name + "Panel", typeof(RectTransform));
				panel.transform.SetParent(text.transform.parent, false);
				text.transform.SetParent(panel.transform, false);
			}
			// The evolution screen's card sits in its details panel; the crafting pop-up starts closed.
			EvolutionUI evolution = UnityEngine.Object.FindObjectOfType<EvolutionUI>();
			evolution.cardDetails.transform.SetParent(evolution.detailsPanel.transform, false);
			UnityEngine.Object.FindObjectOfType<MaterialCraftingUI>().ui.SetActive(false);
			BuildGuildUI();
			BuildVillainTower();
			// The arena's leaderboard pages 10 players; its chest card holds one picture per chest type; its reward
			// pop-ups (and the card fusion's) are the game's rewards panel.
			ArenaUI arena = UnityEngine.Object.FindObjectOfType<ArenaUI>();
			arena.leaderboard.numLeaderboardEntries = arena.arenaSeasonResults.GetComponent<ArenaSeasonResultsUI>().leaderboard.numLeaderboardEntries = 10;
			ArenaChestUI chestCard = arena.chestPrefab.GetComponent<ArenaChestUI>();
			chestCard.chestImages = Enum.GetNames(typeof(ArenaChest.ChestType)).Select(n => Resources.Load<Sprite>("art/arena-chest-" + n)).ToList();
			arena.rewardsPopUpPrefab = chestCard.rewardsPopUpPrefab = UnityEngine.Object.FindObjectOfType<GuildUI>().rewardsReceivedPrefab = UnityEngine.Object.FindObjectOfType<CardFusionUI>().rewardsPopUpPrefab = Resources.Load<GameObject>("shop/ui/RewardsReceivedUI");
			// Each panel places the week's rules in an empty slot (a plain object: no rules are found there before one is made).
			foreach (FieldInfo slot in typeof(ArenaUI).GetFields().Where(f => f.Name.StartsWith("rulesLocation")))
				slot.SetValue(arena, Row<RectTransform>((Transform)slot.GetValue(arena), "rules", 1)[0]);
			// The calendar lays out its day tiles (a UI root); its panel is a button that claims the day's reward.
			Create("DailyLoginUI", true).GetComponent<DailyLoginUI>().ui.AddComponent<UnityEngine.UI.Button>();
			WireFrontEnd(fe);
			NestControls();
			GiveRewardRows();
		}

		// The front end's screens that show and hide one part of themselves, and the parts that show while their
		// screen's part is hidden: the profile's button that opens it, the campaign map's stars and way out, the
		// calendar's onboarding window.
		static readonly string[] shownParts = { "HeroManagementUI", "EvolutionUI", "BountiesUI", "GauntletUI", "QuestUI", "PlayerProfileUI", "TavernUI", "CardFusionUI", "DailyQuestsUI", "ArenaUI", "MaterialCraftingUI", "GuildWarUI", "GuildUI", "DailyLoginUI", "DungeonsUI" };
		static readonly string[] shownWhileHidden = { "activationButton", "playerStarsGO", "mainBackButton", "onboardingWindow" };

		// The front end's screens nest their controls; so do panels within them: the hire list sits in the part shown
		// while a hero can be hired, the calendar's claim button in its onboarding window, the campaign's stars count
		// in their row, and the parts of its stage list and team window.
		static void NestControls()
		{
			foreach (string name in shownParts)
				Nest((Component)UnityEngine.Object.FindObjectOfType(Boot.GameType(name)));
			HireHeroUI hire = UnityEngine.Object.FindObjectOfType<HeroManagementUI>().hireScreen;
			FieldInfo Hire(string field) => typeof(HireHeroUI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
			((CanvasGroup)Hire("heroList").GetValue(hire)).transform.SetParent(((GameObject)Hire("HeroAvailable").GetValue(hire)).transform, false);
			DailyLoginUI calendar = UnityEngine.Object.FindObjectOfType<DailyLoginUI>();
			calendar.onboardingClaimNowButton.transform.SetParent(calendar.onboardingWindow.transform, false);
			DungeonsUI dungeons = UnityEngine.Object.FindObjectOfType<DungeonsUI>();
			dungeons.playerStars.transform.SetParent(dungeons.playerStarsGO.transform, false);
			// The stage's stamina cost sits on its battle button, the power scores among the team window's items; the
			// lore text and the stage list in the parts shown while that window is shut.
			dungeons.battleButtonstamina.transform.SetParent(dungeons.battleButton.transform, false);
			foreach (Component power in new Component[] { dungeons.heroPower, dungeons.enemyPower })
				power.transform.SetParent(dungeons.chooseTeamItems.transform, false);
			dungeons.loreText.transform.SetParent(dungeons.lore.transform, false);
			dungeons.dungeonList.transform.SetParent(dungeons.dungeonListElements.transform, false);
			// The campaign starts shut: its screen shows its parts again only once it opens.
			foreach (GameObject part in new[] { dungeons.ui, dungeons.playerStarsGO, dungeons.mainBackButton.gameObject })
				part.SetActive(false);
		}

		// A screen's controls sit in the part it shows and hides (its `ui`, as its prefab nests them), so a shut screen
		// shows and offers none of them; only those that show while it is hidden stay beside that part.
		static void Nest(Component screen)
		{
			GameObject shown = (GameObject)(screen.GetType().GetField("ui") ?? screen.GetType().GetField("UI")).GetValue(screen);
			HashSet<GameObject> beside = new HashSet<GameObject>(shownWhileHidden.Select(f => screen.GetType().GetField(f)?.GetValue(screen)).Select(v => v is Component c ? c.gameObject : v as GameObject));
			foreach (Transform child in screen.transform.Cast<Transform>().Where(t => t.gameObject != shown && !beside.Contains(t.gameObject)).ToList())
				child.SetParent(shown.transform, false);
		}

		// The front end's controls, wired as the scene's inspector wires them to the screens' handlers.
		static void WireFrontEnd(FrontEnd fe)
		{
			Persistent.Add(UnityEngine.Object.FindObjectOfType<MapHeaderUI>().store.AddComponent<UnityEngine.UI.Button>().onClick, () => Shop.Instance.OpenShop(null, "main_area"));
			Persistent.Add(fe.missionsSideButton.AddComponent<UnityEngine.UI.Button>().onClick, () => QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate"));
			// The inventory screen is a prefab its loader makes when the side button opens it.
			// (The loader outlives the scene: a later load's copy gives way to the first.)
			foreach (InventoryUILoader loader in UnityEngine.Object.FindObjectsOfType<InventoryUILoader>())
				if (loader.ui == null || loader.ui.IsNull)
					loader.ui = Newtonsoft.Json.JsonConvert.DeserializeObject<OnDemandGameObject>("{\"name\":\"InventoryUI\",\"assetBundleName\":\"ui\",\"guid\":\"\"}");
			GameObject inventoryPrefab = UIPrefab("ui/InventoryUI");
			if (inventoryPrefab.GetComponent<StateMachine>() == null)
				StateMachines.Attach(inventoryPrefab, "InventoryUI");
			Persistent.Add(fe.inventorySideButton.AddComponent<UnityEngine.UI.Button>().onClick, () => InventoryUILoader.Instance.Open());
			// The campaign screen: difficulty tabs, the stage's objectives, the sequence arrows, auto-play and the
			// multi-raid window (a prefab).
			DungeonsUI dungeons = fe.dungeonsUI;
			Persistent.Add(dungeons.normalButton.AddComponent<UnityEngine.UI.Button>().onClick, dungeons.OpenNormalDungeons);
			Persistent.Add(dungeons.eliteButton.AddComponent<UnityEngine.UI.Button>().onClick, dungeons.OpenEliteDungeons);
			Persistent.Add(dungeons.epicButton.AddComponent<UnityEngine.UI.Button>().onClick, dungeons.OpenEpicDungeons);
			Persistent.Add(dungeons.autoBattleButtonContainer.AddComponent<UnityEngine.UI.Button>().onClick, dungeons.OnTapAutoBattle);
			Persistent.Add(NewButton(dungeons.transform, "infoButton").onClick, dungeons.OnTapInfo);
			Persistent.Add(NewButton(dungeons.transform, "previousButton").onClick, dungeons.PreviousDungeonSequence);
			Persistent.Add(NewButton(dungeons.transform, "nextButton").onClick, dungeons.NextDungeonSequence);
			dungeons.multiRaidBattlePrefab = UIPrefab("ui/MultiRaidBattleUI");
			dungeons.objectivesScreenPrefab = Resources.Load<GameObject>("ui/CampaignObjectivesPopUp");
			// The profile opens from its button and closes from its panel's close button; its name plate is the
			// button that changes the name.
			PlayerProfileUI profile = UnityEngine.Object.FindObjectOfType<PlayerProfileUI>();
			Persistent.Add(profile.activationButton.onClick, () => profile.GetComponent<StateMachine>().SendEvent("Activate"));
			Persistent.Add(NewButton(profile.ui.transform, "closeButton").onClick, () => profile.GetComponent<StateMachine>().SendEvent("Deactivate"));
			Persistent.Add(profile.changeNameButton.gameObject.AddComponent<UnityEngine.UI.Button>().onClick, profile.ChangeName);
			// The hero screen's prefab holds a fixed row of deck slots: three, the decks the team window's switch is written
			// for (NewHeroTeamItem.ToggleDeck); a slot past the hero's decks shows none (DeckManagementUI.RefreshDeck).
			HeroManagementUI heroes = UnityEngine.Object.FindObjectOfType<HeroManagementUI>();
			Row<UnityEngine.UI.Button>(heroes.cardDecksContainer.transform, "Deck", 3);
			EvolutionUI evolution = UnityEngine.Object.FindObjectOfType<EvolutionUI>();
			Persistent.Add(evolution.evolveButton.onClick, evolution.Evolve);
			Persistent.Add(evolution.backButton.onClick, evolution.Deactivate);
			GauntletTeamSelectUI gauntletTeam = UnityEngine.Object.FindObjectOfType<GauntletUI>().GetComponentInChildren<GauntletTeamSelectUI>(true);
			Component autoSwitch = (Component)typeof(GauntletTeamSelectUI).GetField("autoBattleOnOffImage", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gauntletTeam);
			Persistent.Add(autoSwitch.gameObject.AddComponent<UnityEngine.UI.Button>().onClick, gauntletTeam.OnTapAutoBattle);
			// The tower's out-of-keys panel holds its buy button and its OK, one of the screen's back buttons.
			GauntletUI gauntlet = gauntletTeam.GetComponentInParent<GauntletUI>();
			gauntlet.buyKeyButton = gauntlet.notEnoughKeysUI.buyKeyButton;
			gauntlet.backButtons = new[] { gauntlet.notEnoughKeysUI.okButton };
			// The tower's rewards pop-up lays its rewards out in its grid.
			RewardCollection towerRewards = Resources.Load<GameObject>("ui/GauntletRewardsReceivedUI").GetComponent<RewardsReceivedUI>().ownRewardCollection;
			UnityEngine.UI.GridLayoutGroup grid = towerRewards.GetComponentInChildren<UnityEngine.UI.GridLayoutGroup>(true);
			towerRewards.RewardContainers = new RewardCollection.RewardContainerDictionary { [100] = new RewardCollection.RewardContainer { Container = grid.gameObject, Layout = grid } };
			// The pop-up of rewards (special offers, subscriptions...) lists them in its own collection.
			RewardCollection popUpRewards = Resources.Load<GameObject>("shop/ui/RewardsReceivedUI").GetComponent<RewardsReceivedUI>().ownRewardCollection;
			if (popUpRewards.RewardContainers == null || popUpRewards.RewardContainers.Count == 0)
				RewardRow(popUpRewards);
		}

		// The guild screen's info panel is its child and points back at it; the rows it lists are UI prefabs.
		static void BuildGuildUI()
		{
			GameObject go = new GameObject("GuildUI", typeof(RectTransform));
			GuildUI ui = go.AddComponent<GuildUI>();
			ui.guildInfo = new GameObject("guildInfo", typeof(RectTransform)).AddComponent<GuildInfoUI>();
			ui.guildInfo.transform.SetParent(go.transform, false);
			ui.guildInfo.guildUI = ui;
			ui.guildButtonPrefab = Blanks.Prefab("guildButtonPrefab");
			ui.guildButtonPrefab.AddComponent<RectTransform>();
			// Crests are drawn from two backgrounds (with borders), two colours and two icons loaded on demand.
			ui.crestBackgrounds = new[] { "round", "shield" }.Select(n => Resources.Load<Sprite>("art/guild-crest-" + n)).ToList();
			ui.crestBackgroundBorders = new[] { "round", "shield" }.Select(n => Resources.Load<Sprite>("art/guild-crest-border-" + n)).ToList();
			ui.crestBackgroundColours = new List<Color> { new Color(0.8f, 0.1f, 0.1f, 1f), new Color(0.1f, 0.2f, 0.8f, 1f) };
			ui.crestIcons = new[] { "lion", "tower" }.Select(n => Newtonsoft.Json.JsonConvert.DeserializeObject<OnDemandSprite>("{\"name\":\"guild-crest-" + n + "\",\"assetBundleName\":\"art\",\"guid\":\"\"}")).ToList();
			Blanks.Fill(ui.guildInfo.gameObject, 4);
			// The duel screen is made from its prefab (with its state machine) when the panel's chat opens.
			UnityEngine.Object.DestroyImmediate(ui.guildInfo.guildDuel.gameObject);
			ui.guildInfo.guildDuel = null;
			Nest(ui.guildInfo.guildDuelPrefab.GetComponent<GuildDuelUI>());
			StateMachines.Attach(ui.guildInfo.guildDuelPrefab, "GuildDuelUI");
			// The panel's machine starts first: the screen's first state hides the panel.
			Wire(ui.guildInfo);
			Wire(ui);
			Blanks.Fill(go, 5);
			Prepare(go);
			WireGuildControls(ui, ui.guildInfo);
			BuildGuildWarUI();
		}

		// The guild screens' buttons call what their prefabs' buttons call: the screen's methods, or an event to its
		// state machine (the tabs). Each sits in the panel that shows it; rows made from prefabs pick their member.
		static void WireGuildControls(GuildUI ui, GuildInfoUI info)
		{
			UnityEngine.UI.Button On(Component c) => c.GetComponent<UnityEngine.UI.Button>() ?? c.gameObject.AddComponent<UnityEngine.UI.Button>();
			foreach (Component c in new Component[] { ui.searchInput, ui.searchButton })
				c.transform.SetParent(ui.searchGuild.transform, false);
			foreach (var (name, screenEvent) in new[] { ("createGuildTab", "CreateGuild"), ("searchGuildTab", "SearchGuild") })
				Persistent.Add(NewButton(ui.joinGuildTabs.transform, name).onClick, () => ui.SM.SendEvent(screenEvent));
			Persistent.Add(On(ui.guildsTabDesat).onClick, ui.ShowGuildsToJoin);
			Persistent.Add(On(ui.guildInvitationsTabDesat).onClick, ui.ShowInvites);
			Persistent.Add(ui.searchButton.onClick, () => ui.SM.SendEvent("SearchGuild"));
			Persistent.Add(NewButton(ui.createGuild.transform, "createButton").onClick, ui.CreateGuild);
			Persistent.Add(ui.backButton.onClick, ui.Back);
			Persistent.Add(On(info.title).onClick, ui.EditGuildName);
			Persistent.Add(On(info.motto).onClick, ui.EditGuildMotto);
			Persistent.Add(On(info.messageAllButton.transform).onClick, ui.MessageAll);
			Persistent.Add(NewButton(info.guildHubElements.transform, "leaveButton").onClick, ui.LeaveGuild);
			Persistent.Add(info.joinButton.onClick, info.JoinGuild);
			Persistent.Add(info.searchButton.onClick, info.DoSearch);
			Persistent.Add(info.saySomethingButton.onClick, info.SaySomething);
			Persistent.Add(info.requestButton.onClick, () => info.requestingBoosters = true);
			Persistent.Add(info.giftCollectButton.onClick, info.CollectBonusGift);
			foreach (var (tab, infoEvent) in new[] { (info.chatTabDesat, "Chat"), (info.myGuildTabDesat, "OpenGuild"), (info.searchTabDesat, "InvitePlayers"), (info.guildTabDesat, "SearchGuild") })
				Persistent.Add(On(tab).onClick, () => info.SM.SendEvent(infoEvent));
			Persistent.Add(NewButton(info.guildHubElements.transform, "manageButton").onClick, () => info.SM.SendEvent("Manage"));
			Persistent.Add(On(info.inviteButton.transform).onClick, () => info.SM.SendEvent("InvitePlayers"));
			Persistent.Add(On(info.saveButton.transform).onClick, () => info.SM.SendEvent("Save"));
			Persistent.Add(On(info.denyButton.transform).onClick, () => info.SM.SendEvent("Deny"));
			info.memberInfo.transform.SetParent(info.memberInfoElements.transform, false);
			Persistent.Add(info.memberInfo.kickButton.onClick, info.memberInfo.KickMember);
			Persistent.Add(info.memberInfo.PromoteButton.onClick, info.memberInfo.PromoteMember);
			Persistent.Add(info.memberInfo.demoteButton.onClick, info.memberInfo.DemoteMember);
			GuildMemberButton member = info.guildMemberButtonPrefab.GetComponent<GuildMemberButton>();
			Persistent.Add(member.button.onClick, member.OnTapMember);
			GuildDuelMemberButton duelist = info.guildDuelPrefab.GetComponent<GuildDuelUI>().guildDuelMemberButtonPrefab.GetComponent<GuildDuelMemberButton>();
			Persistent.Add(duelist.button.onClick, duelist.OnTapMember);
			// The pickers: arrows beside the membership type and each minimum fame level (the guild's, the guild and
			// player searches'), a tap on a language or the crest opens its picker; the language picker holds a toggle
			// per language package (labelled with its own name) and a confirm button, the crest window its grid.
			Persistent.Add(NewButton(info.accessType.transform, "nextButton").onClick, ui.NextMembershipType);
			Persistent.Add(NewButton(info.accessType.transform, "prevButton").onClick, ui.PrevMembershipType);
			foreach (Component fame in new Component[] { info.minFameLevel, ui.searchMinFameText, info.playerSearchMinFameText })
			{
				Persistent.Add(NewButton(fame.transform, "nextButton").onClick, ui.NextMinFameLevel);
				Persistent.Add(NewButton(fame.transform, "prevButton").onClick, ui.PrevMinFameLevel);
			}
			foreach (Component language in new Component[] { info.language, ui.searchGuildLanguage, info.playerSearchLanguage })
				Persistent.Add(On(language).onClick, ui.ChooseLanguage);
			ui.anyLanguageToggle.transform.SetParent(ui.languages.transform, false);
			foreach (LocalisationManager.LocalisationPackageInfo package in LocalisationManager.Instance.packageInfos)
			{
				UnityEngine.UI.Toggle toggle = Row<UnityEngine.UI.Toggle>(ui.languages.transform, package.language, 1)[0];
				Row<UnityEngine.UI.Text>(toggle.transform, "label", 1)[0].text = package.languageString;
			}
			Persistent.Add(NewButton(ui.languages.transform, "confirmButton").onClick, ui.ConfirmLanguageChoice);
			Persistent.Add(On(info.crest).onClick, ui.EditCrest);
			ui.crestList.SetParent(ui.selectCrestWindow.transform, false);
			// The crest prefab's crest (a blank prefab adds the component asked for) gets its references.
			Blanks.Fill(ui.guildCrestPrefab.GetComponent<GuildCrest>());
		}

		// The guild war screen's pop-ups are prefabs carrying their screen and its state machine (the event's
		// announcement, its rewards, the reward wheel, the battle screen, the keys offer); the map's guild wars
		// side button is a button.
		static void BuildGuildWarUI()
		{
			GuildWarUI war = UnityEngine.Object.FindObjectOfType<GuildWarUI>();
			foreach (var (prefab, type, table) in new (GameObject, Type, string)[]
			{
				(war.EventPopUpPrefab, typeof(GuildWarEventPopUp), "GuildWarEventPopUp"), (war.RewardsUIPrefab, typeof(GuildWarRewardsUI), null),
				(war.RewardWheelUIPrefab, typeof(GuildWarRewardWheelUI), "GuildWarRewardWheelUI"), (war.battleUIPrefab, typeof(GuildDuelUI), "GuildDuelUI"),
				(typeof(GuildWarUI).GetField("battleKeysPopupPrefab", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(war) as GameObject, typeof(MessageBoxBattleKeys), null),
			})
			{
				// Asked for its screen, a blank prefab adds it (references filled), so the prefab holds it beside its machine.
				prefab.GetComponent(type);
				if (table != null)
					StateMachines.Attach(prefab, table);
			}
			// The reward wheel turns for a second per stage (start, keep spinning until the server answers, stop).
			GuildWarRewardWheelUI wheelUI = war.RewardWheelUIPrefab.GetComponent<GuildWarRewardWheelUI>();
			SpinningWheel wheel = wheelUI.wheel;
			wheel.startNumSpins = wheel.continueNumSpins = wheel.stopNumSpins = 1;
			wheel.startTotalTime = wheel.continueTotalTime = wheel.stopTotalTime = 1;
			// Its slices hold a reward each: as many as the largest reward tier's rewards.
			int slices = Resources.LoadAll<GuildWarEventRewardsTier>("guild").Max(t => t.rewards.Count);
			wheel.slices = Row<UnityEngine.UI.Image>(wheel.transform, "Slice", slices).Select(x => x.gameObject).ToList();
			RewardRow(wheelUI.rewardPopUp.ownRewardCollection);
			// The battle screen's lent hero shows in a team item as the team window's do, its hero details filled.
			Blanks.Fill(war.battleUIPrefab.GetComponent<GuildDuelUI>().donatedArchetypeUI.teamItem);
			foreach (Component screen in new Component[] { war.EventPopUpPrefab.GetComponent<GuildWarEventPopUp>(), war.battleUIPrefab.GetComponent<GuildDuelUI>() })
				Nest(screen);
			GuildWarBattleMemberButton opponent = war.battleUIPrefab.GetComponent<GuildDuelUI>().guildWarBattleMemberButtonPrefab.GetComponent<GuildWarBattleMemberButton>();
			Persistent.Add(opponent.button.onClick, opponent.OnTapMember);
			foreach (var (tab, warEvent) in new[] { (war.battleTab, "ShowBattlelog"), (war.guildTab, "ShowGuild"), (war.leaderboardTab, "ShowLeaderboard"), (war.rewardsTab, "ShowRewards") })
				Persistent.Add(tab.gameObject.AddComponent<UnityEngine.UI.Button>().onClick, () => war.SM.SendEvent(warEvent));
			// The leaderboard (10 guilds a page, as the arena's) and the guild's standing sit in the tabs that show them.
			war.leaderboard.numLeaderboardEntries = 10;
			war.leaderboard.transform.SetParent(war.leaderboardElements.transform, false);
			war.guildStanding.transform.SetParent(war.guildStandingElements.transform, false);
			UnityEngine.Object.FindObjectOfType<FrontEnd>().guildWarsSideButton.AddComponent<UnityEngine.UI.Button>();
		}

		// The gauntlet's tower on the map: one element display by day and one by night, a sprite per element.
		static void BuildVillainTower()
		{
			VillainTowerManager tower = Create("VillainTowerManager").GetComponent<VillainTowerManager>();
			tower.elementSprites = Enum.GetNames(typeof(Card.ECardElement)).Select(n => Resources.Load<Sprite>("art/element-" + n)).ToArray();
			foreach (string field in new[] { "elementDisplays", "elementNightDisplays" })
			{
				VillainTowerElementDisplay display = new GameObject(field).AddComponent<VillainTowerElementDisplay>();
				display.transform.SetParent(tower.transform, false);
				typeof(VillainTowerManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tower, new[] { display });
			}
		}

		// Each rewards panel lays its items out in one row (the layout container its prefab would list).
		static void GiveRewardRows()
		{
			foreach (GameObject root in Engine.AllLiveObjects().Where(g => g.transform.parent == null).ToList())
				foreach (RewardCollection panel in root.GetComponentsInChildren<RewardCollection>(true))
					if (panel.RewardContainers == null || panel.RewardContainers.Count == 0)
						RewardRow(panel);
		}

		// The settings screen: the pause button opens it; its controls sit in its panel, each button or toggle the
		// screen shows or hides in a row of its own; sliders and toggles call their handlers.
		static Settings BuildSettings()
		{
			Settings settings = Create("Settings").GetComponent<Settings>();
			Persistent.Add(settings.quitDungeon.onClick, settings.QuitDungeon);
			Persistent.Add(settings.pauseButton.onClick, () => settings.SM.SendEvent("Activate"));
			Persistent.Add(settings.resume.onClick, () => settings.SM.SendEvent("Deactivate"));
			Persistent.Add(settings.kongButton.onClick, settings.OpenKongregateWindow);
			Persistent.Add(settings.reportCheat.onClick, settings.ReportCheat);
			Persistent.Add(settings.masterVolume.onValueChanged, settings.OnMasterVolumeChanged);
			Persistent.Add(settings.musicVolume.onValueChanged, settings.OnMusicVolumeChanged);
			Persistent.Add(settings.qualityLevel.onValueChanged, settings.OnQualityChanged);
			Persistent.Add(settings.powerSaveToggle.onValueChanged, settings.OnPowerSaveChanged);
			Persistent.Add(settings.soakTestToggle.onValueChanged, settings.OnSoakTestChanged);
			Persistent.Add(settings.useCollectionCardsToggle.onValueChanged, settings.OnUseCollectionCardsChanged);
			foreach (Transform child in settings.transform.Cast<Transform>().ToList())
				if (!new[] { settings.ui, settings.pauseButton.gameObject, settings.gemsDisplay, settings.gemsValueText.gameObject }.Contains(child.gameObject))
					child.SetParent(settings.ui.transform, false);
			foreach (Component c in new Component[] { settings.quitDungeon, settings.resume, settings.languagesButton, settings.clearCacheButton, settings.downloadAllButton, settings.soakTestToggle, settings.useCollectionCardsToggle })
			{
				GameObject row = new GameObject(c.name + "Row");
				row.transform.SetParent(c.transform.parent, false);
				c.transform.SetParent(row.transform, false);
			}
			return settings;
		}

		// A UI prefab from content (only the components it lists), its inspector references filled with blanks.
		public static GameObject UIPrefab(string path)
		{
			GameObject prefab = Resources.Load<GameObject>(path);
			Blanks.Fill(prefab);
			return prefab;
		}

		// A reward collection lays its items out in one row (a layout container for any number of rewards).
		static void RewardRow(RewardCollection collection)
		{
			GameObject row = new GameObject("Row", typeof(RectTransform));
			row.transform.SetParent(collection.transform, false);
			collection.RewardContainers = collection.RewardContainers ?? new RewardCollection.RewardContainerDictionary();
			collection.RewardContainers[100] = new RewardCollection.RewardContainer { Type = RewardCollection.RewardContainer.EType.Layout, Container = row, Layout = row.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>() };
		}

		// A button the scene holds under parent that no script field lists (its inspector wires it).
		static UnityEngine.UI.Button NewButton(Transform parent, string name)
		{
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			return go.AddComponent<UnityEngine.UI.Button>();
		}

		// n inspector-listed objects of one kind (e.g. the three star images of a panel) under parent.
		static T[] Row<T>(Transform parent, string name, int n) where T : Component
		{
			return Enumerable.Range(0, n).Select(i =>
			{
				GameObject go = new GameObject(name + i, typeof(RectTransform));
				go.transform.SetParent(parent, false);
				return go.AddComponent<T>();
			}).ToArray();
		}

		// A root object carrying the named component (a game class, or an engine one such as EventSystem).
		// A UI root (rect) gives its blank children RectTransforms, as objects under a canvas have.
		public static GameObject Create(string typeName, bool rect = false)
		{
			Type type = Boot.GameType(typeName) ?? typeof(EventSystem).Assembly.GetType("UnityEngine.EventSystems." + typeName);
			GameObject go = rect ? new GameObject(typeName, typeof(RectTransform)) : new GameObject(typeName);
			Component c = go.AddComponent(type);
			Wire(c);
			Blanks.Fill(go, 5);
			Prepare(go);
			return go;
		}

		// Every screen below go gets its own state machine table, and any machine left without one the plain
		// "Screen" table (the tables the scene's and prefab's FSM assets would hold).
		public static void Prepare(GameObject go)
		{
			foreach (MonoBehaviour child in go.GetComponentsInChildren<MonoBehaviour>(true))
				Wire(child);
			foreach (StateMachine sm in go.GetComponentsInChildren<StateMachine>(true))
				if (sm.FSM == null || sm.FSM.Fsm.States.Length == 0)
					StateMachines.Attach(sm.gameObject, "Screen");
		}

		static readonly HashSet<string> ownMachineFields = new HashSet<string> { "SM", "_SM", "sm", "stateMachine", "StateMachine" };

		// A screen's own state machine sits on its own object (it finds it with GetComponent and is its observer),
		// holding the table named after the screen's class.
		static void Wire(Component c)
		{
			if (c is StateMachine || c.GetType().Assembly != typeof(StateMachine).Assembly)
				return;
			string table = c.GetType().Name;
			List<FieldInfo> own = new List<FieldInfo>();
			for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
				own.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(f => f.FieldType == typeof(StateMachine) && (ownMachineFields.Contains(f.Name) || f.Name.StartsWith("<SM>"))));
			if (own.Count == 0 && !StateMachines.Has(table))
				return;
			StateMachine sm = c.GetComponent<StateMachine>();
			if (sm == null || sm.FSM == null || sm.FSM.Fsm.States.Length == 0)
				sm = StateMachines.Attach(c.gameObject, StateMachines.Has(table) ? table : "Screen");
			// Only what the inspector sets: a private field stays for the screen's own code to fill (e.g. a lazy Init).
			foreach (FieldInfo f in own.Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.Name.StartsWith("<SM>")))
				f.SetValue(c, sm);
		}
	}
}
