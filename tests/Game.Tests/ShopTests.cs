/*
 * Drives the running game client and its in-process server through the shop flows end to end. Each
 * test boots with Map.Boot, clicks UI paths through Commands, waits on Map.Until for a UI or state
 * condition, then compares the client's Player with the server's PlayerState read through Server.
 * Some tests edit server state directly first, taking Boot.Server.Gate where profile fields
 * change, to set up refusals, timers and subscriptions. Relogin restarts the client so that it
 * starts again from what the server holds.
 */
using System.Linq;
using System;
using Host;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;
using PlayerState = GameServer.PlayerState;
using SubscriptionState = GameServer.SubscriptionState;
using Object = UnityEngine.Object;

namespace Game.Tests
{
	public class ShopTests
	{
		/// <summary>
		/// Both properties are evaluated anew on every access, so after Relogin they resolve
		/// against whatever Session.Instance then holds.
		/// </summary>
		static Player Player => Session.Instance.Player;
		/// <summary>
		/// Looks up the server's stored PlayerState by the session's player id; these are the
		/// values the client's Player is checked against.
		/// </summary>
		static PlayerState Server => Boot.Server.Store.Get(Session.Instance.PlayerId);

		/// <summary>
		/// Blocks until the shop is in state ShopOpen and lists exactly items entries, so items
		/// must match the filter's listing (2 for Cards and VIP, 1 for Gems and SpecialOffers
		/// here), or the wait cannot succeed. It then paces two more steps before returning.
		/// </summary>
		static void OpenShop(ShopUI.ShopContentFilter filter, int items)
		{
			Shop.Instance.OpenShop(filter, "test");
			Map.Until(() => Map.State(Shop.Instance) == "ShopOpen" && ShopUI.Instance.itemsList.gameObject.activeSelf && ShopUI.Instance.itemsList.transform.childCount == items, "the shop listing " + items + " items");
			Commands.Pace(2);
		}

		/// <summary>
		/// Fails the test at once if the command's reply does not start with clicked.
		/// </summary>
		static void Click(string path) => Assert.StartsWith("clicked", Commands.Execute("click " + path));

		/// <summary>
		/// Returns the message of the first MessageBox found, or null when none exists, so waits
		/// can compare it with a localised key.
		/// </summary>
		static string Message()
		{
			MessageBox box = Object.FindObjectOfType<MessageBox>();
			return box == null ? null : box.BoxData.message();
		}

		[Fact]
		public void CardPacksBoughtWithGemsOrOpenedFreeGiveTheCardsTheServerAdded()
		{
			Map.Boot();
			// The counts are taken after boot, so every later check is relative: the gem pack must
			// cost 30 gems and add 2 cards on both client and server.
			int gems = Player.Gems, cards = Player.Collection.Count;
			OpenShop(ShopUI.ShopContentFilter.Cards, 2);

			Click("CardPackButton(Clone)/buyGems");
			Map.Until(() => Map.State(CardOpeningUI.Instance) == "OpenPack", "the pack opening");
			Assert.Equal(gems - 30, Player.Gems);
			Assert.Equal(gems - 30, Server.Int("gems"));
			Assert.Equal(cards + 2, Player.Collection.Count);
			Assert.Equal(cards + 2, Server.List("cards").Count);
			// Closing the opening returns to the shop, which must be active again before the next
			// click.
			CardOpeningUI.Instance.Deactivate();
			Map.Until(() => ShopUI.Instance.gameObject.activeSelf, "the shop back after the opening");

			Click("FreeCardPackButton(Clone)/openButton");
			Map.Until(() => Map.State(CardOpeningUI.Instance) == "OpenPack", "the free pack opening");
			// The free pack adds one card, marked new on the client, and leaves the server's gems
			// at gems - 30.
			Assert.Contains(Player.Collection, c => c.Id == "card-mend" && c.IsNew);
			Assert.Equal(cards + 3, Server.List("cards").Count);
			Assert.Equal(gems - 30, Server.Int("gems"));
			CardOpeningUI.Instance.Deactivate();
			// A positive timer shows the client already holds the server's next free time, so the
			// second open below must be refused.
			Map.Until(() => ShopUI.Instance.gameObject.activeSelf && Shop.Instance.GetSecondsToNextFree("si-pack-free") > 0, "the shop's free pack timer");
			Click("FreeCardPackButton(Clone)/openButton");
			Map.Until(() => Message() == "SHOP_FREE_PACK_NOT_AVAILABLE_YET".Localise(), "the not-yet message");
			// After 30 paced steps neither side may hold a card from the refused open.
			Commands.Pace(30);
			Assert.Equal(cards + 3, Server.List("cards").Count);
			Assert.Equal(cards + 3, Player.Collection.Count);
		}
	
		[Fact]
		public void RealMoneyPurchaseFailsUnpaidAndAReportedReceiptGrantsNothingWithoutTheServer()
		{
			Map.Boot();
			int gems = Player.Gems;
			OpenShop(ShopUI.ShopContentFilter.Gems, 1);

			Click("GemPackButton(Clone)/buy");
			// Without a paid receipt, the click alone must leave the gems unchanged after 30
			// steps.
			Commands.Pace(30);
			Assert.Equal(gems, Player.Gems);

			// Only a test may report a paid purchase; the server finds no valid receipt and nothing is given.
			UnityPurchasing.TestOnly_ReportPurchase("gems.100", "{\"Payload\":\"receipt\"}");
			Map.Until(() => Message() == "SHOP_INVALID_RECEIPT".Localise(), "the invalid receipt message");
			Assert.Equal(gems, Player.Gems);
			Assert.Equal(gems, Server.Int("gems"));
			// The rejected transaction is also no longer pending.
			Assert.Empty(UnityPurchasing.TestOnly_PendingTransactions);
		}

		[Fact]
		public void ASubscriptionTheServerHoldsIsCollectedOncePerPeriod()
		{
			Map.Boot();
			int gems = Player.Gems;
			// The server's record of a subscription bought earlier (no billing service sells one here).
			Server.Shop.Subscriptions.Add(new SubscriptionState { Id = "sub-gems", Until = DateTimeOffset.UtcNow.AddDays(30), NextCollection = DateTimeOffset.UtcNow });
			// The subscription was added straight to the server, so the client must start again to
			// see it.
			Relogin();

			Map.Until(() => Commands.Find("SubscriptionCollectionUI(Clone)/collect") != null, "the collection popup");
			Click("SubscriptionCollectionUI(Clone)/collect");
			// NextCollection is now, so the first login offers a collection worth 20 gems.
			Map.Until(() => Player.Gems == gems + 20, "the collected gems");
			Assert.Equal(gems + 20, Server.Int("gems"));
			Click("RewardsReceivedUI(Clone)/tapToContinue");

			Relogin();
			// After a second login exactly one subscription is reported, not collectable, with its
			// next collection 86000 to 86400 seconds away, which is about one day.
			Shop.ServerSubscription sub = Assert.Single(Shop.Instance.ServerSubscriptions);
			Assert.False(sub.collect);
			Assert.InRange(sub.secondsToNextCollection, 86000, 86400);
			Commands.Pace(30);
			// No popup and no extra gems after 30 steps show that the period was collected only
			// once.
			Assert.Null(Commands.Find("SubscriptionCollectionUI(Clone)/collect"));
			Assert.Equal(gems + 20, Server.Int("gems"));
		}

		/// <summary>
		/// Closes the map, starts the boot again and waits until the map has loaded. Player and
		/// Server then follow the new session.
		/// </summary>
		static void Relogin()
		{
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after logging in again");
		}

		[Fact]
		public void VipTimeBoughtWithGemsIsKeptByTheServerAndSkipsTheVideoForTheFreePackTimer()
		{
			Map.Boot();
			int gems = Player.Gems;
			// The free pack is set 4 hours out so that the video's one-hour cut can be seen. The
			// later wait accepts any value above 0 and at most 3 × 3600 seconds.
			Server.Shop.NextFree["si-pack-free"] = DateTimeOffset.UtcNow.AddHours(4);
			OpenShop(ShopUI.ShopContentFilter.VIP, 2);

			Click("VIPTimeUI(Clone)/button");
			Click("ActivateVIPUI(Clone)/buyButtons0");
			VIP vip = Shop.Instance.GetComponent<VIP>();
			// The range 86300 to 86400 allows for the time that passes after the server grants the
			// day of VIP.
			Map.Until(() => vip.SecondsLeft > 0, "the VIP time from the server");
			Assert.InRange(vip.SecondsLeft, 86300, 86400);
			Assert.Equal(gems - 50, Player.Gems);
			Assert.Equal(gems - 50, Server.Int("gems"));
			// Its 150 VIP points reach the second level (100 points), which a refresh of the shop keeps.
			Assert.Equal(1, vip.CurrentLevel);
			// Pull's callback sets pulled, so the wait ends only once the refresh has completed.
			bool pulled = false;
			Shop.Instance.Pull(() => pulled = true);
			Map.Until(() => pulled, "the shop's refresh");
			Assert.Equal(1, vip.CurrentLevel);

			// With VIP time the rewarded video is skipped: the server takes an hour off the free pack.
			Shop.Instance.GetComponent<Advertising>().ShowRewardedVideo("free-pack-video");
			Map.Until(() => Shop.Instance.GetSecondsToNextFree("si-pack-free") is int s && s > 0 && s <= 3 * 3600, "the shorter free pack timer");
		}

		[Fact]
		public void StaminaOfferBuysKeysForGems()
		{
			Map.Boot();
			int gems = Player.Gems;
			// The profile is edited while holding Boot.Server.Gate.
			lock (Boot.Server.Gate)
				Server.Profile["stamina"] = 0;
			Globals.Instance.OpenStaminaOffer(true);
			Map.Until(() => Commands.Find("EnergyOfferUI(Clone)/buyButton") != null, "the stamina offer");
			Assert.Equal(0, Player.Stamina);
			// A full set takes the next key's wait, then a refill period for each key missing after it.
			string[] waits = System.Text.RegularExpressions.Regex.Matches(Commands.Execute("texts EnergyOfferUI(Clone)/description"), @"\d\d:\d\d:\d\d").Select(m => m.Value).ToArray();
			// For example, with a refill time of 600 seconds, MaxStamina 10 and a first wait of
			// 00:05:00, the second wait must read 00:05:00 + 9 × 600 s = 01:35:00.
			Assert.Equal(TimeSpan.Parse(waits[0]) + TimeSpan.FromSeconds(Player.staminaPointRefillTime * (Player.MaxStamina - 1)), TimeSpan.Parse(waits[1]));

			Click("EnergyOfferUI(Clone)/buyButton");
			// The offer fills stamina to 10 for 20 gems, and its buy button is gone afterwards.
			Map.Until(() => Player.Stamina == 10, "the bought stamina");
			Assert.Equal(gems - 20, Player.Gems);
			Assert.Equal(gems - 20, Server.Int("gems"));
			Assert.Equal(10, Server.Int("stamina"));
			Assert.Null(Commands.Find("EnergyOfferUI(Clone)/buyButton"));
		}

		[Fact]
		public void AStaminaBuyTheServerRefusesTakesNoGems()
		{
			Map.Boot();
			int gems = Player.Gems;
			// The gems were spent on another device: the server holds fewer than the offer's price.
			lock (Boot.Server.Gate)
			{
				Server.Profile["gems"] = 5;
				Server.Profile["stamina"] = 0;
			}
			Globals.Instance.OpenStaminaOffer(true);
			Map.Until(() => Commands.Find("EnergyOfferUI(Clone)/buyButton") != null, "the stamina offer");

			Click("EnergyOfferUI(Clone)/buyButton");
			// The refusal ends the session in KickedOut. The client still shows its own gem count,
			// and neither side gains stamina.
			Map.Until(() => Map.State(Session.Instance) == "KickedOut", "the refusal");
			Assert.Equal(gems, Player.Gems);
			Assert.Equal(0, Player.Stamina);
			Assert.Equal(5, Server.Int("gems"));
			Assert.Equal(0, Server.Int("stamina"));
		}

		[Fact]
		public void SurfacedSpecialOfferSellsOnceAtItsDiscountedPrice()
		{
			// The offer surfaces once nothing else shows: the calendar and the mentor's conversation are done.
			Map.Boot();
			Map.MeetTheMentor();
			Map.CloseCalendar();
			int gems = Player.Gems, gold = Player.Gold;
			// The client's offer panel and the server's Surfaced record must both exist before
			// buying.
			Map.Until(() => Object.FindObjectOfType<SpecialOfferContent>() != null, "the surfaced special offer");
			Map.Until(() => Server.Shop.Surfaced.ContainsKey("si-offer-gold"), "the surfacing on the server");

			Click("SpecialOfferContent(Clone)/buy");
			Map.Until(() => Player.Gold == gold + 1000, "the offer's gold");
			Assert.Equal(gems - 40, Player.Gems);
			Assert.Equal(gems - 40, Server.Int("gems"));
			Assert.Equal(gold + 1000, Server.Int("gold"));
			Click("RewardsReceivedUI(Clone)/tapToContinue");

			OpenShop(ShopUI.ShopContentFilter.SpecialOffers, 1);
			// After one sale nothing is left, so a second buy through the shop must show
			// SHOP_SOLD_OUT and keep the server's gems at gems - 40.
			Assert.Equal(0, Shop.Instance.GetStoreItemAmountLeft("si-offer-gold"));
			Click("SpecialOfferButton(Clone)/button");
			Click("SpecialOfferContent(Clone)/buy");
			Map.Until(() => Message() == "SHOP_SOLD_OUT".Localise(), "the sold-out message");
			Assert.Equal(gems - 40, Server.Int("gems"));
		}

		[Fact]
		public void RewardedVideoIsNeverAvailableAndTheAdPathGrantsNothing()
		{
			Map.Boot();
			DateTimeOffset next = DateTimeOffset.UtcNow.AddHours(4);
			Server.Shop.NextFree["si-pack-free"] = next;
			OpenShop(ShopUI.ShopContentFilter.Cards, 2);
			Advertising ads = Shop.Instance.GetComponent<Advertising>();

			// The placement reports unavailable and no reduce button is shown. ShowRewardedVideo
			// is still called directly, and afterwards the next free time must equal next exactly
			// and no video may be recorded.
			Assert.False(ads.IsPlacementAvailable("free-pack-video"));
			Assert.Null(Commands.Find("FreeCardPackButton(Clone)/reduceButton"));
			ads.ShowRewardedVideo("free-pack-video");
			Commands.Pace(60);
			Assert.Equal(next, Server.Shop.NextFree["si-pack-free"]);
			Assert.Empty(Server.Shop.Videos["free-pack-video"]);
		}

		[Fact]
		public void GoldConversionTurnsGemsIntoTheGoldTheServerRolled()
		{
			Map.Boot();
			int gems = Player.Gems, gold = Player.Gold;
			GoldConversion.Instance.Open();
			Map.Until(() => GoldConversion.Instance.IsOpen(), "the gold conversion screen");
			GoldConversionUI ui = Object.FindObjectOfType<GoldConversionUI>();
			// The config's cost rises with each conversion of the day: 10, then 10 + 2 + 1; each gem is 100 gold at least.
			int spent = 0;
			// Each round first checks the cost text, then the running total spent sets the
			// expected gems. That is 10 after the first round and 23 after the second, with the
			// server's gold at least 1000 and then 2300 above its start.
			foreach (int cost in new[] { 10, 13 })
			{
				Assert.EndsWith(": " + cost, Commands.Execute("texts GoldConversionUI(Clone)/gemCostValueText"));
				Click("GoldConversionUI(Clone)/convertBtn");
				Map.Until(() => Map.State(ui) == "Result", "the conversion result", 900);
				spent += cost;
				Assert.Equal(gems - spent, Player.Gems);
				Assert.Equal(gems - spent, Server.Int("gems"));
				// Gold is only checked from below because the server rolls the amount. The client
				// must then match the server's figure exactly.
				Assert.True(Server.Int("gold") >= gold + spent * 100);
				Assert.Equal(Server.Int("gold"), Player.Gold);
				Click("GoldConversionUI(Clone)/backBtns0");
			}
		}
	}
}
