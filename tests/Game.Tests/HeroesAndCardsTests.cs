using System;
using System.Linq;
using PlayerState = GameServer.PlayerState;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	// Heroes and cards: deck editing, card details, upgrade, evolution, fusion, crafting, hiring, training, talents.
	public class HeroesAndCardsTests
	{
		readonly ITestOutputHelper output;
		public HeroesAndCardsTests(ITestOutputHelper output) { this.output = output; }

		static PlayerState Stored => Host.Boot.Server.Store.Get(Session.Instance.PlayerId);
		static Player Player => Session.Instance.Player;

		static JObject NewCard(string configId, string id, int level = 0, int experience = 0)
		{
			return new JObject { ["configId"] = configId, ["id"] = id, ["level"] = level, ["experience"] = experience, ["evolutionLevel"] = 0, ["addedTime"] = 0,
				["isNew"] = false, ["perkProbabilitiesIncrease"] = new JObject(), ["numCardsUsedForPerkUpgrade"] = new JObject() };
		}

		// A new device boots to the map; its stored profile gets what the test needs and the game starts again with it.
		static void BootWith(Action<PlayerState> change)
		{
			Map.Boot();
			change(Stored);
			Engine.Reset();
			Host.Boot.Start();
			Map.Until(Map.Loaded, "the map after the restart");
			Commands.Pace(30);
		}

		static void Click(string path)
		{
			string result = Commands.Execute("click " + path);
			Assert.StartsWith("clicked", result);
		}

		static void Click(Component c)
		{
			c.GetComponent<Button>().onClick.Invoke();
			Commands.Pace(2);
		}

		static bool Sent(string cmd) => false;

		[Fact]
		public void PuttingACollectionCardIntoTheDeckSwapsItOnTheServer()
		{
			BootWith(p => p.List("cards").Add(NewCard("card-cleave", "c-cleave")));
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Click("HeroManagementUI/cardsButton");
			Assert.Equal("CardManagement", Map.State(HeroManagementUI.Instance));
			DeckManagementUI deck = HeroManagementUI.Instance.deckManagement;
			CardButtonNew cleave = deck.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>().Single(b => b.Card.PersistenceId == "c-cleave");
			Click(cleave);
			CardDetails details = deck.cardDetailsPosition.GetComponentInChildren<CardDetails>();
			Click(details.useButton);
			Assert.Equal("DeckEditing", deck.SM.CurrentState);
			CardButtonSmall strike = deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().First(b => b.Card.PersistenceId == "start-2");
			Click(strike);
			Assert.Equal("Active", deck.SM.CurrentState);
			Map.Until(() => (string)Stored.Archetype("arch-novice")["decks"][0][1] == "c-cleave", "the server's deck to hold the cleave card");
			Assert.Contains(Player.Archetypes[0].Decks[0], c => c.PersistenceId == "c-cleave");
		}

		// Opens the hero screen's deck management (tavern, then the cards tab).
		static DeckManagementUI OpenDeckManagement()
		{
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Click("HeroManagementUI/cardsButton");
			Assert.Equal("CardManagement", Map.State(HeroManagementUI.Instance));
			return HeroManagementUI.Instance.deckManagement;
		}

		static CardDetails TapDeckCard(DeckManagementUI deck, string id)
		{
			Click(deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().First(b => b.Card.PersistenceId == id));
			return deck.cardDetailsPosition.GetComponentInChildren<CardDetails>();
		}

		[Fact]
		public void TappingADeckCardShowsItsDetailsWithUpgradeButNoUseButton()
		{
			Map.Boot();
			CardDetails details = TapDeckCard(OpenDeckManagement(), "start-3");
			Assert.Equal("card-guard", details.Card.Id);
			Assert.Equal("CARD_GUARD".Localise(), details.detailsElements.cardName.text);
			Assert.Equal("0/4", details.detailsElements.evolutionLevel.text);
			Assert.False(details.useButton.gameObject.activeSelf);
			Assert.True(details.upgradeButton.gameObject.activeSelf);
			Assert.Equal("CM_UPGRADE".Localise(), details.upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
		}

		[Fact]
		public void FeedingTwoBoostersToACardLevelsItUpAndTheServerChargesTheFeedingCost()
		{
			BootWith(p => p.Map("feederCards")["feeder-boost"] = 2);
			CardDetails details = TapDeckCard(OpenDeckManagement(), "start-1");
			Click(details.upgradeButton);
			Assert.Equal("CardUpgrade", Map.State(HeroManagementUI.Instance));
			CardUpgradeUI upgrade = HeroManagementUI.Instance.cardUpgrade;
			Click(upgrade.collection.GetComponentInChildren<FeederCardButton>());
			Click(upgrade.collection.GetComponentInChildren<FeederCardButton>());
			Assert.Equal("+120", upgrade.experienceGain.text);
			Assert.Equal("80", upgrade.goldCost.text);
			Click(upgrade.upgradeButton);
			Card strike = Player.Collection.Single(c => c.PersistenceId == "start-1");
			Map.Until(() => strike.Level == 1, "the upgrade's answer");
			Assert.Equal(20, strike.Experience);
			Assert.Empty(Player.FeederCards);
			Assert.Equal(420, Player.Gold);
			Assert.Equal(1, (int)Stored.Profile["cards"][0]["level"]);
			Assert.Equal(20, (int)Stored.Profile["cards"][0]["experience"]);
			Assert.Equal(0, (int)Stored.Map("feederCards")["feeder-boost"]);
			Assert.Equal(420, Stored.Int("gold"));
		}

		[Fact]
		public void AMaxedCardEvolvesForGoldAndMaterials()
		{
			BootWith(p =>
			{
				p.Profile["cards"][0]["level"] = 9;
				p.Profile["cards"][0]["experience"] = 550;
				p.Map("craftingMaterials")["mat-evo-uncommon"] = 2;
			});
			CardDetails details = TapDeckCard(OpenDeckManagement(), "start-1");
			Assert.Equal("CM_EVOLVE".Localise(), details.upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			Click(details.upgradeButton);
			Assert.Equal("Details", Map.State(EvolutionUI.Instance));
			Assert.Equal("100", EvolutionUI.Instance.evolveCost.text);
			EvolutionUI.Instance.Evolve();
			Map.Until(() => Map.State(EvolutionUI.Instance) == "Results", "the evolution's answer");
			Card strike = Player.Collection.Single(c => c.PersistenceId == "start-1");
			Assert.Equal(1, strike.EvolutionLevel);
			Assert.Equal(0, strike.Level);
			Assert.Equal(400, Player.Gold);
			Assert.Equal(0, Player.GetCraftingMaterial(ConfigResourceManager.Instance.GetResource<CraftingMaterial>("mat-evo-uncommon")));
			JObject stored = (JObject)Stored.Profile["cards"][0];
			Assert.Equal(1, (int)stored["evolutionLevel"]);
			Assert.Equal(0, (int)stored["level"]);
			Assert.Equal(0, (int)Stored.Map("craftingMaterials")["mat-evo-uncommon"]);
			Assert.Equal(400, Stored.Int("gold"));
		}
	}
}
