/*
 * Drives the game through its campaign and arena screens the way a player would. Each test boots
 * the map, taps or clicks objects by path through Commands.Execute, and waits with Map.Until for a
 * condition to hold. It then checks both the client's objects and the player record in the
 * server's store. OpenMeadow leads through TapThePlace to a place's screen. EnterMeadow builds on
 * it and returns once both combatants stand and the flow is in its Room state. FightUntilOver then
 * waits for the exit prompt. Writes to the stored record happen under Boot.Server.Gate, and are
 * followed by Map.Close and Boot.Start before anything is tapped.
 */
extern alias GameCode;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PlayerState = GameServer.PlayerState;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using BattleGame = GameCode::Game;

namespace Game.Tests
{
	// The campaign: the meadow location on the map, its team window, the fight against the grunt, the results.
	public class BattleTests
	{
		/// <summary>
		/// Looked up in the server's store by the session's player id on every access. After a
		/// restart it therefore gives the record current at that moment.
		/// </summary>
		static PlayerState Stored => Boot.Server.Store.Get(Session.Instance.PlayerId);
		static DungeonsUI Screen => FrontEnd.Instance.dungeonsUI;
		static BattleGame Battle => BattleGame.Instance;
		/// <summary>
		/// Each of these reads the current fight singleton anew. Hero and Grunt are the first ally
		/// and the first enemy of faction 0, or null through FirstOrDefault when that list is
		/// empty.
		/// </summary>
		static SynchronizedGame Rounds => Battle.GameManager;
		static Combatant Hero => Battle.GetAllies(0).FirstOrDefault();
		static Combatant Grunt => Battle.GetEnemies(0).FirstOrDefault();

		// The player taps the campaign building, then the meadow (or another place) on the campaign map.
		static void OpenMeadow(string place = "seq-meadow", bool secondStart = false, string[] deck = null)
		{
			Map.Boot();
			// The deck is written into the novice archetype's first stored deck while holding the
			// server's gate. A deck change always takes the restart path below, just like
			// secondStart.
			if (deck != null)
				lock (Boot.Server.Gate)
					Stored.Archetype("arch-novice")["decks"][0] = new JArray(deck);
			if (secondStart || deck != null)
			{
				Map.Close();
				Boot.Start();
				Map.Until(Map.Loaded, "the map at the second start");
			}
			// Seeds UnityEngine.Random with a fixed value right before the place is tapped, so
			// values drawn from it afterwards come out the same on every run.
			UnityEngine.Random.InitState(3);
			TapThePlace(place);
		}

		// The campaign building, then the place on the campaign map. The campaign's first opening announces its new
		// place; the back key dismisses it and the place's screen shows.
		static void TapThePlace(string place)
		{
			// Commands.Execute answers with a string that starts with "tapped", "clicked" or
			// "dragged" when the action went through, and the assertions check that prefix.
			Assert.StartsWith("tapped", Commands.Execute("tap Campaign"));
			Commands.Pace(10);
			Assert.StartsWith("tapped", Commands.Execute("tap " + place));
			// Only after the location screen's state machine reaches ShowLocation can the progress
			// announcement be checked and dismissed. After that the test waits for the screen's ui
			// object to be active in the hierarchy.
			Map.Until(() => Map.State(Screen) == "ShowLocation", "the meadow screen");
			if (ProgressEvents.Instance.IsShowing())
				Assert.Equal("pressed back", Commands.Execute("back"));
			Map.Until(() => Screen.ui.activeInHierarchy, "the meadow screen to show");
		}

		// Picks the team, then enters the fight; the game scene is up once both teams stand.
		static void EnterMeadow(bool autoPlay, string place = "seq-meadow", bool secondStart = false, string[] deck = null)
		{
			OpenMeadow(place, secondStart, deck);
			// The player set the auto-played fights to the fastest speed before.
			PlayerPrefs.SetInt("CampaignAutoPlaySpeed", 3);
			// Clicking the stage entry must open the team window before the auto-battle toggle or
			// the battle button can be clicked. Auto-play is switched on here, before the fight
			// loads, rather than from inside the fight.
			Assert.StartsWith("clicked", Commands.Execute("click CampaignDungeonInfo(Clone)"));
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			if (autoPlay)
				Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/autoBattleButtonContainer"));
			Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/battleButton"));
			// All four conditions must hold together. The fight object appears before its
			// combatants exist, and the tests that call this read Hero and Grunt right away.
			Map.Until(() => Battle != null && Hero != null && Grunt != null && Map.State(DungeonFlow.Instance) == "Room", "the fight");
		}

		static void FightUntilOver(Action eachFrame = null, int maxFrames = 1200)
		{
			// eachFrame runs inside the wait's condition, so it samples the fight at every check
			// until tapToExit becomes active. maxFrames is handed straight to Map.Until as its
			// limit.
			Map.Until(() => { eachFrame?.Invoke(); return Battle.tapToExit.activeSelf; }, "the end of the fight", maxFrames);
		}

		/// <summary>
		/// Only inactive, non-limit-break cards count. A card that is being played drops out of the
		/// hand, and the limit break card never counts, which the fury test relies on.
		/// </summary>
		static List<Card> Hand(Combatant c) => c.GetComponentsInChildren<Card>().Where(x => x.CurrentState == Card.ECardState.Inactive && !x.LimitBreak).ToList();

		// As a card dragged onto a target: the target is set and the owner uses the card.
		static void PlayCard(Combatant owner, string card, Combatant target)
		{
			// Waits until the owner may play and the card is in its hand. The target is set before
			// UseCard is sent, matching what a drag does, and the timeline preview is then
			// finalised for the owner.
			Map.Until(() => Battle.IsCombatantReadyToPlayCard(owner) && Hand(owner).Any(x => x.Id == card), owner.name + "'s turn to play " + card);
			Card c = Hand(owner).First(x => x.Id == card);
			owner.TargetCombatant = target;
			owner.SendMessage("UseCard", c);
			Battle.TimeLineUI.FinalisePreview(owner);
		}

		// By hand: a finger drags the strike (its button shows 18) onto the novice, whom an attack cannot
		// target, and nothing is played; dragged onto the grunt, it is played and lands.
		[Fact]
		public void ADraggedCardIsPlayedOnTheEnemyUnderTheFingerAndNotOnAnAllyItsTargetingRefuses()
		{
			EnterMeadow(false);
			Map.Until(() => Battle.IsCombatantReadyToPlayCard(Hero), "the hero's turn to play");
			// Hand size and grunt health are read once the turn has come. This lets the refused
			// drag be shown to change neither of them.
			int hand = Hand(Hero).Count, gruntHealth = Grunt.GetComponent<HealthComponent>().CurrentHealth;

			// The quoted "18" picks the card button by its shown text, and AllySlot0 is the
			// novice's own slot.
			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"18\" AllySlot0"));
			Assert.Null(Hero.CardInPlay);
			Assert.Equal(hand, Hand(Hero).Count);

			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"18\" EnemySlot0"));
			Assert.Equal("card-strike", Hero.CardInPlay.Id);
			Assert.Equal(Grunt, Hero.TargetCombatant);
			// Exactly 18 must come off: the same amount the button shows.
			Map.Until(() => Grunt.GetComponent<HealthComponent>().CurrentHealth == gruntHealth - 18, "the strike landing");
		}

		// A card dragged before the hero's turn is not played, and the hand lets go of it: once the turn comes, a
		// drag plays its card (a hand still holding the first card refused it and opened the card's info box, which
		// paused the fight for good).
		[Fact]
		public void ACardDraggedBeforeTheHerosTurnIsRefusedAndALaterDragPlays()
		{
			EnterMeadow(false);
			// Waits only for the hand's buttons, not for the turn. The assertion below confirms
			// the turn has not come yet, so the first drag happens too early.
			Map.Until(() => Commands.Find("CardButtonPrefab(Clone) \"18\"") != null, "the hand");
			Assert.False(Battle.IsCombatantReadyToPlayCard(Hero));
			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"18\" EnemySlot0"));
			Assert.Null(Hero.CardInPlay);

			Map.Until(() => Battle.IsCombatantReadyToPlayCard(Hero), "the hero's turn to play");
			// Health is read after the turn comes, so the wait below counts only the second drag's
			// strike.
			int gruntHealth = Grunt.GetComponent<HealthComponent>().CurrentHealth;
			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"18\" EnemySlot0"));
			Map.Until(() => Grunt.GetComponent<HealthComponent>().CurrentHealth == gruntHealth - 18, "the strike landing");
		}

		[Fact]
		public void TheMeadowScreenListsItsStageCostAndRewardsAndKeepsEliteLocked()
		{
			OpenMeadow();
			Assert.Equal("seq-meadow", Screen.DungeonSequence.Id);
			Assert.Equal("dng-meadow-1", Screen.Dungeon.Id);
			Assert.Equal("battle_meadow", DungeonFlow.Instance.SceneName);
			Assert.Single(Screen.dungeonList.GetComponentsInChildren<CampaignDungeonInfoUI>());
			Assert.Contains("#1:", Commands.Execute("texts dungeonList"));
			Assert.Contains("Meadow", Screen.title.text);
			Assert.NotEqual(0, Screen.dungeonList.GetComponentInChildren<CampaignDungeonInfoUI>().firstRewardPosition.childCount);

			// With the elite stages still locked, asking for them keeps the difficulty at NORMAL.
			// The message box may show either the raw tag or a text containing "Elite", and up to
			// 60 frames are allowed for it.
			Screen.OpenEliteDungeons();
			Assert.Equal(DungeonBase.EDungeonDifficulty.NORMAL, DungeonFlow.Instance.Difficulty);
			Map.Until(() => Commands.Execute("texts MessageBox").Contains("DC_ELITE_LOCKED") || Commands.Execute("texts MessageBox").Contains("Elite"), "the elite lock message", 60);
		}

		[Fact]
		public void BackOnAStagesTeamWindowShowsThePlacesStagesAndLoreAgain()
		{
			OpenMeadow("seq-hills");
			Assert.StartsWith("clicked", Commands.Execute("click CampaignDungeonInfo(Clone)"));
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/backButton"));
			Assert.False(FrontEnd.Instance.teamOrderWindow.IsOpen());
			// One pace lets the place's screen refresh before its title and stage list are read.
			Commands.Pace(1);
			Assert.Equal("Hills", Screen.title.text);
			Assert.Contains("#1:", Commands.Execute("texts dungeonList"));
			// The lore shows its text, not its tag.
			string lore = Commands.Execute("texts lore/loreText");
			Assert.Contains("loreText: ", lore);
			Assert.DoesNotContain("_LORE", lore);
		}

		[Fact]
		public void TheTeamWindowTakesTheSavedTeamAndEnteringPaysTheStaminaAndLoadsTheFight()
		{
			OpenMeadow();
			// Stamina is read before entering, so the server's deduction can be checked against
			// it.
			int stamina = Stored.Int("stamina");
			Assert.StartsWith("clicked", Commands.Execute("click CampaignDungeonInfo(Clone)"));
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			Assert.Equal("arch-novice", FrontEnd.Instance.teamOrderWindow.SelectedTeam.Single().Archetype.Id);
			Commands.Pace(1);
			// The battle button's cost label is checked one pace after the team window opens, and
			// it shows a cost of 1. This matches the single point the server takes below.
			Assert.Equal("1", Screen.battleButtonstamina.text);

			Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/battleButton"));
			Map.Until(() => Battle != null && Hero != null && Map.State(DungeonFlow.Instance) == "Room", "the fight");
			// The server updates the record on its own schedule, so the test waits for the lower
			// stamina instead of asserting it at once.
			Map.Until(() => Stored.Int("stamina") == stamina - 1, "the server taking the stamina");
			Assert.Equal(DungeonFlow.EGameMode.Campaign, DungeonFlow.Instance.GameMode);
			Assert.Equal("seq-meadow", (string)Stored.OpenDungeon["dungeon_sequence"]);
			Assert.Equal("enemy-grunt", Grunt.Id);
			Assert.Equal(100, Hero.GetComponent<HealthComponent>().MaxHealth);
			// Auto-play was not chosen, so the hero has no AI component and is left to manual
			// control.
			Assert.Null(Hero.GetComponent<CombatantAI>());
		}

		[Fact]
		public void OnAutoPlayBothSidesChooseCardsChargeThemAndActInTurnsUntilTheGruntFalls()
		{
			EnterMeadow(true);
			Assert.NotNull(Hero.GetComponent<CombatantAI>());
			Assert.NotNull(Grunt.GetComponent<CombatantAI>());
			// In the campaign the hero has no crescendo ability and the crescendo meter stays
			// hidden. The arena test below shows the opposite case.
			Assert.True(Hero.CrescendoAbility == null && !Battle.BattleCrescendoUI.activeSelf);
			HashSet<SynchronizedGame.State> states = new HashSet<SynchronizedGame.State>();
			HashSet<string> heroCards = new HashSet<string>(), gruntCards = new HashSet<string>();
			int maxNotches = 0;
			FightUntilOver(() =>
			{
				states.Add(Rounds.CurrentState);
				// Hero and Grunt are components, so && uses Unity's object truth test. That test
				// is false once the combatant is destroyed, which happens to the grunt before the
				// fight ends.
				if (Hero && Hero.CardInPlay)
				{
					heroCards.Add(Hero.CardInPlay.Id);
					maxNotches = Math.Max(maxNotches, (int)Hero.NotchCharge.ChargeCounter.EndValue);
				}
				if (Grunt && Grunt.CardInPlay)
					gruntCards.Add(Grunt.CardInPlay.Id);
			});
			Assert.Subset(states, new HashSet<SynchronizedGame.State> { SynchronizedGame.State.SelectingCards, SynchronizedGame.State.Charging, SynchronizedGame.State.PerformingActions });
			Assert.Contains("card-strike", heroCards);
			Assert.Contains("card-grunt-bash", gruntCards);
			// The strike charges 2 notches (see the card test below), so the highest count seen
			// must fall between 1 and 2.
			Assert.InRange(maxNotches, 1, 2);
			Assert.True(DungeonFlow.Instance.CurrentTurn > 0);
			// The fallen grunt is gone, and the hero took at least one bash.
			Assert.True(Grunt == null);
			Assert.True(Hero.GetComponent<HealthComponent>().CurrentHealth < 100);
		}

		[Fact]
		public void TheGruntsFuryChargesFromTheBlowsItTakesAndIsAnnouncedWhenPlayed()
		{
			EnterMeadow(true);
			// The limit break card appears after the fight starts, so the test waits for it. The
			// card starts uncharged and outside the hand.
			Map.Until(() => Grunt.LimitBreakCard != null, "the grunt's cards");
			Card fury = Grunt.LimitBreakCard;
			Assert.Equal("battle-card-grunt-fury", fury.Id);
			Assert.Equal(0f, fury.GetComponent<Charge>().Value);
			Assert.DoesNotContain(fury, Hand(Grunt));
			float charged = 0;
			bool played = false;
			string announced = null;
			FightUntilOver(() =>
			{
				if (Grunt && Grunt.LimitBreakCard)
					charged = Math.Max(charged, Grunt.LimitBreakCard.GetComponent<Charge>().Value);
				played |= Grunt && Grunt.CardInPlay && Grunt.CardInPlay.LimitBreak;
				// The announce panel's description is recorded whenever it is showing, and the
				// last text seen must be "Fury".
				if (Battle.LimitBreakAnnounce.gameObject.activeSelf)
					announced = Battle.LimitBreakAnnounce.ItemDesc.text;
			});
			Assert.Equal(1f, charged);
			Assert.True(played);
			Assert.Equal("Fury", announced);
			Assert.True(fury == null);
		}

		[Fact]
		public void TheNovicesPassiveGritBuffsItsAttacksFromTheFirstRound()
		{
			EnterMeadow(false);
			ArchetypeAbility grit = Session.Instance.Player.Archetypes.Single(a => a.Id == "arch-novice").Abilities.Single(a => a.Id == "battle-abl-novice-grit");
			// The passive is at level 0 yet already gives its buff in the first round.
			Assert.Equal(0, grit.Level);
			Map.Until(() => Rounds.IsPlayingRound(), "the first round");
			// Exactly one attack-up effect sits on the hero, it comes from grit, and its factor is
			// 1.5. The grunt has none.
			CombatantAttackUp buff = Hero.GetActiveEffectsOfType<CombatantAttackUp>().Single();
			Assert.Equal(grit.Id, buff.Ability.Id);
			Assert.Equal(1.5f, buff.Factor);
			Assert.Empty(Grunt.GetActiveEffectsOfType<CombatantAttackUp>());
			Card strike = Hand(Hero).First(x => x.Id == "card-strike");
			// Buffs are refreshed on the strike first, so every damage effect it would cast
			// carries the 1.5 factor.
			strike.UpdateBuffs();
			Assert.All(strike.GetEffectsToCast<DealDamage>(), x => Assert.Equal(1.5f, x.BuffFactor));
		}

		[Fact]
		public void BragsFollowTheFightsTurns()
		{
			// From the second start the day's meadow quest registers its brag (win within 50 turns); a quicker
			// challenge (within 3 turns) is registered beside it.
			EnterMeadow(true, secondStart: true);
			// The day's quest brag is found through the dungeon objective flagged withBrag. The
			// quick brag is loaded from resources and registered beside it.
			BragBase patient = UnityEngine.Object.FindObjectsOfType<ObjectiveCompleteDungeon>().Single(o => o.withBrag).brag;
			Assert.Equal("battle-brag-patient", patient.Id);
			BragBase quick = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("battle/brag-quick")).GetComponent<BragBase>();
			BragManager.Instance.RegisterDailyQuestBrag(quick);
			FightUntilOver();
			// The number of turns must exceed the quick brag's 3 and stay under the patient brag's
			// 50. Only then do the two completion checks below follow from the turn count alone.
			Assert.InRange(DungeonFlow.Instance.CurrentTurn, 4, 49);
			Assert.False(quick.Completed);
			Assert.True(patient.Completed);
			// Both brags are deregistered, so the manager keeps neither of them after this fight.
			BragManager.Instance.DeregisterDailyQuestBrag(quick);
			BragManager.Instance.DeregisterDailyQuestBrag(patient);
		}

		[Fact]
		public void PlayedCardsChargeTheirNotchesThenStrikeShieldAndHeal()
		{
			// A deck of two cards stays whole in the hand (a larger one gives up a slot to the limit break and
			// draws at random): the strike and the mend, then in a second fight the guard and the strike.
			EnterMeadow(false, deck: new[] { "start-1", "start-4" });
			HealthComponent grunt = Grunt.GetComponent<HealthComponent>(), hero = Hero.GetComponent<HealthComponent>();
			int gruntHealth = grunt.CurrentHealth;

			PlayCard(Hero, "card-strike", Grunt);
			Assert.Equal("card-strike", Hero.CardInPlay.Id);
			// The strike takes 2 notches to charge, and it is in play as soon as PlayCard returns.
			Assert.Equal(2, (int)Hero.NotchCharge.ChargeCounter.EndValue);
			Map.Until(() => grunt.CurrentHealth < gruntHealth, "the strike landing");
			// Two hits of 6, each raised by half by the novice's grit.
			Assert.Equal(gruntHealth - 18, grunt.CurrentHealth);
			Card strike = Hero.CardInPlay;
			Map.Until(() => Hero.CardInPlay == null, "the strike finishing");
			// The played strike does not return to the hand after it finishes.
			Assert.DoesNotContain(strike, Hand(Hero));

			// The test waits until the grunt's bash has hurt the hero, so the mend's healing can
			// be seen. The result is capped at 100: from 80 it rises to 94, from 90 only to 100.
			Map.Until(() => hero.CurrentHealth < 100, "the grunt's bash");
			int hurt = hero.CurrentHealth;
			PlayCard(Hero, "card-mend", Hero);
			Map.Until(() => hero.CurrentHealth > hurt, "the mend");
			Assert.Equal(Math.Min(100, hurt + 14), hero.CurrentHealth);

			// Passing a deck again restarts the game through OpenMeadow before this second fight.
			// The hero's health component therefore has to be fetched again from the new
			// combatant.
			EnterMeadow(false, deck: new[] { "start-1", "start-3" });
			hero = Hero.GetComponent<HealthComponent>();
			PlayCard(Hero, "card-guard", Hero);
			Map.Until(() => Hero.GetActiveEffectsOfType<Shield>().Count == 1, "the guard's shield");
			Shield shield = Hero.GetActiveEffectsOfType<Shield>().Single();
			int guarded = hero.CurrentHealth, shieldHealth = shield.CurrentHealth;
			Assert.True(shieldHealth > 0);
			PlayCard(Hero, "card-strike", Grunt);
			// The shield may be used up and destroyed by the bash, which counts the same as its
			// health dropping. The hero's unchanged health shows the shield took the blow.
			Map.Until(() => shield == null || shield.CurrentHealth < shieldHealth, "the bash on the shield");
			Assert.Equal(guarded, hero.CurrentHealth);
		}

		[Fact]
		public void WinningShowsTheStarsAndRewardsGivesThemOnTheServerAndGoesBackToTheMeadow()
		{
			EnterMeadow(true);
			// Gold is read before the fight. The grunt's 5 reach the server during the fight, and
			// the dungeon's further 25 arrive only after returning to the map, for a total of 30.
			int gold = Stored.Int("gold");
			FightUntilOver();
			Map.Until(() => Stored.Int("gold") == gold + 5, "the grunt's gold on the server");
			Assert.StartsWith("clicked", Commands.Execute("click tapToExit"));
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the results");
			Assert.Equal("FightFinished", Map.State(DungeonFlow.Instance));
			Assert.True(DungeonFlow.Instance.Success);
			Assert.True(Battle.completionUI.victoryLogo.activeSelf);
			Assert.Contains("(1/1)", Commands.Execute("texts completionUI"));
			// On the results screen the client already counts all 30 (5 from the grunt, 25 from
			// the dungeon) above the 500 the player holds at this start.
			Assert.Equal(5 + 25, Session.Instance.Player.Gold - 500);

			Assert.StartsWith("clicked", Commands.Execute("click completionUI/ok"));
			// The reward list shows the 30 gold as "x30".
			Assert.Contains("x30", Commands.Execute("texts rewardCollection"));
			Map.Until(() => Battle.completionUI.BackToMapButton.gameObject.activeInHierarchy, "the way back");
			Assert.StartsWith("clicked", Commands.Execute("click BackToMapButton"));
			Map.Until(() => Map.Loaded() && Map.State(Screen) == "ShowLocation", "the meadow screen again");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
			Map.Until(() => Stored.Int("gold") == gold + 30, "the dungeon's gold on the server");
			Assert.Contains("dng-meadow-1", Stored.List("completedDungeons").Select(x => (string)x));
			// The fighting hero's 100 experience is kept as the client counted it (the 100 to the next level).
			Assert.Equal(1, Session.Instance.Player.Archetypes[0].Level);
			Assert.Equal(0, Session.Instance.Player.Archetypes[0].Experience);
			Assert.Equal(0, (int)Stored.Archetype("arch-novice")["experience"]);
			Assert.Equal(1, (int)Stored.Archetype("arch-novice")["level"]);
			// The stars the client records for the stage must match the server's entry for
			// dng-meadow-1.
			Assert.Equal(Session.Instance.Player.GetDungeonStars(Screen.Dungeon), (int)Stored.Map("dungeonStars")["dng-meadow-1"]);
			Assert.True(Session.Instance.Player.HasOneStarredDungeon(Screen.Dungeon, DungeonBase.EDungeonDifficulty.NORMAL));
			Map.Until(() => Stored.OpenDungeon == null, "the server closing the entry");
		}

		[Fact]
		public void LosingShowsTheDefeatClosesTheEntryAndReturnsToTheMap()
		{
			// The hills' stage holds a grunt far above a new hero's level.
			EnterMeadow(true, "seq-hills");
			FightUntilOver();
			// The grunt is still alive, and faction 0, the player's side, has lost.
			Assert.NotNull(Grunt);
			Assert.True(Battle.HasFactionLost(0));
			Assert.StartsWith("clicked", Commands.Execute("click tapToExit"));
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the results");
			Assert.False(DungeonFlow.Instance.Success);
			Assert.True(Battle.completionUI.lossLogo.activeSelf);
			Map.Until(() => Stored.OpenDungeon == null, "the server closing the entry");
			Assert.DoesNotContain("dng-hills-1", Stored.List("completedDungeons").Select(x => (string)x));

			// Clicks through at most five screens. It clicks ok until the back button shows, then
			// clicks back. The loop stops early once the fight object is destroyed, which Unity's
			// object truth test reports as false.
			for (int i = 0; i < 5 && Battle; i++)
			{
				Commands.Execute(Battle.completionUI.BackToMapButton.gameObject.activeInHierarchy ? "click BackToMapButton" : "click completionUI/ok");
				Commands.Pace(20);
			}
			Map.Until(Map.Loaded, "the map");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
		}

		[Fact]
		public void AMultiRaidOfThreeClearsAThreeStarredStageThreeTimesWithAKeyEachAndPaysTheirRewards()
		{
			Map.Boot();
			// Stars the player won on the meadow's stage before.
			Session.Instance.Player.AddDungeonStars(DungeonManager.Instance.dungeonSequences[0].dungeons[0], 7);
			TapThePlace("seq-meadow");
			Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/normalButton"));
			Assert.StartsWith("clicked", Commands.Execute("click CampaignDungeonInfo(Clone)"));
			Map.Until(() => (int?)Stored.Map("dungeonStars")["dng-meadow-1"] == 7, "the stars on the server");
			// Keys, gold and stamina are read after the stars are stored and before the raid, so
			// each can be checked for its threefold change.
			int keys = Stored.Int("raidKeys"), gold = Stored.Int("gold"), stamina = Stored.Int("stamina");

			Assert.StartsWith("clicked", Commands.Execute("click dungeonsUI/ui/multiRaidButton"));
			MultiRaidBattleUI raid = UnityEngine.Object.FindObjectOfType<MultiRaidBattleUI>();
			Assert.True(raid != null);
			Commands.Pace(1);
			// Two plus clicks raise the amount to 3, as the check on the amount label confirms.
			for (int i = 0; i < 2; i++)
				Assert.StartsWith("clicked", Commands.Execute("click plusButton"));
			Commands.Pace(1);
			Assert.Equal("3", raid.amountSelected.text);
			Assert.StartsWith("clicked", Commands.Execute("click raidButton"));
			// Three raids at 30 gold each make 90. The raids take longer, so the wait's limit is
			// raised to 2000. Each raid also uses one key and one stamina.
			Map.Until(() => Stored.Int("gold") == gold + 90, "the three raids' gold on the server", 2000);
			Assert.Equal(keys - 3, Stored.Int("raidKeys"));
			Assert.Equal(stamina - 3, Stored.Int("stamina"));
			Assert.Equal(keys - 3, Session.Instance.Player.RaidKeys);
			Assert.Equal(gold + 90, Session.Instance.Player.Gold);
			// A multi-raid resolves without building a fight scene, so no fight singleton exists.
			Assert.True(BattleGame.Instance == null);
			Map.Until(() => UnityEngine.Object.FindObjectOfType<RaidRewardsReceivedUI>() != null, "the raid's rewards");
			Assert.Contains("x30", Commands.Execute("texts ownRewardCollection"));
		}

		[Fact]
		public void InAnArenaFightTheCrescendoRaisesBothSidesAttackAsTurnsPass()
		{
			// A player past the arena's fame lock starts the game again, and a rival waits in the arena.
			Map.Boot();
			lock (Boot.Server.Gate)
			{
				// Fame level 12 and a name are written on the server. A restart follows, so the
				// client starts with them.
				Stored.Profile["fameLevel"] = 12;
				Stored.Profile["name"] = "Hero";
			}
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map");
			lock (Boot.Server.Gate)
				Boot.Server.Store.NewPlayer("device-" + Guid.NewGuid().ToString("N"), "Rival");
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
			Map.Until(() => Map.State(ArenaUI.Instance) == "MainInfo", "the arena");
			Tap(ArenaUI.Instance.mainUIBattleButton);
			Map.Until(() => Map.State(ArenaUI.Instance) == "SelectOpponent", "the opponents");
			Tap(ArenaUI.Instance.opponentList.GetComponentsInChildren<ArenaOpponentUI>().First().battleButton);
			// Tapping the first hero in the collection list puts it in the arena team before the
			// fight is started.
			Tap(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Tap(ArenaUI.Instance.battleButton);
			Map.Until(() => Battle != null && Hero != null && Grunt != null && Rounds.IsPlayingRound(), "the arena fight");
			// Auto-play is switched on once the first round is playing, so the fight runs through
			// its turns by itself.
			Battle.ToggleAIControl();

			Assert.Equal(DungeonFlow.EGameMode.Arena, DungeonFlow.Instance.GameMode);
			Assert.Equal("battle-abl-crescendo", Hero.CrescendoAbility.Id);
			// The crescendo adds nothing at first. From the second turn both sides carry 10
			// percent, giving a factor of 1.1 (compared to three decimals), and by the fourth turn
			// 20 percent.
			Assert.Equal(0f, Hero.CrescendoBuff.PercentageValue);
			Map.Until(() => Battle.BattleCrescendoUI.activeSelf, "the crescendo's meter");
			Map.Until(() => DungeonFlow.Instance.CurrentTurn >= 2, "the second turn");
			BattleCrescendoUI meter = Battle.BattleCrescendoUI.GetComponent<BattleCrescendoUI>();
			Assert.True(meter.TurnsContainer.activeSelf && meter.TurnsText.text != "" && meter.Text.text != "");
			Assert.Equal(10f, Hero.CrescendoBuff.PercentageValue);
			Assert.Equal(10f, Grunt.CrescendoBuff.PercentageValue);
			Assert.Equal(1.1f, Hero.CrescendoBuff.Factor, 3);
			Map.Until(() => DungeonFlow.Instance.CurrentTurn >= 4, "the fourth turn");
			Assert.Equal(20f, Hero.CrescendoBuff.PercentageValue);
		}

		static void Tap(Component button)
		{
			// Runs the click handlers straight on the button's object through the current event
			// system, with no pointer hit test. A pace then lets the click take effect.
			UnityEngine.EventSystems.ExecuteEvents.Execute(button.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
			Commands.Pace(1);
		}

		[Fact]
		public void InTheFightTheSpeedAndAutoPlayToggleAndQuittingLeavesTheDungeon()
		{
			EnterMeadow(false);
			Battle.ToggleGameSpeed();
			// Toggling once from the normal speed gives double speed and stores 2 under
			// CampaignSpeed. This key is separate from CampaignAutoPlaySpeed, which EnterMeadow
			// set.
			Assert.Equal(2f, Battle.GameSpeed);
			Assert.Equal(2, PlayerPrefs.GetInt("CampaignSpeed"));
			Battle.ToggleAIControl();
			Assert.NotNull(Hero.GetComponent<CombatantAI>());
			// Turning on AI control adds the AI component to the hero and stores 1 under
			// AutoBattleCampaign.
			Assert.Equal(1, PlayerPrefs.GetInt("AutoBattleCampaign"));

			Map.Until(() => Rounds.IsPlayingRound(), "the round (quitting is allowed only while one plays)");
			// Sends Activate to the settings state machine, and after two paces its quitDungeon
			// button is clicked.
			Settings.Instance.SM.SendEvent("Activate");
			Commands.Pace(2);
			Assert.StartsWith("clicked", Commands.Execute("click quitDungeon"));
			Map.Until(Map.Loaded, "the map");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
			// Quitting leaves the flow idle and clears the open dungeon entry on the server.
			Assert.Null(Stored.OpenDungeon);
		}
	}
}
