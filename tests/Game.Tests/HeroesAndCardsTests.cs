/*
 * Drives the hero and card screens end to end through the running client and checks each result
 * twice: on the client's Player model and in the server's stored PlayerState for the same player
 * id. Each test boots a new device with Map.Boot, or uses BootWith to edit the stored profile and
 * restart so the client loads the edited data. Screens are reached by command taps, path clicks or
 * a button's listeners invoked directly. Server answers arrive later, so each test waits for a
 * model value with Map.Until before asserting. The gold figures trace back to a start of 500; for
 * example, the 80 feeding cost leaves 420.
 */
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
		/// <summary>
		/// Looks up the server's stored state for the session's current player on every access, so
		/// it is only usable after a boot has logged in.
		/// </summary>
		static PlayerState Stored => Host.Boot.Server.Store.Get(Session.Instance.PlayerId);
		/// <summary>
		/// The client-side model of the same player; tests compare it with Stored to confirm that
		/// client and server agree.
		/// </summary>
		static Player Player => Session.Instance.Player;

		// A new device boots to the map; its stored profile gets what the test needs and the game starts again with it.
		static void BootWith(Action<PlayerState> change)
		{
			Map.Boot();
			// The edit runs while holding Host.Boot.Server.Gate, so it cannot interleave with any
			// other code that locks the same object.
			lock (Host.Boot.Server.Gate)
				change(Stored);
			// Closing and starting again makes the client come up from the edited profile rather
			// than the state the first boot loaded.
			Map.Close();
			Host.Boot.Start();
			Map.Until(Map.Loaded, "the map after the restart");
			Commands.Pace(30);
		}

		static void Click(string path)
		{
			// Clicks by scene path through the command interface; the answer must start with
			// "clicked", so a missing or wrong path fails here rather than later.
			string result = Commands.Execute("click " + path);
			Assert.StartsWith("clicked", result);
		}

		/// <summary>
		/// Unlike the path overload, this invokes the Button's onClick listeners directly, so it
		/// first asserts the component is active in the hierarchy; otherwise a hidden button could
		/// be pressed without being on screen.
		/// </summary>
		static void Click(Component c)
		{
			Assert.True(c.gameObject.activeInHierarchy, c.name + " is not on screen");
			c.GetComponent<Button>().onClick.Invoke();
			// Paces two steps so the click's effects are in place before the caller's next
			// assertion.
			Commands.Pace(2);
		}

		// Opens the hero screen's deck management (tavern, then the cards tab).
		static DeckManagementUI OpenDeckManagement()
		{
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			Click("HeroManagementUI/ui/cardsButton");
			Assert.Equal("CardManagement", Map.State(HeroManagementUI.Instance));
			return HeroManagementUI.Instance.deckManagement;
		}

		static CardDetails TapDeckCard(DeckManagementUI deck, string id)
		{
			// Takes the first deck button with the given persistence id and returns the details
			// panel that the tap places under cardDetailsPosition.
			Click(deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().First(b => b.Card.PersistenceId == id));
			return deck.cardDetailsPosition.GetComponentInChildren<CardDetails>();
		}

		[Fact]
		public void PuttingACollectionCardIntoTheDeckSwapsItOnTheServer()
		{
			Map.Boot();
			DeckManagementUI deck = OpenDeckManagement();
			// Single rather than First: the collection must hold exactly one start-5 button, since
			// start-5 is not in the deck yet.
			CardButtonNew cleave = deck.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>().Single(b => b.Card.PersistenceId == "start-5");
			Click(cleave);
			CardDetails details = deck.cardDetailsPosition.GetComponentInChildren<CardDetails>();
			Click(details.useButton);
			// Using a collection card leaves the screen in DeckEditing, waiting for a deck card to
			// replace; tapping start-2 then makes the swap and returns to Active.
			Assert.Equal("DeckEditing", deck.SM.CurrentState);
			CardButtonSmall strike = deck.cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>().First(b => b.Card.PersistenceId == "start-2");
			Click(strike);
			Assert.Equal("Active", deck.SM.CurrentState);
			// The swap puts start-5 at index 1 of the first deck; the test waits for the server's
			// stored deck to show it before checking the client copy.
			Map.Until(() => (string)Stored.Archetype("arch-novice")["decks"][0][1] == "start-5", "the server's deck to hold the cleave card");
			Assert.Contains(Player.Archetypes[0].Decks[0], c => c.PersistenceId == "start-5");
		}

		[Fact]
		public void TheDeckSlotButtonsChooseTheDeckShown()
		{
			// Appends a second deck holding only start-3 to the novice's stored decks before the
			// restart.
			BootWith(p => ((JArray)p.Archetype("arch-novice")["decks"]).Add(new JArray("start-3")));
			DeckManagementUI deck = OpenDeckManagement();
			// Deck1 selects deck index 1, the added deck, so the layout shows just start-3; Deck0
			// goes back to the starting deck of four cards.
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
			// Assert.Single both checks that exactly one unhired hero is listed and returns it;
			// the novice is already hired, so only the ranger remains.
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
			// The guard starts unevolved, shown as 0 of 4 evolution levels, and as a deck card it
			// offers upgrade but not use.
			Assert.Equal("0/4", details.detailsElements.evolutionLevel.text);
			Assert.False(details.useButton.gameObject.activeSelf);
			Assert.True(details.upgradeButton.gameObject.activeSelf);
			Assert.Equal("CM_UPGRADE".Localise(), details.upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
		}

		[Fact]
		public void FeedingTwoBoostersToACardLevelsItUpAndTheServerChargesTheFeedingCost()
		{
			Map.Boot();
			CardDetails details = TapDeckCard(OpenDeckManagement(), "start-1");
			Click(details.upgradeButton);
			Assert.Equal("CardUpgrade", Map.State(HeroManagementUI.Instance));
			CardUpgradeUI upgrade = HeroManagementUI.Instance.cardUpgrade;
			// Each click feeds one booster from the upgrade collection; the two together show 120
			// experience for 80 gold.
			Click(upgrade.collection.GetComponentInChildren<FeederCardButton>());
			Click(upgrade.collection.GetComponentInChildren<FeederCardButton>());
			Assert.Equal("+120", upgrade.experienceGain.text);
			Assert.Equal("80", upgrade.goldCost.text);
			Click(upgrade.upgradeButton);
			Card strike = Player.Collection.Single(c => c.PersistenceId == "start-1");
			// Ending at level 1 with 20 experience means the level took 100 of the 120 gained;
			// gold goes from 500 to 420 and both boosters are used up.
			Map.Until(() => strike.Level == 1, "the upgrade's answer");
			Assert.Equal(20, strike.Experience);
			Assert.Empty(Player.FeederCards);
			Assert.Equal(420, Player.Gold);
			Assert.Equal(1, (int)Stored.Profile["cards"].Single(c => (string)c["id"] == "start-1")["level"]);
			Assert.Equal(20, (int)Stored.Profile["cards"].Single(c => (string)c["id"] == "start-1")["experience"]);
			Assert.Equal(0, (int)Stored.Map("feederCards")["feeder-boost"]);
			Assert.Equal(420, Stored.Int("gold"));
		}

		// The start's maxed guard (outside the deck): its details offer evolution.
		static void OpenMaxedGuardsEvolution()
		{
			Map.Boot();
			DeckManagementUI deck = OpenDeckManagement();
			// The card is found among the collection's CardButtonNew items, and its upgrade button
			// must carry the evolve label instead of upgrade.
			Click(deck.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>().Single(b => b.Card.PersistenceId == "start-6"));
			CardDetails details = deck.cardDetailsPosition.GetComponentInChildren<CardDetails>();
			Assert.Equal("CM_EVOLVE".Localise(), details.upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			Click(details.upgradeButton);
			Assert.Equal("Details", Map.State(EvolutionUI.Instance));
		}

		[Fact]
		public void TheEvolutionScreenCraftsTheMissingMaterialFromLowerOnes()
		{
			OpenMaxedGuardsEvolution();
			// The material row's craft button opens crafting for the material the evolution lacks.
			Click(EvolutionUI.Instance.materialRequirements.GetComponentInChildren<EvolutionMaterialUI>().craftButton);
			MaterialCraftingUI crafting = MaterialCraftingUI.Instance;
			Assert.True(crafting.IsOpen());
			// Crafting offers 2 uncommon materials for 40 gold; afterwards one common is left, and
			// gold drops from 500 to 460.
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

			// With the material made, the card evolves for its gold.
			Assert.Equal("100", EvolutionUI.Instance.evolveCost.text);
			Click("EvolutionUI/ui/evolveButton");
			Map.Until(() => Map.State(EvolutionUI.Instance) == "Results", "the evolution's answer");
			// Evolving costs 100, so gold goes from 460 to 360; both crafted uncommons are spent,
			// and the card reaches evolution level 1 with its level back at 0.
			Card guard = Player.Collection.Single(c => c.PersistenceId == "start-6");
			Assert.Equal(1, guard.EvolutionLevel);
			Assert.Equal(0, guard.Level);
			Assert.Equal(360, Player.Gold);
			Assert.Equal(0, Player.GetCraftingMaterial(uncommon));
			JObject stored = (JObject)Stored.Profile["cards"].Single(c => (string)c["id"] == "start-6");
			Assert.Equal(1, (int)stored["evolutionLevel"]);
			Assert.Equal(0, (int)stored["level"]);
			Assert.Equal(0, (int)Stored.Map("craftingMaterials")["mat-evo-uncommon"]);
			Assert.Equal(360, Stored.Int("gold"));
		}

		[Fact]
		public void TheDeckScreensCraftButtonMakesAnUncommonWildcardFromThreeCommonOnes()
		{
			Map.Boot();
			// The deck screen's craft button opens the same MaterialCraftingUI, this time priced
			// at 50 gold.
			Click(OpenDeckManagement().craftWCButton);
			MaterialCraftingUI crafting = MaterialCraftingUI.Instance;
			Assert.True(crafting.IsOpen());
			Assert.Equal("50", crafting.costText.text);
			Click(crafting.craftButton);
			Map.Until(() => Player.Wildcards.Any(w => w.Id == "wc-uncommon"), "the crafting's answer");
			// The sorted ids show that the starting rare wildcard stays next to the new uncommon;
			// the commons are used up, leaving stored wc-common at 0 and gold at 450.
			Assert.Equal(new[] { "wc-rare", "wc-uncommon" }, Player.Wildcards.Select(w => w.Id).OrderBy(id => id));
			Assert.Equal(450, Player.Gold);
			Assert.Equal(1, (int)Stored.Map("wildcards")["wc-uncommon"]);
			Assert.Equal(0, (int)Stored.Map("wildcards")["wc-common"]);
			Assert.Equal(450, Stored.Int("gold"));
		}

		[Fact]
		public void DuplicatesOfAPerkCardFuseIntoItsPerkUntilMaxedThenTheNextIsRecycled()
		{
			// The mentor gives two more of the start's part-fused cleave; the next start offers them for fusion.
			Map.Boot();
			Map.MeetTheMentor();
			Map.Close();
			Host.Boot.Start();
			Map.Until(Map.Loaded, "the map after the restart");
			// The fusion screen shows once today's reward is claimed and the calendar closed.
			Map.CloseCalendar();
			// Gold is read after the restart, so the recycling reward can be checked as a
			// difference whatever earlier steps paid out.
			int gold = Player.Gold;
			CardFusionUI fusion = CardFusionUI.Instance;
			// Checked before the fusion screen opens: two duplicate cleaves are waiting.
			Assert.Equal(2, Player.Duplicates.Count);
			Map.Until(() => Map.State(fusion) == "Fusion", "the fusion screen to open on the map");
			PerkSlotInfo slot = fusion.perkSlots.GetComponentInChildren<PerkSlotInfo>();
			// Tapping the perk slot fuses one duplicate into that perk, leaving one duplicate.
			Click(slot.perkButton.GetComponent<Button>());
			Card cleave = Player.Collection.Single(c => c.PersistenceId == "start-5");
			Map.Until(() => Player.Duplicates.Count == 1, "the fusion's answer");
			// After this fusion the crit perk's chance reads 30 and 3 cards are stored as used for
			// it; the perk is then maxed, so the next duplicate goes to recycling.
			Assert.Equal(30f, cleave.perkSlots[0].CurrentProbability, 1);
			Assert.Equal(3, (int)Stored.Profile["cards"].Single(c => (string)c["id"] == "start-5")["numCardsUsedForPerkUpgrade"]["perk-cleave-crit"]);
			Map.Until(() => Map.State(fusion) == "Recycle", "the maxed card's next duplicate to be offered for recycling");
			// Dismissing the offer recycles the last duplicate: the client ends with 4 feeder
			// cards, gold rises by 150, and the original is the only stored cleave.
			Click("CardFusionUI/ui/dismissButton");
			Map.Until(() => Player.Duplicates.Count == 0, "the recycling's answer");
			Assert.Equal(4, Player.FeederCards.Count);
			Assert.Equal(gold + 150, Player.Gold);
			Assert.Single(Stored.Profile["cards"], c => (string)c["configId"] == "card-cleave");
			Assert.Equal(4, (int)Stored.Map("feederCards")["feeder-boost"]);
			Assert.Equal(11, (int)Stored.Map("craftingMaterials")["mat-evo-common"]);
			Assert.Equal(gold + 150, Stored.Int("gold"));
		}

		[Fact]
		public void TheHeroScreensFusionButtonFusesTheStartsRareWildcardIntoTheCleavesPerk()
		{
			Map.Boot();
			// Both calendar steps come first, since the fusion screen only shows once the reward
			// is claimed and the calendar is closed.
			Map.DismissCalendarIntro();
			Map.CloseCalendar();
			DeckManagementUI deck = OpenDeckManagement();
			Click("HeroManagementUI/ui/fusionButton");
			// The fusion button puts deck management into WildcardFusion, where tapping a
			// collection card opens CardFusionUI for that card instead of its details.
			Assert.Equal("WildcardFusion", Map.State(deck));
			Click(deck.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>().Single(b => b.Card.PersistenceId == "start-5"));
			CardFusionUI fusion = CardFusionUI.Instance;
			Map.Until(() => fusion.perkSlots.GetComponentInChildren<PerkSlotInfo>() != null, "the cleave's perks");
			Click(fusion.perkSlots.GetComponentInChildren<PerkSlotInfo>().perkButton.GetComponent<Button>());
			// The rare wildcard is spent in place of a duplicate, giving the same chance of 30 and
			// the same 3 stored uses.
			Map.Until(() => !Player.Wildcards.Any(w => w.Id == "wc-rare"), "the fusion's answer");
			Assert.Equal(30f, Player.Collection.Single(c => c.PersistenceId == "start-5").perkSlots[0].CurrentProbability, 1);
			Assert.Equal(0, (int)Stored.Map("wildcards")["wc-rare"]);
			Assert.Equal(3, (int)Stored.Profile["cards"].Single(c => (string)c["id"] == "start-5")["numCardsUsedForPerkUpgrade"]["perk-cleave-crit"]);
		}

		[Fact]
		public void HiringTheRangerInTheTavernPaysGoldAndGivesItsStartingDeck()
		{
			// The second hero's fame level requirement (2) is met.
			BootWith(p => { p.Profile["gold"] = 1000; p.Profile["fameLevel"] = 2; });
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			// hireButton opens the hire screen; with the fame requirement met, the ranger's dialog
			// is the only one listed, priced at 750.
			Click("HeroManagementUI/ui/hireButton");
			HireHeroUI hire = HeroManagementUI.Instance.hireScreen;
			Assert.Equal("Active", hire.SM.CurrentState);
			HireArchetypeDialog ranger = hire.GetComponentsInChildren<HireArchetypeDialog>().Single();
			Assert.Equal("arch-ranger", ranger.Archetype.Id);
			Assert.Equal("750", ranger.cost.text);
			// Clicking the ranger's dialog moves to Confirm, which shows a second
			// HireArchetypeDialog; the confirm button is taken from the one that is not the
			// ranger's.
			Click(ranger);
			Map.Until(() => hire.SM.CurrentState == "Confirm", "the hire confirmation");
			Click(hire.GetComponentsInChildren<HireArchetypeDialog>().Single(d => d != ranger).confirmButton);
			Map.Until(() => HeroManagementUI.Instance.Archetype.Id == "arch-ranger", "the hire's answer to show the ranger");
			Assert.Equal("Inactive", hire.SM.CurrentState);
			Assert.Equal(2, Player.Archetypes.Count);
			// Gold is 1000 minus 750, and the hero screen has switched to the newly hired ranger.
			Assert.Equal(250, Player.Gold);
			Assert.Equal(250, Stored.Int("gold"));
			JArray deck = (JArray)Stored.Archetype("arch-ranger")["decks"][0];
			Assert.Equal(3, deck.Count);
			// Every id in the ranger's three-card starting deck must exist in the stored card
			// list, so hiring also created those cards.
			Assert.All(deck, id => Assert.NotNull(Stored.Profile["cards"].FirstOrDefault(c => (string)c["id"] == (string)id)));
		}

		[Fact]
		public void TrainingTheHeroBuysItsNextLevelAndATalentPoint()
		{
			Map.Boot();
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			// Waits for the hero model in the tavern's preview before reading the training
			// dialog's price.
			Map.Until(() => WorldMap.Instance.heroPreview.performer != null, "the hero's model in the tavern's preview");
			TrainArchetypeDialog train = HeroManagementUI.Instance.trainArchetype;
			Assert.Equal("50", train.gold.text);
			Click("HeroManagementUI/ui/trainArchetype/trainButton");
			Archetype novice = Player.Archetypes[0];
			Map.Until(() => novice.Level == 1, "the training's answer");
			// Training buys level 1 and one skill point for 50 gold, leaving 450.
			Assert.Equal(1, novice.SkillPoints);
			Assert.Equal(450, Player.Gold);
			// The label must match the localised TAVERN_HERO_LEVEL format filled with 2 and 11,
			// while the stored level is 1.
			Assert.Equal(string.Format("TAVERN_HERO_LEVEL".Localise(), 2, 11), train.heroLevel.text);
			JObject stored = Stored.Archetype("arch-novice");
			Assert.Equal(1, (int)stored["level"]);
			Assert.Equal(1, (int)stored["skillPoints"]);
			Assert.Equal(450, Stored.Int("gold"));
		}

		[Fact]
		public void ATalentPointFromTrainingAndTheStartsRunesUpgradeTheNovicesTalent()
		{
			Map.Boot();
			Assert.StartsWith("tapped", Commands.Execute("tap Tavern"));
			// Training first supplies the talent point that the upgrade needs.
			Click("HeroManagementUI/ui/trainArchetype/trainButton");
			Archetype novice = Player.Archetypes[0];
			Map.Until(() => novice.SkillPoints == 1, "the training's answer");
			Click("HeroManagementUI/ui/talentsButton");
			Assert.Equal("TalentTree", Map.State(HeroManagementUI.Instance));
			TalentTreeUI tree = HeroManagementUI.Instance.talentTree;
			// The tree holds a single node, and tapping it moves the tree to its Upgrade state.
			Click(tree.content.GetComponentsInChildren<TalentTreeNodeUI>().Single().GetComponentInChildren<Button>());
			Assert.Equal("Upgrade", tree.SM.CurrentState);
			Assert.Equal("150", tree.upgradeUI.goldCost.text);
			// The upgrade costs 150 gold and 3 materials: gold goes from 450 to 300, the point is
			// spent and the stored common runes drop to 0.
			Assert.Equal("3", tree.upgradeUI.materialCost.text);
			Click(tree.upgradeUI.upgradeButton);
			ArchetypeAbility grit = novice.Abilities.Single(a => a.Id == "battle-abl-novice-grit");
			Map.Until(() => grit.Level == 1, "the talent upgrade's answer");
			Assert.Equal(0, novice.SkillPoints);
			Assert.Equal(300, Player.Gold);
			JObject stored = Stored.Archetype("arch-novice");
			Assert.Equal(1, (int)stored["abilityLevels"]["battle-abl-novice-grit"]);
			Assert.Equal(0, (int)stored["skillPoints"]);
			Assert.Equal(0, (int)Stored.Map("craftingMaterials")["mat-rune-common"]);
			Assert.Equal(300, Stored.Int("gold"));
		}

		[Fact]
		public void ABoughtPackOpensAndRevealsTheCardsTheServerAddedOneTapEach()
		{
			Map.Boot();
			Click("MapHeaderUI/store");
			// The shop and its pack button appear as clones, so each path is waited for before it
			// is clicked.
			Map.Until(() => Commands.Find("ShopUI(Clone)/cardsTab") != null, "the shop");
			Click("ShopUI(Clone)/cardsTab");
			Map.Until(() => Commands.Find("CardPackButton(Clone)/buyGems") != null, "the card pack in the shop");
			Commands.Pace(2);
			Click("CardPackButton(Clone)/buyGems");
			CardOpeningUI opening = CardOpeningUI.Instance;
			Map.Until(() => Map.State(opening) == "OpenPack", "the pack");
			// Tapping the pack image moves straight to ShowCards with the cards the server added.
			Click("CardOpeningUI(Clone)/CardPackImage");
			Assert.Equal("ShowCards", Map.State(opening));
			CardButtonNew[] cards = opening.CardLayout.GetComponentsInChildren<CardButtonNew>();
			// A local Euler z angle is reported between 0 and 360, so a card tilted one way reads
			// as 360 minus its tilt; the next check takes the smaller of z and 360 minus z to
			// compare either side with half of MaxArcAngle.
			Assert.Equal(new[] { "card-guard", "card-strike" }, cards.Select(c => c.Card.Id).OrderBy(x => x));
			// The two cards fan out to either end of the arc, tilted by half its angle.
			Assert.All(cards, c => Assert.Equal(opening.MaxArcAngle / 2, Math.Min(c.transform.parent.localEulerAngles.z, 360 - c.transform.parent.localEulerAngles.z), 2));
			// The swipe prompt shows until each card has been tapped once, after which the
			// tap-to-continue prompt appears.
			Assert.True(opening.swipeToReveal.activeSelf);
			foreach (CardButtonNew card in cards)
				Click(card);
			Assert.True(opening.tapToContinue.activeSelf);
			Click("CardOpeningUI(Clone)/RevealHelper");
			Assert.Equal("Inactive", Map.State(opening));
			Map.Until(() => Commands.Find("CardPackButton(Clone)/buyGems") != null, "the shop again");
			// The cast to bool? lets cards without an isNew field count as not new, so exactly the
			// two pack cards are flagged.
			Assert.Equal(2, Stored.List("cards").Count(c => (bool?)c["isNew"] == true));
		}

		[Fact]
		public void TheTeamWindowsDeckButtonSwitchesTheHeroToItsNextDeck()
		{
			// Adds a second deck of start-1 and start-3, so the hero has a next deck to switch to.
			BootWith(p => ((JArray)p.Archetype("arch-novice")["decks"]).Add(new JArray("start-1", "start-3")));
			// Reaches the team window through the front end directly: open the campaign, pick the
			// first dungeon, then start the battle, pacing after each step.
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Campaign);
			Commands.Pace(30);
			WorldMap.Instance.dungeonSequenceLocations[0].OnClick();
			Commands.Pace(30);
			FrontEnd.Instance.dungeonsUI.Battle();
			Commands.Pace(10);
			NewHeroTeamItem item = FrontEnd.Instance.teamOrderWindow.GetComponentsInChildren<NewHeroTeamItem>().Single(i => i.Archetype != null);
			// The deck label reads 1 while the attack deck index is 0, then 2 once the server's
			// answer sets index 1.
			Assert.Equal("1", item.deckNumber.text);
			Click(item.EditDeckButton);
			Archetype novice = Player.Archetypes[0];
			Map.Until(() => novice.AttackDeckIndex == 1, "the deck switch's answer");
			Assert.Equal("2", item.deckNumber.text);
			Assert.Equal(1, (int)Stored.Archetype("arch-novice")["attackDeckIndex"]);
		}
	}
}
