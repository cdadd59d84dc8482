extern alias GameCode;
using System;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PlayerState = GameServer.PlayerState;
using Store = GameServer.Store;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	public class PvpAndGuildTests
	{
		static Store Store => Boot.Server.Store;
		static PlayerState Me => Store.Get(Session.Instance.PlayerId);

		// A player past the fame locks of the arena, the guilds and the gauntlet: the map, then the server raises the
		// stored profile and the game starts again on the same device.
		static void Veteran(Action<PlayerState> history = null)
		{
			Map.Boot();
			lock (Boot.Server.Gate)
			{
				Me.Profile["fameLevel"] = 12;
				Me.Profile["name"] = "Hero" + Me.Id.Substring(0, 4);
				history?.Invoke(Me);
			}
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after the second start");
			Commands.Pace(20);
		}

		static PlayerState Rival(string name, int score)
		{
			lock (Boot.Server.Gate)
			{
				PlayerState rival = Store.NewPlayer("device-" + Guid.NewGuid().ToString("N"), name);
				rival.ArenaScore = score;
				return rival;
			}
		}

		// A tap on this very object (rows of a list share their paths).
		static void Click(Component button)
		{
			Assert.True(button.gameObject.activeInHierarchy, button.name + " is not shown");
			ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
			Commands.Pace(1);
		}

		// The arena's main screen, tapped on the map, with at least one other player to fight.
		static void OpenArena()
		{
			Rival("Rival", 0);
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
			Map.Until(() => Map.State(ArenaUI.Instance) == "MainInfo", "the arena's main screen");
		}

		// Picks the first opponent offered and enters the battle with the first hero.
		static ArenaOpponentUI EnterArenaBattle()
		{
			Click(ArenaUI.Instance.mainUIBattleButton);
			Map.Until(() => Map.State(ArenaUI.Instance) == "SelectOpponent", "the opponents");
			ArenaOpponentUI first = ArenaUI.Instance.opponentList.GetComponentsInChildren<ArenaOpponentUI>().First();
			Assert.NotEqual(Me.Id, first.Opponent.playerId);
			Assert.NotNull(Store.Get(first.Opponent.playerId));

			Click(first.battleButton);
			Assert.Equal("ChooseTeam", Map.State(ArenaUI.Instance));
			Click(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Click(ArenaUI.Instance.battleButton);
			Map.Until(() => Me.ArenaEntered != null, "arena_enter on the server");
			Assert.Equal(4, Me.ArenaStamina);
			Assert.Equal(DungeonFlow.EGameMode.Arena, DungeonFlow.Instance.GameMode);
			Assert.Equal(first.Opponent.player.Archetypes[0].Id, DungeonFlow.Instance.OpponentTeam.Members[0].Archetype.Id);
			return first;
		}

		[Fact]
		public void ArenaBattleAgainstAnotherStoredPlayerScoresOnTheServer()
		{
			Veteran();
			OpenArena();
			// The week's rules show the server's current week, and no rules panel is left without one.
			Assert.Contains("teamSize: 1v1", Commands.Execute("texts rulesLocationMainUI"));
			Assert.All(UnityEngine.Object.FindObjectsOfType<ArenaWeekRulesUI>(), rules => Assert.NotNull(rules.Week));
			ArenaOpponentUI first = EnterArenaBattle();

			// The fight is won and its end tapped: the battle's end reports the win.
			int stake = first.Opponent.winScore;
			WinTheFightAndGoBackToTheMap(() => Me.ArenaScore == stake, "arena_battle_end");
			Assert.Equal(stake, Me.ArenaScore);
			Assert.Equal(stake, Arena.Instance.PlayerScore);
			Assert.Equal(Me.Id, (string)Store.Get(first.Opponent.playerId).ArenaLog.Last["initiator"]["playerId"]);
			Assert.Equal(1, Me.ArenaChests["Session"]);
		}

		[Fact]
		public void ArenaLeaderboardShowsTheSeasonRanksAroundThePlayer()
		{
			Veteran();
			// This player fought this season already (their score is kept by the season they fought in).
			string season = "season-" + Store.Now.UtcDateTime.ToString("yyyy-MM");
			lock (Boot.Server.Gate)
			{
				Me.ArenaSeason = season;
				Me.ArenaSeasonScores[season] = Me.ArenaScore = 3;
			}
			OpenArena();

			Click(ArenaUI.Instance.leaderboardButton);
			Map.Until(() => ArenaUI.Instance.leaderboard.leaderboardEntries.GetComponentsInChildren<ArenaLeaderboardEntryUINew>().Any(e => e.playerName.text == (string)Me.Profile["name"]), "this player on the leaderboard");
			int rank = Store.Players.Count(x => x.ArenaSeason == Me.ArenaSeason && x.ArenaSeasonScores[Me.ArenaSeason] > Me.ArenaScore);
			Assert.Equal(rank, Arena.Instance.PlayerRank);
			ArenaLeaderboardEntryUINew mine = ArenaUI.Instance.leaderboard.leaderboardEntries.GetComponentsInChildren<ArenaLeaderboardEntryUINew>().First(e => e.playerName.text == (string)Me.Profile["name"]);
			Assert.Equal("#" + (rank + 1) + " :", mine.playerRank.text);
		}

		[Fact]
		public void ArenaSessionChestOpensWithTheServersGold()
		{
			Veteran();
			// One win earlier made the session chest ready (see the battle test).
			lock (Boot.Server.Gate)
				Me.ArenaChests["Session"] = 1;
			OpenArena();
			Assert.True(Arena.Instance.CanOpenChest(ArenaChest.ChestType.Session));

			int gold = Me.Int("gold");
			ArenaChestUI chest = ArenaUI.Instance.chestList.GetComponentsInChildren<ArenaChestUI>().First(c => c.Type == ArenaChest.ChestType.Session);
			Click(chest.openButton);
			Map.Until(() => !Arena.Instance.CanOpenChest(ArenaChest.ChestType.Session) && Me.ArenaChests["Session"] == 0, "the chest opened");
			Map.Until(() => Session.Instance.Player.Gold == Me.Int("gold"), "the chest's gold on both sides");
			Assert.InRange(Me.Int("gold") - gold, 20, 40);
		}

		[Fact]
		public void ArenaRefreshPaysTheServersPriceAndTheDefensiveTeamIsKept()
		{
			Veteran();
			OpenArena();
			Click(ArenaUI.Instance.teamInfoButton);
			Assert.Equal("TeamInfo", Map.State(ArenaUI.Instance));
			Click(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Click(ArenaUI.Instance.backButton);
			Map.Until(() => Me.ArenaTeam.Count == 1, "update_arena_defensive_team");
			Assert.Equal(Session.Instance.Player.Archetypes[0].Id, Me.ArenaTeam[0]);

			int gold = Me.Int("gold");
			Click(ArenaUI.Instance.mainUIBattleButton);
			Map.Until(() => Map.State(ArenaUI.Instance) == "SelectOpponent", "the opponents");
			Click(ArenaUI.Instance.refreshButton);
			Map.Until(() => Arena.Instance.NumEnemyRefreshes == 1, "arena_refresh_enemies");
			Assert.Equal(gold - 50, Me.Int("gold"));
			Assert.Equal(Me.Int("gold"), Session.Instance.Player.Gold);
		}

		[Fact]
		public void ArenaSeasonResultsAreClaimedOnceAfterTheSeason()
		{
			Veteran();
			// This player fought alone in a season that is over.
			lock (Boot.Server.Gate)
			{
				Me.ArenaSeason = "season-2000-01";
				Me.ArenaSeasonScores["season-2000-01"] = Me.ArenaScore = 120;
			}
			int gems = Me.Int("gems");
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
			Map.Until(() => Map.State(ArenaUI.Instance) == "SeasonResults", "the season results");
			// The results' leaderboard lists that season's players; the score starts again at 0 in this season.
			Map.Until(() => Arena.Instance.LeaderboardEntries?.Count == 1, "the season's leaderboard");
			Assert.Equal(0, Arena.Instance.PlayerScore);
			Assert.Equal(120, Arena.Instance.LastSeasonInfo.score);
			Assert.Equal(0, Arena.Instance.LastSeasonInfo.rank);
			Assert.Equal("arena-title-champion", Arena.Instance.PlayerTitle.Id);
			Assert.Equal(gems + 25, Me.Int("gems"));
			Assert.Equal(Me.Int("gems"), Session.Instance.Player.Gems);

			Click(ArenaUI.Instance.claimSeasonRewardsButton);
			Assert.Equal("MainInfo", Map.State(ArenaUI.Instance));
			Click(ArenaUI.Instance.backButton);
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
			Map.Until(() => Map.State(ArenaUI.Instance) == "MainInfo", "the arena without results the second time");
			Assert.Equal(gems + 25, Me.Int("gems"));
		}

		[Fact]
		public void GauntletFloorWonRoomByRoomPaysItsRewardsOnTheServer()
		{
			Veteran();
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.DoomTower);
			Map.Until(() => Map.State(GauntletUI.Instance) == "ChooseLevel" && !FrontEnd.Instance.screenTransition.IsTransitioning(), "the tower's floors");
			// The server's time to the next attempts keeps the open tower from pulling again (about 2 s here).
			int pulls = 0;
			Action pulled = () => pulls++;
			Gauntlet.OnPulledEvent += pulled;
			Commands.Pace(400);
			Gauntlet.OnPulledEvent -= pulled;
			Assert.Equal(0, pulls);
			Assert.Equal(3, Gauntlet.Instance.AttemptsLeft);
			Assert.StartsWith("clicked", Commands.Execute("click floorPrefab(Clone)"));
			Assert.Equal("SetupParty", Map.State(GauntletUI.Instance));
			Commands.Pace(2);
			Click(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Assert.StartsWith("clicked", Commands.Execute("click autoBattleOnOffImage"));
			Assert.StartsWith("clicked", Commands.Execute("click startFloorButton"));
			Map.Until(() => Me.GauntletRuns.TryGetValue("gauntlet-tower", out JObject run) && (string)run["state"] == "InProgress", "gauntlet_enter");
			Assert.Equal(1, Me.GauntletAttemptsUsed);

			// Each room is fought to its end on auto: the first is banked as pending, the second wins the floor.
			int gold = Me.Int("gold");
			WinTheTowersRoom();
			Assert.Equal(1, (int)Me.GauntletRuns["gauntlet-tower"]["roomIdx"]);
			Assert.Equal(gold, Me.Int("gold"));
			Map.Until(() => Map.State(GauntletUI.Instance) == "SetupParty", "the tower's next room");
			Assert.StartsWith("clicked", Commands.Execute("click autoBattleOnOffImage"));
			Assert.StartsWith("clicked", Commands.Execute("click continueFloorButton"));
			WinTheTowersRoom();
			Map.Until(() => Me.GauntletFloorsDone.Contains(0), "gauntlet_win");
			Assert.Equal(gold + 60, Me.Int("gold"));
			Assert.Equal(Me.Int("gold"), Session.Instance.Player.Gold);
			Assert.Equal("NotStarted", (string)Me.GauntletRuns["gauntlet-tower"]["state"]);
			// Back on the map, the pop-up shows the floor's rewards.
			Map.Until(() => Commands.Execute("texts GauntletRewardsReceivedUI(Clone)").Contains("x60"), "the tower's rewards pop-up", 900);
		}

		// The tower's room is fought on auto until the hero stands alone; its end is tapped, and the results lead back
		// to the map.
		static void WinTheTowersRoom()
		{
			Map.Until(() => GameCode::Game.Instance != null && Map.State(DungeonFlow.Instance) == "Room", "the room's fight");
			Map.Until(() => GameCode::Game.Instance.tapToExit.activeSelf, "the end of the room's fight", 2400);
			Tap("tapToExit");
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the room's results");
			for (int i = 0; i < 5 && GameCode::Game.Instance; i++, Commands.Pace(20))
				Commands.Execute("click completionUI/ok");
			Map.Until(Map.Loaded, "the map after the room");
		}

		// The guild war schedule starts at since (or at the server's next read of it), with no events kept.
		static void ScheduleGuildWars(DateTimeOffset? since)
		{
			lock (Boot.Server.Gate)
			{
				Store.GuildWarEvents.Clear();
				Store.GuildWarsSince = since;
			}
		}

		// A guild mate's device tells the guild's chat to pull, as GuildController does after a change; this device
		// then pulls the guild again. The chat relays a message only to the sockets open on the channel at that moment,
		// so this device's socket (opened as the guild was joined) is waited for first.
		static void PullSentBy(PlayerState mate, string guild, Func<bool> pulled)
		{
			Map.Until(() => typeof(Chat).GetField("webSocket", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) is BestHTTP.WebSocket.WebSocket ws && ws.IsOpen && ws.Uri.Query.Contains("channel=" + guild + "&"), "this device's guild chat");
			Store.NewSession(mate);
			using ClientWebSocket socket = new ClientWebSocket();
			socket.ConnectAsync(new Uri(Boot.Server.Address.Replace("http", "ws") + "/chat?channel=" + guild + "&player_id=" + mate.Id + "&session_key=" + mate.SessionKey), CancellationToken.None).Wait(5000);
			string pull = new JObject { ["message"] = "", ["data"] = "pull", ["playerId"] = mate.Id, ["playerName"] = mate.Profile["name"] }.ToString();
			socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(pull)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
			Map.Until(pulled, "the guild pulled again");
		}

		// The opponent's heroes fall at once (a win with full health before the first turn); the end of the fight
		// is tapped, and once the server has the result the completion screen leads back to the map.
		static void WinTheFightAndGoBackToTheMap(Func<bool> reported, string report)
		{
			Map.Until(() => GameCode::Game.Instance != null && GameCode::Game.Instance.GetEnemies(0).Any() && Map.State(DungeonFlow.Instance) == "Room", "the fight");
			foreach (Combatant enemy in GameCode::Game.Instance.GetEnemies(0).ToList())
				enemy.GetComponent<HealthComponent>().ModifyHealth(-10000, new System.Collections.Generic.List<string>(), null, true);
			Map.Until(() => GameCode::Game.Instance.tapToExit.activeSelf, "the end of the fight");
			Tap("tapToExit");
			Map.Until(() => Map.State(DungeonCompletion.Instance) == "ShowUI", "the results");
			Map.Until(reported, report);
			for (int i = 0; i < 5 && GameCode::Game.Instance; i++, Commands.Pace(20))
				Commands.Execute(GameCode::Game.Instance.completionUI.BackToMapButton.gameObject.activeInHierarchy ? "click BackToMapButton" : "click completionUI/ok");
			Map.Until(Map.Loaded, "the map after the fight");
		}

		static void Tap(string line) => Assert.StartsWith("clicked", Commands.Execute("click " + line));

		// Types on the keyboard the game opened and presses its Done key.
		static void TypeOnKeyboard(string text)
		{
			Assert.StartsWith("keyboard shows", Commands.Execute("keyboard " + text));
			Assert.StartsWith("submitted", Commands.Execute("submit"));
		}

		// The way in: the map's guild wars button shows the event's announcement, whose Join Guild button opens the
		// guild screen.
		static void EnterGuildsFromTheWarAnnouncement()
		{
			Map.Until(() => GuildWarController.Instance.GetRelevantEvent() != null, "the guild war event");
			Tap("guildWarsSideButton");
			Map.Until(() => GuildWarController.Instance.IsEventPopUpActive(), "the event's announcement");
			Commands.Pace(2);
			Tap("joinGuildButton");
			Map.Until(() => Map.State(GuildUI.Instance) == "JoinGuild", "the guild screen");
		}

		// Founds a guild from the create tab: its name typed on the keyboard, then Create.
		static string FoundGuild(string name)
		{
			EnterGuildsFromTheWarAnnouncement();
			Tap("createGuildTab");
			Tap("guildInfo/title");
			TypeOnKeyboard(name);
			Tap("createGuild/createButton");
			Map.Until(() => Map.State(GuildUI.Instance) == "Guild", "the new guild");
			return GuildController.Instance.PlayerGuild.id;
		}

		// Searches the guild by name and taps Join on its row.
		static void JoinFoundGuild(string name)
		{
			EnterGuildsFromTheWarAnnouncement();
			Tap("searchGuildTab");
			Assert.StartsWith("typed", Commands.Execute("type searchGuild/searchInput " + name));
			Tap("searchGuild/searchButton");
			Map.Until(() => GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().Any(b => b.guildName.text == name), "the guild in the search results");
			Click(GuildUI.Instance.guildList.GetComponentsInChildren<GuildButton>().First(b => b.guildName.text == name).joinButton);
			Map.Until(() => GuildController.Instance.PlayerGuild != null, "joining");
		}

		[Fact]
		public void AGuildWithoutANameIsRefusedWithTheCodesOwnMessage()
		{
			Veteran();
			EnterGuildsFromTheWarAnnouncement();
			Tap("createGuildTab");
			Tap("createGuild/createButton");
			Map.Until(() => Commands.Execute("texts MessageBox(Clone)/Panel/Body").Contains("GUILD_GIVE_YOUR_GUILD_A_NAME".Localise()), "the code's message");
			Assert.Null(Me.Profile["guildId"]?.Type == JTokenType.String ? Me.Profile["guildId"] : null);
		}

		[Fact]
		public void GuildFoundedOnOneDeviceIsFoundAndJoinedFromAnother()
		{
			Veteran();
			string founder = Me.Id;
			int gold = Me.Int("gold");
			string name = "Lions" + founder.Substring(0, 6);
			string guild = FoundGuild(name);
			Assert.Equal(guild, (string)Me.Profile["guildId"]);
			Assert.Equal(gold - GuildController.Instance.createGuildCost, Me.Int("gold"));
			// The guild's crest shows its background with that background's border.
			Assert.Equal("guild-crest-round", GuildUI.Instance.guildInfo.crest.bg.sprite.name);
			Assert.Equal("guild-crest-border-round", GuildUI.Instance.guildInfo.crest.bgBorder.sprite.name);

			Veteran();
			JoinFoundGuild(name);
			Assert.Equal(guild, (string)Me.Profile["guildId"]);
			Assert.Equal(new[] { founder, Me.Id }, GuildController.Instance.PlayerGuild.members.Select(m => m.playerId).OrderBy(id => id != founder));
			Assert.Equal(EGuildPosition.Leader, GuildController.Instance.PlayerGuild.GetMember(founder).position);
		}

		[Fact]
		public void GuildChatMessagesReachTheOtherMemberBothWays()
		{
			Veteran();
			PlayerState founder = Me;
			string name = "Owls" + founder.Id.Substring(0, 6);
			string guild = FoundGuild(name);
			Veteran();
			JoinFoundGuild(name);

			// The founder is away from this device: their chat client is a plain WebSocket on the server's /chat.
			using ClientWebSocket other = new ClientWebSocket();
			other.ConnectAsync(new Uri(Boot.Server.Address.Replace("http", "ws") + "/chat?channel=" + guild + "&player_id=" + founder.Id + "&session_key=" + founder.SessionKey), CancellationToken.None).Wait(5000);
			Assert.Equal(WebSocketState.Open, other.State);
			Task<string> heard = Receive(other, "Hello owls");

			Tap("chatTabDesat");
			Tap("saySomethingButton");
			TypeOnKeyboard("Hello owls");
			Map.Until(() => heard.IsCompleted, "the founder's socket to hear the message");
			JObject message = JObject.Parse(heard.Result);
			Assert.Equal(Me.Id, (string)message["playerId"]);
			Assert.Equal(guild, (string)message["guildId"]);
			Map.Until(() => Store.GuildMessages(guild).Any(m => (string)m["message"] == "Hello owls"), "the message kept by the server");

			string reply = new JObject { ["message"] = "Hoot", ["data"] = "", ["playerId"] = founder.Id, ["playerName"] = founder.Profile["name"] }.ToString();
			other.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(reply)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
			Map.Until(() => GuildController.Instance.MessageChatItems.Any(i => i.Message.message == "Hoot" && i.Message.playerId == founder.Id), "the reply in this member's chat");
		}

		[Fact]
		public void AGuildItsChatAndAnArenaAttackSurviveARestartOfTheServer()
		{
			// A guild war event is announced (the schedule starts ten seconds ago): its sign-up leads back in later.
			Veteran(p => ScheduleGuildWars(Store.Now.AddSeconds(-10)));
			string guild = FoundGuild("Bears" + Me.Id.Substring(0, 6));
			Tap("chatTabDesat");
			Tap("saySomethingButton");
			TypeOnKeyboard("Hold the gate");
			Map.Until(() => Store.GuildMessages(guild).Any(m => (string)m["message"] == "Hold the gate"), "the message on the server");
			Click(GuildUI.Instance.backButton);
			OpenArena();
			string defender = EnterArenaBattle().Opponent.playerId;
			WinTheFightAndGoBackToTheMap(() => Store.Get(defender).ArenaLog.Count > 0, "arena_battle_end");

			// The server stops and a new one starts from the saved file; the game logs in again.
			string save = Boot.Server.SavePath;
			int port = new Uri(Boot.Server.Address).Port;
			Boot.Server.Stop();
			Boot.Server = new GameServer.Server(port, Boot.SigningKey, Engine.Settings.ContentPath) { SavePath = save };
			Boot.Server.Start();
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after the server's restart");
			Assert.Equal(Me.Id, (string)Store.Get(defender).ArenaLog.Single()["initiator"]["playerId"]);
			// The announcement offers the sign-up only to the leader of the guild pulled when it opens: the map's own
			// guild pull is waited for.
			Map.Until(() => GuildController.Instance.PlayerGuild?.id == guild, "the guild pulled on the map");
			// The leader's way back into the guild screen: the war announcement's sign-up, then Tell the Guild.
			Tap("guildWarsSideButton");
			Map.Until(() => GuildWarController.Instance.IsEventPopUpActive(), "the event's announcement");
			Commands.Pace(2);
			Tap("signUpButton");
			Commands.Pace(2);
			Tap("tellGuildButton");
			Map.Until(() => Map.State(GuildUI.Instance) == "Guild", "the guild screen");
			Assert.Equal(guild, GuildController.Instance.PlayerGuild.id);
			Map.Until(() => GuildController.Instance.MessageChatItems.Any(i => i.Message.message == "Hold the gate"), "the message in the chat again");
			// The schedule starts anew for the other tests.
			ScheduleGuildWars(null);
		}

		[Fact]
		public void GuildLeaderInvitesPromotesAndKicks()
		{
			// The player to invite is stored before the guild screen's own searches run on the server.
			Veteran();
			PlayerState invitee;
			lock (Boot.Server.Gate)
			{
				invitee = Rival("Invitee" + Me.Id.Substring(0, 6), 0);
				invitee.Profile["fameLevel"] = 12;
			}
			string guild = FoundGuild("Bears" + Me.Id.Substring(0, 6));

			// The create screen goes on to the invite screen: search the player by name and invite them.
			GuildInfoUI info = GuildUI.Instance.guildInfo;
			Assert.Equal("InvitePlayers", Map.State(info));
			Assert.StartsWith("typed", Commands.Execute("type guildInfo/searchInput " + invitee.Profile["name"]));
			Map.Until(() => Commands.Find("guildInfo/searchButton") != null, "the player search's button");
			Tap("guildInfo/searchButton");
			Map.Until(() => info.searchResultsList.GetComponentsInChildren<GuildInviteButton>().Any(b => b.Player.playerId == invitee.Id), "the player in the search results");
			Click(info.searchResultsList.GetComponentsInChildren<GuildInviteButton>().First(b => b.Player.playerId == invitee.Id).inviteButton);
			Map.Until(() => Store.Guild(guild)["invited"].Any(x => (string)x == invitee.Id), "guild_invite");

			// Another member joined meanwhile; the leader manages them from the guild's Manage screen.
			PlayerState member;
			lock (Boot.Server.Gate)
			{
				member = Rival("Member" + Me.Id.Substring(0, 6), 0);
				((JArray)Store.Guild(guild)["members"]).Add(new JObject { ["playerId"] = member.Id, ["position"] = "Member", ["giftPoints"] = 0 });
				member.Profile["guildId"] = guild;
			}
			PullSentBy(member, guild, () => GuildController.Instance.PlayerGuild.GetMember(member.Id) != null);
			Tap("myGuildTabDesat");
			Map.Until(() => Map.State(info) == "GuildHub", "the guild's hub");
			Tap("manageButton");
			Assert.Equal("Manage", Map.State(info));
			Click(info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().First(b => b.GuildMember.playerId == member.Id).button);
			Commands.Pace(10);
			Tap("PromoteButton");
			Map.Until(() => (string)Store.Guild(guild)["members"].Last["position"] == "Elder", "guild_change_member_position");
			Map.Until(() => GuildController.Instance.PlayerGuild.GetMember(member.Id).position == EGuildPosition.Elder, "the promotion on this device");

			Tap("kickButton");
			Map.Until(() => member.Profile["guildId"].Type == JTokenType.Null, "guild_kick");
			Assert.Single(Store.Guild(guild)["members"]);
			Map.Until(() => GuildController.Instance.PlayerGuild.GetMember(member.Id) == null, "the kick on this device");
		}

		[Fact]
		public void GuildBoostersAreRequestedDonatedAndCollectedAndFillTheGiftBox()
		{
			// The start's two boosters: one is donated, one comes back with the mate's donation.
			Veteran();
			string guild = FoundGuild("Wolves" + Me.Id.Substring(0, 6));
			Tap("requestButton");
			Tap("requestBoosterButtonPrefab(Clone)#2");
			Map.Until(() => GuildController.Instance.PlayerGuild.boosterCardRequests[0].id != null, "guild_request_booster_card");
			JObject mine = (JObject)Store.Guild(guild)["boosterCardRequests"].Single();
			Assert.Equal(GuildController.Instance.PlayerGuild.boosterCardRequests[0].id, (string)mine["id"]);
			Assert.Equal("Fire", (string)mine["element"]);

			// A guild mate (9 gift points short of one) asked for boosters too and gave one to this player's request.
			PlayerState mate;
			lock (Boot.Server.Gate)
			{
				mate = Rival("Mate" + Me.Id.Substring(0, 6), 0);
				((JArray)Store.Guild(guild)["members"]).Add(new JObject { ["playerId"] = mate.Id, ["position"] = "Member", ["giftPoints"] = 0 });
				mate.Profile["guildId"] = guild;
				((JArray)Store.Guild(guild)["boosterCardRequests"]).Add(new JObject { ["id"] = "req-" + mate.Id, ["playerId"] = mate.Id, ["element"] = "Neutral", ["chatTimeStamp"] = 0, ["donations"] = new JArray() });
				((JArray)mine["donations"]).Add(new JObject { ["playerId"] = mate.Id, ["boosterId"] = "feeder-boost", ["collected"] = false });
				Store.Guild(guild)["members"][0]["giftPoints"] = 9;
			}
			PullSentBy(mate, guild, () => GuildController.Instance.PlayerGuild.boosterCardRequests.Any(r => r.playerId == mate.Id));

			// The chat tab collects the donation made to this player's request.
			Tap("chatTabDesat");
			Map.Until(() => (int)Me.Profile["feederCards"]["feeder-boost"] == 3, "guild_collect_booster_card_donation");
			Click(GuildUI.Instance.guildInfo.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().First(u => u.BoosterRequest.Request.playerId == mate.Id).donateButton);
			Tap("donateBoosterList/feederCardRewardUIPrefab(Clone)/removeButton");
			Map.Until(() => Store.Guild(guild)["boosterCardRequests"].Last["donations"].Any(), "guild_donate_booster_card");
			Assert.Equal(2, (int)Me.Profile["feederCards"]["feeder-boost"]);
			Assert.Equal(10, (int)Store.Guild(guild)["members"][0]["giftPoints"]);

			int gold = Me.Int("gold");
			Tap("giftCollectButton");
			Map.Until(() => Me.Int("gold") == gold + 200, "guild_collect_bonus_gift");
			Assert.Equal(Me.Int("gold"), Session.Instance.Player.Gold);
		}

		[Fact]
		public void GuildDuelAgainstAMemberIsFoughtAndReportedInTheChat()
		{
			Veteran();
			string guild = FoundGuild("Hawks" + Me.Id.Substring(0, 6));
			PlayerState mate;
			lock (Boot.Server.Gate)
			{
				mate = Rival("Duelist" + Me.Id.Substring(0, 6), 0);
				// A duel draws two of the opponent's heroes: the mate hired a second one.
				JObject ranger = (JObject)mate.Archetype("arch-novice").DeepClone();
				ranger["id"] = "arch-ranger";
				mate.List("archetypes").Add(ranger);
				((JArray)Store.Guild(guild)["members"]).Add(new JObject { ["playerId"] = mate.Id, ["position"] = "Member", ["giftPoints"] = 0 });
				mate.Profile["guildId"] = guild;
			}
			PullSentBy(mate, guild, () => GuildController.Instance.PlayerGuild.GetMember(mate.Id) != null);

			// The chat tab makes the duel screen; the duel button opens it; a member's row picks them.
			GuildInfoUI info = GuildUI.Instance.guildInfo;
			Tap("chatTabDesat");
			Commands.Pace(2);
			Tap("duelButton");
			Assert.Equal("ChooseOpponent", Map.State(info.guildDuel));
			Tap("guildDuelMemberButtonPrefab(Clone)/button");
			Map.Until(() => Map.State(info.guildDuel) == "ChooseTeam", "the duel's team screen");
			Commands.Pace(2);
			Click(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Click(info.guildDuel.battleButton);
			Assert.Equal(DungeonFlow.EGameMode.GuildDuel, DungeonFlow.Instance.GameMode);
			Assert.Equal(mate.Id, DungeonFlow.Instance.OpponentTeam.player.PlayerId);

			// The duel is won: the result goes to the guild's chat.
			WinTheFightAndGoBackToTheMap(() => Store.GuildMessages(guild).Any(m => ((string)m["message"]).Contains("GUILD_SOCIAL_MESSAGE_DUEL_SUCCESS") && (string)m["playerId"] == Me.Id), "the duel's result in the guild chat");
		}

		[Fact]
		public void GuildSignedUpFromTheAnnouncementFightsAWarBattleAgainstAPairedGuildAndScores()
		{
			// The event is announced (the schedule starts ten seconds ago); a rival leads another signed-up guild.
			Veteran(p => ScheduleGuildWars(Store.Now.AddSeconds(-10)));
			string guild = FoundGuild("Foxes" + Me.Id.Substring(0, 6));
			PlayerState rival;
			string other;
			lock (Boot.Server.Gate)
			{
				Store.Guild(guild)["crestBGColor"] = 1;
				rival = Rival("Lynx" + Me.Id.Substring(0, 6), 0);
				other = "g-" + rival.Id;
				Store.Guilds[other] = new JObject
				{
					["id"] = other, ["name"] = "Lynxes", ["motto"] = "", ["crestBG"] = 0, ["crestBGColor"] = 0, ["crestIcon"] = 0, ["language"] = "English", ["minFameLevel"] = 0,
					["accessType"] = "Open", ["members"] = new JArray(new JObject { ["playerId"] = rival.Id, ["position"] = "Leader", ["giftPoints"] = 0 }),
					["invited"] = new JArray(), ["joinRequests"] = new JArray(), ["boosterCardRequests"] = new JArray()
				};
				rival.Profile["guildId"] = other;
				JObject ranger = (JObject)rival.Archetype("arch-novice").DeepClone();
				ranger["id"] = "arch-ranger";
				rival.List("archetypes").Add(ranger);
			}
			Tap("GuildUI/ui/backButton");
			Map.Until(() => GuildUI.Instance.SM.CurrentState == "Inactive", "the guild screen to close");
			Tap("guildWarsSideButton");
			Map.Until(() => GuildWarController.Instance.IsEventPopUpActive(), "the event's announcement");
			Commands.Pace(2);
			// Its dates are those its countdown counts to: the start, and the end an event's length (300 s) after it.
			DateTime ShownDate(string text) => DateTime.ParseExact(Regex.Match(Commands.Execute("texts " + text), @"\d\d/\d\d/\d\d at \d+:\d\d:\d\d").Value, "dd/MM/yy 'at' H:mm:ss", CultureInfo.InvariantCulture);
			DateTime start = DateTime.Now.AddSeconds(GuildWarController.Instance.SecondsToEventStart);
			Assert.InRange(ShownDate("startText"), start.AddSeconds(-2), start.AddSeconds(2));
			Assert.Equal(ShownDate("startText").AddSeconds(300), ShownDate("endText"));
			Tap("signUpButton");
			JObject ev;
			lock (Boot.Server.Gate)
				ev = Store.GuildWarEvents.Values.Single();
			Map.Until(() => ev["signedUp"].Any(g => (string)g == guild), "guild_war_event_sign_up");
			lock (Boot.Server.Gate)
				((JArray)ev["signedUp"]).Add(other);

			// The event runs: the two signed-up guilds are paired in a war; the battle log shows it.
			lock (Boot.Server.Gate)
				Store.GuildWarsSince = Store.Now.AddSeconds(-200);
			Tap("guildWarsSideButton");
			Map.Until(() => GuildWarController.Instance.ThereIsAnActiveGuildWarEvent(), "the running event");
			Tap("guildWarsSideButton");
			Map.Until(() => Map.State(GuildWarUI.Instance) == "Battlelog" && GuildWarUI.Instance.guild2Name.text == "Lynxes", "the war in the battle log");
			Commands.Pace(30);
			Tap("GuildWarUI/ui/attackButton");
			Assert.Equal("ChooseOpponent", Map.State(GuildWarUI.Instance.battleUI));
			Tap("guildWarBattleMemberButtonPrefab(Clone)/button");
			Map.Until(() => Map.State(GuildWarUI.Instance.battleUI) == "ChooseTeam", "the war battle's team screen");
			Commands.Pace(2);
			Click(FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>());
			Tap("battleUIPrefab(Clone)/ui/battleButton");
			Assert.Equal(DungeonFlow.EGameMode.GuildWarBattle, DungeonFlow.Instance.GameMode);
			Assert.Equal(rival.Id, DungeonFlow.Instance.OpponentTeam.player.PlayerId);

			// A win against the rival, their guild's leader; back on the map the war screen shows the battle log again.
			int keys = Me.Int("battleKeys");
			WinTheFightAndGoBackToTheMap(() => ((int?)ev["scores"][guild]?[Me.Id]?["score"] ?? 0) > 0, "guild_war_battle_end");
			Map.Until(() => Map.Loaded() && Map.State(GuildWarUI.Instance) == "Battlelog", "the battle log on the map");
			// Win 10, full health 3, few turns 2, the opponent leads their guild 5, and the event's brag if completed.
			JObject battle = (JObject)ev["wars"].Single()["battles"].Single();
			int score = 10 + 3 + 2 + 5 + (battle["completedBragId"].Type == JTokenType.Null ? 0 : 5);
			Assert.Equal(score, (int)ev["scores"][guild][Me.Id]["score"]);
			Assert.Equal(Me.Id, (string)battle["initiator"]["playerId"]);
			Assert.Equal(keys - 1 + (battle["completedBragId"].Type == JTokenType.Null ? 0 : 1), Me.Int("battleKeys"));
			Map.Until(() => GuildWarController.Instance.EventScore == score && GuildWarController.Instance.Rank == 0, "the guild first on the event's leaderboard");

			// The event is over: the winners are announced and the first guild's member spins the reward wheel.
			lock (Boot.Server.Gate)
				Store.GuildWarsSince = Store.Now.AddSeconds(-600);
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map at the next start");
			Tap("guildWarsSideButton");
			Map.Until(() => Map.State(UnityEngine.Object.FindObjectOfType<GuildWarEventPopUp>()) == "WinnersAnnounced", "the winners");
			Map.Until(() => GuildWarController.Instance.GuildMembersRanks?.Count > 0, "v1/guildwars/getwinners");
			// The winners' crest border is the guild's crest colour, as the battle log reads it.
			Assert.Equal(1, GuildWarController.Instance.EventWinners.Single(w => w.id == guild).crest_bgBorder);
			Tap("winnersRewardsButton");
			Commands.Pace(60);
			Map.Until(() => GuildWarController.Instance.RewardWheelUIInstance?.GetComponent<GuildWarRewardWheelUI>().spinButton.enabled == true, "the wheel's spin button");
			int gold = Me.Int("gold"), gems = Me.Int("gems");
			Tap("spinButton");
			Map.Until(() => Me.GuildWarSpins.Values.Sum() == 1, "guild_war_event_spin_wheel");
			// The reward the wheel stopped on is paid and shown in the wheel's pop-up.
			Map.Until(() => Commands.Execute("texts rewardPopUp/ownRewardCollection").Contains("quantity: x"), "the wheel's reward pop-up");
			Assert.True(Me.Int("gold") > gold || Me.Int("gems") > gems);

			// The second of the member's two spins (the minimum one and one for the win) was spent on another device:
			// the server refuses it, and the wheel stops with no reward.
			GuildWarRewardWheelUI wheel = GuildWarController.Instance.RewardWheelUIInstance.GetComponent<GuildWarRewardWheelUI>();
			Tap("rewardPopUp/dimmer");
			Map.Until(() => Map.State(wheel) == "Inactive" && wheel.spinButton.enabled, "the wheel's spin button again");
			lock (Boot.Server.Gate)
				Me.GuildWarSpins[Me.GuildWarSpins.Keys.Single()] = 2;
			gold = Me.Int("gold");
			Tap("spinButton");
			Map.Until(() => !wheel.wheel.IsSpinning(), "the refused spin's wheel to stop");
			Assert.Equal("Inactive", Map.State(wheel));
			Assert.Equal(gold, Me.Int("gold"));
			// The schedule starts anew for the other tests.
			ScheduleGuildWars(null);
		}

		// The first text message on the socket that holds the given text.
		static async Task<string> Receive(ClientWebSocket socket, string text)
		{
			byte[] buffer = new byte[16384];
			while (true)
			{
				WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
				string message = Encoding.UTF8.GetString(buffer, 0, result.Count);
				if (message.Contains(text))
					return message;
			}
		}
	}
}
