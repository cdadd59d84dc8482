using System;
using System.Linq;
using PlayerState = GameServer.PlayerState;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	// Heroes and cards: deck editing, card details, upgrade, evolution, fusion, crafting, hiring, training, talents.
	public class HeroesAndCardsTests
	{
		static PlayerState Stored => Host.Boot.Server.Store.Get(Session.Instance.PlayerId);
		static Player Player => Session.Instance.Player;

		static JObject NewCard(string configId, string id)
		{
			return new JObject { ["configId"] = configId, ["id"] = id, ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = 0, ["addedTime"] = 0,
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
			Assert.True(c.gameObject.activeInHierarchy, c.name + " is not on screen");
			c.GetComponent<Button>().onClick.Invoke();
			Commands.Pace(2);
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
		public void PuttingACollectionCardIntoTheDeckSwapsItOnTheServer()
		{
			BootWith(p => p.List("cards").Add(NewCard("card-cleave", "c-cleave")));
			DeckManagementUI deck = OpenDeckManagement();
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

		[Fact]
		public void TheDeckSlotButtonsChooseTheDeckShown()
		{
			BootWith(p => ((JArray)p.Archetype("arch-novice")["decks"]).Add(new JArray("start-3")));
			DeckManagementUI deck = OpenDeckManagement();
			Click("cardDecksContainer/Deck1");
			Assert.Equal(1, HeroManagementUI.Instance.SelectedDeck);
			Assert.Equal(new[] { "start-3" }, deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().Select(b => b.Card.PersistenceId));
			Click("cardDecksContainer/Deck0");
			Assert.Equal(4, deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().Length);
		}

		[Fact]
		public void TheTavernsHireScreenListsTheHeroesNotYetHired()
		{
			Map.Boot();
			Assert.StartsWith("tapped", Commands.Execute("tap HeroHire"));
			Assert.Equal("HireScreen", Map.State(TavernUI.Instance));
			HeroCollectionItem hero = Assert.Single(TavernUI.Instance.archetypesList.GetComponentsInChildren<HeroCollectionItem>());
			Assert.Equal("arch-ranger", hero.Archetype.Id);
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
			Click("EvolutionUI/evolveButton");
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

		[Fact]
		public void TheEvolutionScreenCraftsTheMissingMaterialFromLowerOnes()
		{
			BootWith(p =>
			{
				p.Profile["cards"][0]["level"] = 9;
				p.Profile["cards"][0]["experience"] = 550;
				p.Map("craftingMaterials")["mat-evo-common"] = 7;
			});
			Click(TapDeckCard(OpenDeckManagement(), "start-1").upgradeButton);
			Click(EvolutionUI.Instance.materialRequirements.GetComponentInChildren<EvolutionMaterialUI>().craftButton);
			MaterialCraftingUI crafting = MaterialCraftingUI.Instance;
			Assert.True(crafting.IsOpen());
			Assert.Equal("2", crafting.amountText.text);
			Assert.Equal("40", crafting.costText.text);
			Click(crafting.craftButton);
			CraftingMaterial uncommon = ConfigResourceManager.Instance.GetResource<CraftingMaterial>("mat-evo-uncommon");
			Map.Until(() => Player.GetCraftingMaterial(uncommon) == 2, "the crafting's answer");
			Assert.Equal(1, Player.GetCraftingMaterial(ConfigResourceManager.Instance.GetResource<CraftingMaterial>("mat-evo-common")));
			Assert.Equal(460, Player.Gold);
			Assert.Equal(2, (int)Stored.Map("craftingMaterials")["mat-evo-uncommon"]);
			Assert.Equal(1, (int)Stored.Map("craftingMaterials")["mat-evo-common"]);
			Assert.Equal(460, Stored.Int("gold"));
		}

		[Fact]
		public void DuplicatesOfAPerkCardFuseIntoItsPerkUntilMaxedThenTheNextIsRecycled()
		{
			BootWith(p =>
			{
				JObject card = NewCard("card-cleave", "c-1");
				card["numCardsUsedForPerkUpgrade"]["perk-cleave-crit"] = 2;
				p.List("cards").Add(card);
				p.List("cards").Add(NewCard("card-cleave", "c-2"));
				p.List("cards").Add(NewCard("card-cleave", "c-3"));
			});
			CardFusionUI fusion = CardFusionUI.Instance;
			Assert.Equal(2, Player.Duplicates.Count);
			Map.Until(() => Map.State(fusion) == "Fusion", "the fusion screen to open on the map");
			PerkSlotInfo slot = fusion.perkSlots.GetComponentInChildren<PerkSlotInfo>();
			Click(slot.perkButton.GetComponent<Button>());
			Card cleave = Player.Collection.Single(c => c.PersistenceId == "c-1");
			Map.Until(() => Player.Duplicates.Count == 1, "the fusion's answer");
			Assert.Equal(30f, cleave.perkSlots[0].CurrentProbability, 1);
			Assert.Equal(3, (int)Stored.Profile["cards"].Single(c => (string)c["id"] == "c-1")["numCardsUsedForPerkUpgrade"]["perk-cleave-crit"]);
			Map.Until(() => Map.State(fusion) == "Recycle", "the maxed card's next duplicate to be offered for recycling");
			Click(fusion.tapToContinue);
			Map.Until(() => Player.Duplicates.Count == 0, "the recycling's answer");
			Assert.Equal(2, Player.FeederCards.Count);
			Assert.Equal(650, Player.Gold);
			Assert.Null(Stored.Profile["cards"].FirstOrDefault(c => (string)c["id"] == "c-3"));
			Assert.Equal(2, (int)Stored.Map("feederCards")["feeder-boost"]);
			Assert.Equal(4, (int)Stored.Map("craftingMaterials")["mat-evo-common"]);
			Assert.Equal(650, Stored.Int("gold"));
		}

		[Fact]
		public void HiringTheRangerInTheTavernPaysGoldAndGivesItsStartingDeck()
		{
			BootWith(p => p.Profile["gold"] = 1000);
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Click("HeroManagementUI/hireButton");
			HireHeroUI hire = HeroManagementUI.Instance.hireScreen;
			Assert.Equal("Active", hire.SM.CurrentState);
			HireArchetypeDialog ranger = hire.GetComponentsInChildren<HireArchetypeDialog>().Single();
			Assert.Equal("arch-ranger", ranger.Archetype.Id);
			Assert.Equal("750", ranger.cost.text);
			Click(ranger);
			Map.Until(() => hire.SM.CurrentState == "Confirm", "the hire confirmation");
			Click(hire.GetComponentsInChildren<HireArchetypeDialog>().Single(d => d != ranger).confirmButton);
			Map.Until(() => HeroManagementUI.Instance.Archetype.Id == "arch-ranger", "the hire's answer to show the ranger");
			Assert.Equal("Inactive", hire.SM.CurrentState);
			Assert.Equal(2, Player.Archetypes.Count);
			Assert.Equal(250, Player.Gold);
			Assert.Equal(250, Stored.Int("gold"));
			JArray deck = (JArray)Stored.Archetype("arch-ranger")["decks"][0];
			Assert.Equal(3, deck.Count);
			Assert.All(deck, id => Assert.NotNull(Stored.Profile["cards"].FirstOrDefault(c => (string)c["id"] == (string)id)));
		}

		[Fact]
		public void TrainingTheHeroBuysItsNextLevelAndATalentPoint()
		{
			Map.Boot();
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Map.Until(() => WorldMap.Instance.heroPreview.performer != null, "the hero's model in the tavern's preview");
			TrainArchetypeDialog train = HeroManagementUI.Instance.trainArchetype;
			Assert.Equal("50", train.gold.text);
			Click("HeroManagementUI/trainArchetype/trainButton");
			Archetype novice = Player.Archetypes[0];
			Map.Until(() => novice.Level == 1, "the training's answer");
			Assert.Equal(1, novice.SkillPoints);
			Assert.Equal(450, Player.Gold);
			Assert.Equal(string.Format("TAVERN_HERO_LEVEL".Localise(), 2, 11), train.heroLevel.text);
			JObject stored = Stored.Archetype("arch-novice");
			Assert.Equal(1, (int)stored["level"]);
			Assert.Equal(1, (int)stored["skillPoints"]);
			Assert.Equal(450, Stored.Int("gold"));
		}

		[Fact]
		public void ATalentPointAndRunesUpgradeTheRangersTalent()
		{
			BootWith(p =>
			{
				JObject ranger = (JObject)p.Archetype("arch-novice").DeepClone();
				ranger["id"] = "arch-ranger";
				ranger["skillPoints"] = 1;
				ranger["decks"] = new JArray(new JArray());
				p.List("archetypes").Add(ranger);
				p.Map("craftingMaterials")["mat-rune-common"] = 3;
			});
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Click(HeroManagementUI.Instance.heroList.GetComponentsInChildren<HeroCollectionItem>().Single(h => h.Archetype.Id == "arch-ranger").GetComponentInChildren<Button>());
			Click("HeroManagementUI/talentsButton");
			Assert.Equal("TalentTree", Map.State(HeroManagementUI.Instance));
			TalentTreeUI tree = HeroManagementUI.Instance.talentTree;
			Click(tree.content.GetComponentsInChildren<TalentTreeNodeUI>().Single().GetComponentInChildren<Button>());
			Assert.Equal("Upgrade", tree.SM.CurrentState);
			Assert.Equal("100", tree.upgradeUI.goldCost.text);
			Assert.Equal("2", tree.upgradeUI.materialCost.text);
			Click(tree.upgradeUI.upgradeButton);
			ArchetypeAbility focus = Player.Archetypes.Single(a => a.Id == "arch-ranger").Abilities.Single();
			Map.Until(() => focus.Level == 0, "the talent upgrade's answer");
			Assert.Equal(0, focus.Archetype.SkillPoints);
			Assert.Equal(1, focus.Archetype.SkillLevel);
			Assert.Equal(400, Player.Gold);
			JObject stored = Stored.Archetype("arch-ranger");
			Assert.Equal(0, (int)stored["abilityLevels"]["abl-ranger-focus"]);
			Assert.Equal(0, (int)stored["skillPoints"]);
			Assert.Equal(1, (int)Stored.Map("craftingMaterials")["mat-rune-common"]);
			Assert.Equal(400, Stored.Int("gold"));
		}

		[Fact]
		public void PickingAnUnlockedHeroFromTheMapNoticeAddsItForFree()
		{
			Map.Boot();
			Archetype ranger = ArchetypeManager.Instance.archetypes.Single(a => a.Id == "arch-ranger");
			// What the UnlockArchetypes onboarding step queues when it reaches the map.
			ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventNewArchetypesUnlocked(new System.Collections.Generic.List<Archetype> { ranger }));
			ProgressEvents.Instance.Show();
			Map.Until(() => ProgressEvents.Instance.CurrentEventUI != null, "the new heroes notice");
			NewArchetypesEventUI notice = ProgressEvents.Instance.CurrentEventUI.GetComponent<NewArchetypesEventUI>();
			Commands.Pace(2);
			Assert.Equal("NEW_HERO_UNLOCKED".Localise(), notice.bodyText.text);
			Click(notice.IconList.GetComponentInChildren<Button>());
			Map.Until(() => Player.Archetypes.Count == 2 && Stored.List("archetypes").Count == 2, "the ranger to be added");
			Assert.Equal(500, Player.Gold);
			Assert.Equal(500, Stored.Int("gold"));
			Assert.Equal(3, ((JArray)Stored.Archetype("arch-ranger")["decks"][0]).Count);
			Commands.Pace(2);
			Assert.True(ProgressEvents.Instance.CurrentEventUI == null, "the notice closes");
		}

		[Fact]
		public void ABoughtPackOpensAndRevealsTheCardsTheServerAddedOneTapEach()
		{
			Map.Boot();
			Click("MapHeaderUI/store");
			Map.Until(() => Commands.Find("ShopUI(Clone)/cardsTab") != null, "the shop");
			Click("ShopUI(Clone)/cardsTab");
			Map.Until(() => Commands.Find("CardPackButton(Clone)/buyGems") != null, "the card pack in the shop");
			Commands.Pace(2);
			Click("CardPackButton(Clone)/buyGems");
			CardOpeningUI opening = CardOpeningUI.Instance;
			Map.Until(() => Map.State(opening) == "OpenPack", "the pack");
			Click("CardOpeningUI(Clone)/CardPackImage");
			Assert.Equal("ShowCards", Map.State(opening));
			CardButtonNew[] cards = opening.CardLayout.GetComponentsInChildren<CardButtonNew>();
			Assert.Equal(new[] { "card-guard", "card-strike" }, cards.Select(c => c.Card.Id).OrderBy(x => x));
			Assert.True(opening.swipeToReveal.activeSelf);
			foreach (CardButtonNew card in cards)
				Click(card);
			Assert.True(opening.tapToContinue.activeSelf);
			Click("CardOpeningUI(Clone)/RevealHelper");
			Assert.Equal("Inactive", Map.State(opening));
			Map.Until(() => Commands.Find("CardPackButton(Clone)/buyGems") != null, "the shop again");
			Assert.Equal(2, Stored.List("cards").Count(c => (bool?)c["isNew"] == true));
		}

		// No live screen clears the badge (only the older CardManagement screen, which nothing opens): the card itself.
		[Fact]
		public void ACardSeenLosesItsNewBadgeOnTheServer()
		{
			BootWith(p => p.Profile["cards"][2]["isNew"] = true);
			Card guard = Player.Collection.Single(c => c.PersistenceId == "start-3");
			Assert.True(guard.IsNew);
			guard.IsNew = false;
			Map.Until(() => (bool)Stored.Profile["cards"][2]["isNew"] == false, "the server to mark the card as seen");
		}

		[Fact]
		public void TheTeamWindowsDeckButtonSwitchesTheHeroToItsNextDeck()
		{
			BootWith(p => ((JArray)p.Archetype("arch-novice")["decks"]).Add(new JArray("start-1", "start-3")));
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Campaign);
			Commands.Pace(30);
			WorldMap.Instance.dungeonSequenceLocations[0].OnClick();
			Commands.Pace(30);
			FrontEnd.Instance.dungeonsUI.Battle();
			Commands.Pace(10);
			NewHeroTeamItem item = FrontEnd.Instance.teamOrderWindow.GetComponentsInChildren<NewHeroTeamItem>().Single(i => i.Archetype != null);
			Assert.Equal("1", item.deckNumber.text);
			Click(item.EditDeckButton);
			Archetype novice = Player.Archetypes[0];
			Map.Until(() => novice.AttackDeckIndex == 1, "the deck switch's answer");
			Assert.Equal("2", item.deckNumber.text);
			Assert.Equal(1, (int)Stored.Archetype("arch-novice")["attackDeckIndex"]);
		}
	}
}
