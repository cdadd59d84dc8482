using System.Linq;
using PlayerState = GameServer.PlayerState;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class ShopTests
	{
		static Player Player => Session.Instance.Player;
		static PlayerState Server => Boot.Server.Store.Get(Session.Instance.PlayerId);

		static void OpenShop(ShopUI.ShopContentFilter filter, int items)
		{
			Shop.Instance.OpenShop(filter, "test");
			Map.Until(() => Map.State(Shop.Instance) == "ShopOpen" && ShopUI.Instance.itemsList.gameObject.activeSelf && ShopUI.Instance.itemsList.transform.childCount == items, "the shop listing " + items + " items");
		}

		static void Click(string path) => Assert.StartsWith("clicked", Commands.Execute("click " + path));

		static string Message()
		{
			MessageBox box = Object.FindObjectOfType<MessageBox>();
			return box == null ? null : box.BoxData.message();
		}

		[Fact]
		public void CardPacksBoughtWithGemsOrOpenedFreeGiveTheCardsTheServerAdded()
		{
			Map.Boot();
			int gems = Player.Gems, cards = Player.Collection.Count;
			OpenShop(ShopUI.ShopContentFilter.Cards, 2);

			Click("CardPackButton(Clone)/buyGems");
			Map.Until(() => Map.State(CardOpeningUI.Instance) == "OpenPack", "the pack opening");
			Assert.Equal(gems - 30, Player.Gems);
			Assert.Equal(gems - 30, Server.Int("gems"));
			Assert.Equal(cards + 2, Player.Collection.Count);
			Assert.Equal(cards + 2, Server.List("cards").Count);
			CardOpeningUI.Instance.Deactivate();
			Map.Until(() => ShopUI.Instance.gameObject.activeSelf, "the shop back after the opening");

			Click("FreeCardPackButton(Clone)/openButton");
			Map.Until(() => Map.State(CardOpeningUI.Instance) == "OpenPack", "the free pack opening");
			Assert.Contains(Player.Collection, c => c.Id == "card-mend" && c.IsNew);
			Assert.Equal(cards + 3, Server.List("cards").Count);
			Assert.Equal(gems - 30, Server.Int("gems"));
			CardOpeningUI.Instance.Deactivate();
			Map.Until(() => ShopUI.Instance.gameObject.activeSelf && Shop.Instance.GetSecondsToNextFree("si-pack-free") > 0, "the shop's free pack timer");
			Click("FreeCardPackButton(Clone)/openButton");
			Map.Until(() => Message() == "SHOP_FREE_PACK_NOT_AVAILABLE_YET".Localise(), "the not-yet message");
			Commands.Pace(30);
			Assert.Equal(cards + 3, Server.List("cards").Count);
			Assert.Equal(cards + 3, Player.Collection.Count);
		}
	}
}
