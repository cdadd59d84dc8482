extern alias GameCode;
using System;
using System.Collections.Generic;
using System.Linq;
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
		static PlayerState Stored => Boot.Server.Store.Get(Session.Instance.PlayerId);
		static DungeonsUI Screen => FrontEnd.Instance.dungeonsUI;
		static BattleGame Battle => BattleGame.Instance;
		static SynchronizedGame Rounds => Battle.GameManager;
		static Combatant Hero => Battle.GetAllies(0).FirstOrDefault();
		static Combatant Grunt => Battle.GetEnemies(0).FirstOrDefault();

		// The player taps the campaign building, then the meadow on the campaign map.
		static void OpenMeadow()
		{
			Map.Boot();
			UnityEngine.Random.InitState(3);
			Assert.StartsWith("tapped", Commands.Execute("tap Campaign"));
			Commands.Pace(10);
			Assert.StartsWith("tapped", Commands.Execute("tap seq-meadow"));
			Map.Until(() => Map.State(Screen) == "ShowLocation", "the meadow screen");
		}

		// Picks the team, then enters the fight; the game scene is up once both teams stand.
		static void EnterMeadow(bool autoPlay)
		{
			OpenMeadow();
			// The player set the auto-played fights to the fastest speed before.
			PlayerPrefs.SetInt("CampaignAutoPlaySpeed", 3);
			Screen.Battle();
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			if (autoPlay)
				Screen.OnTapAutoBattle();
			Screen.Battle();
			Map.Until(() => Battle != null && Hero != null && Grunt != null && Map.State(DungeonFlow.Instance) == "Room", "the fight");
		}

		static void FightUntilOver(Action eachFrame = null, int maxFrames = 1200)
		{
			Map.Until(() => { eachFrame?.Invoke(); return Battle.tapToExit.activeSelf; }, "the end of the fight", maxFrames);
		}

		static List<Card> Hand(Combatant c) => c.GetComponentsInChildren<Card>().Where(x => x.CurrentState == Card.ECardState.Inactive && !x.LimitBreak).ToList();

		// As a card dragged onto a target: the target is set and the owner uses the card.
		static void PlayCard(Combatant owner, string card, Combatant target)
		{
			Map.Until(() => Battle.IsCombatantReadyToPlayCard(owner), owner.name + "'s turn to play");
			Card c = Hand(owner).First(x => x.Id == card);
			owner.TargetCombatant = target;
			owner.SendMessage("UseCard", c);
			Battle.TimeLineUI.FinalisePreview(owner);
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

			Screen.OpenEliteDungeons();
			Assert.Equal(DungeonBase.EDungeonDifficulty.NORMAL, DungeonFlow.Instance.Difficulty);
			Map.Until(() => Commands.Execute("texts MessageBox").Contains("DC_ELITE_LOCKED") || Commands.Execute("texts MessageBox").Contains("Elite"), "the elite lock message", 60);
		}

		[Fact]
		public void TheTeamWindowTakesTheSavedTeamAndEnteringPaysTheStaminaAndLoadsTheFight()
		{
			OpenMeadow();
			int stamina = Stored.Int("stamina");
			Screen.Battle();
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			Assert.Equal("arch-novice", FrontEnd.Instance.teamOrderWindow.SelectedTeam.Single().Archetype.Id);
			Commands.Pace(1);
			Assert.Equal("1", Screen.battleButtonstamina.text);

			Screen.Battle();
			Map.Until(() => Battle != null && Hero != null && Map.State(DungeonFlow.Instance) == "Room", "the fight");
			Map.Until(() => Stored.Int("stamina") == stamina - 1, "the server taking the stamina");
			Assert.Equal(DungeonFlow.EGameMode.Campaign, DungeonFlow.Instance.GameMode);
			Assert.Equal("seq-meadow", (string)Stored.OpenDungeon["dungeon_sequence"]);
			Assert.Equal("enemy-grunt", Grunt.Id);
			Assert.Equal(100, Hero.GetComponent<HealthComponent>().MaxHealth);
			Assert.Null(Hero.GetComponent<CombatantAI>());
		}

		[Fact]
		public void OnAutoPlayBothSidesChooseCardsChargeThemAndActInTurnsUntilTheGruntFalls()
		{
			EnterMeadow(true);
			Assert.NotNull(Hero.GetComponent<CombatantAI>());
			Assert.NotNull(Grunt.GetComponent<CombatantAI>());
			HashSet<SynchronizedGame.State> states = new HashSet<SynchronizedGame.State>();
			HashSet<string> heroCards = new HashSet<string>(), gruntCards = new HashSet<string>();
			int maxNotches = 0;
			FightUntilOver(() =>
			{
				states.Add(Rounds.CurrentState);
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
			Assert.Equal(new[] { "card-grunt-bash" }, gruntCards);
			Assert.InRange(maxNotches, 1, 2);
			Assert.True(DungeonFlow.Instance.CurrentTurn > 0);
			Assert.Null(Grunt);
			Assert.True(Hero.GetComponent<HealthComponent>().CurrentHealth < 100);
		}

		[Fact]
		public void PlayedCardsChargeTheirNotchesThenStrikeShieldAndHeal()
		{
			EnterMeadow(false);
			HealthComponent grunt = Grunt.GetComponent<HealthComponent>(), hero = Hero.GetComponent<HealthComponent>();
			int gruntHealth = grunt.CurrentHealth;

			PlayCard(Hero, "card-strike", Grunt);
			Assert.Equal("card-strike", Hero.CardInPlay.Id);
			Assert.Equal(2, (int)Hero.NotchCharge.ChargeCounter.EndValue);
			Map.Until(() => grunt.CurrentHealth < gruntHealth, "the strike landing");
			Assert.Equal(gruntHealth - 12, grunt.CurrentHealth);
			Card strike = Hero.CardInPlay;
			Map.Until(() => Hero.CardInPlay == null, "the strike finishing");
			Assert.DoesNotContain(strike, Hand(Hero));

			Map.Until(() => hero.CurrentHealth < 100, "the grunt's bash");
			int hurt = hero.CurrentHealth;
			PlayCard(Hero, "card-mend", Hero);
			Map.Until(() => hero.CurrentHealth > hurt, "the mend");
			Assert.Equal(Math.Min(100, hurt + 14), hero.CurrentHealth);
		}

		[Fact]
		public void WinningShowsTheStarsAndRewardsGivesThemOnTheServerAndGoesBackToTheMeadow()
		{
			EnterMeadow(true);
			int gold = Stored.Int("gold");
			FightUntilOver();
			Map.Until(() => Stored.Int("gold") == gold + 5, "the grunt's gold on the server");
			Assert.StartsWith("clicked", Commands.Execute("click tapToExit"));
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the results");
			Assert.Equal("FightFinished", Map.State(DungeonFlow.Instance));
			Assert.True(DungeonFlow.Instance.Success);
			Assert.True(Battle.completionUI.victoryLogo.activeSelf);
			Assert.Contains("(1/1)", Commands.Execute("texts completionUI"));
			Assert.Equal(5 + 25, Session.Instance.Player.Gold - 500);

			Assert.StartsWith("clicked", Commands.Execute("click completionUI/ok"));
			Assert.Contains("x30", Commands.Execute("texts rewardCollection"));
			Map.Until(() => Battle.completionUI.BackToMapButton.gameObject.activeInHierarchy, "the way back");
			Assert.StartsWith("clicked", Commands.Execute("click BackToMapButton"));
			Map.Until(() => Map.Loaded() && Map.State(Screen) == "ShowLocation", "the meadow screen again");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
			Map.Until(() => Stored.Int("gold") == gold + 30, "the dungeon's gold on the server");
			Assert.Contains("dng-meadow-1", Stored.List("completedDungeons").Select(x => (string)x));
			Assert.Equal(Session.Instance.Player.GetDungeonStars(Screen.Dungeon), (int)Stored.Map("dungeonStars")["dng-meadow-1"]);
			Assert.True(Session.Instance.Player.HasOneStarredDungeon(Screen.Dungeon, DungeonBase.EDungeonDifficulty.NORMAL));
			Map.Until(() => Stored.OpenDungeon == null, "the server closing the entry");
		}

		[Fact]
		public void LosingShowsTheDefeatClosesTheEntryAndReturnsToTheMap()
		{
			EnterMeadow(true);
			// A hero at death's door (one hit point at most) against a grunt that will not fall.
			Hero.GetComponent<HealthComponent>().MaxHealth = 1;
			Hero.GetComponent<HealthComponent>().SetHealth(1, true);
			Grunt.GetComponent<HealthComponent>().MaxHealth = 1000;
			Grunt.GetComponent<HealthComponent>().SetHealth(1000, true);
			FightUntilOver();
			Assert.NotNull(Grunt);
			Assert.True(Battle.HasFactionLost(0));
			Assert.StartsWith("clicked", Commands.Execute("click tapToExit"));
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the results");
			Assert.False(DungeonFlow.Instance.Success);
			Assert.True(Battle.completionUI.lossLogo.activeSelf);
			Map.Until(() => Stored.OpenDungeon == null, "the server closing the entry");
			Assert.DoesNotContain("dng-meadow-1", Stored.List("completedDungeons").Select(x => (string)x));

			for (int i = 0; i < 5 && Battle; i++)
			{
				Commands.Execute(Battle.completionUI.BackToMapButton.gameObject.activeInHierarchy ? "click BackToMapButton" : "click completionUI/ok");
				Commands.Pace(20);
			}
			Map.Until(Map.Loaded, "the map");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
		}

		[Fact]
		public void InTheFightTheSpeedAndAutoPlayToggleAndQuittingLeavesTheDungeon()
		{
			EnterMeadow(false);
			Battle.ToggleGameSpeed();
			Assert.Equal(2f, Battle.GameSpeed);
			Assert.Equal(2, PlayerPrefs.GetInt("CampaignSpeed"));
			Battle.ToggleAIControl();
			Assert.NotNull(Hero.GetComponent<CombatantAI>());
			Assert.Equal(1, PlayerPrefs.GetInt("AutoBattleCampaign"));

			Map.Until(() => Rounds.IsPlayingRound(), "the round (quitting is allowed only while one plays)");
			Settings.Instance.SM.SendEvent("Activate");
			Commands.Pace(2);
			Assert.StartsWith("clicked", Commands.Execute("click quitDungeon"));
			Map.Until(Map.Loaded, "the map");
			Assert.Equal("Idle", Map.State(DungeonFlow.Instance));
			Assert.Null(Stored.OpenDungeon);
		}
	}
}
