using System;
using System.Linq;
using PlayerState = GameServer.PlayerState;
using Store = GameServer.Store;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	public class PvpAndGuildTests
	{
		static bool hooked;
		static Store Store => Boot.Server.Store;
		static PlayerState Me => Store.Get(Session.Instance.PlayerId);

		// A player past the fame locks of the arena, guilds and bounties: the map, then the server raises the
		// stored profile and the game starts again on the same device.
		static void Veteran()
		{
			if (!hooked) { hooked = true; System.IO.File.WriteAllText("/tmp/j5-log.txt", ""); Engine.OnLog += l => System.IO.File.AppendAllText("/tmp/j5-log.txt", l + "\n"); }
			Map.Boot();
			Me.Profile["fameLevel"] = 12;
			Me.Profile["name"] = "Hero" + Me.Id.Substring(0, 4);
			Engine.Reset();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after the second start");
			Commands.Pace(20);
		}

		static PlayerState Rival(string name, int score)
		{
			PlayerState rival = Store.NewPlayer("device-" + Guid.NewGuid().ToString("N"), name);
			rival.ArenaScore = score;
			return rival;
		}

		static void Click(Component button)
		{
			Assert.StartsWith("clicked", Commands.Execute("click " + PathOf(button.transform)));
		}

		static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

		[Fact]
		public void ArenaBattleAgainstAnotherStoredPlayerScoresOnTheServer()
		{
			Veteran();
			PlayerState rival = Rival("Rival", 0);
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
			Map.Until(() => Map.State(ArenaUI.Instance) == "MainInfo", "the arena's main screen");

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

			// The battle's end reports the win as DungeonFlow does.
			int stake = first.Opponent.winScore;
			bool done = false;
			Arena.Instance.OnWin(() => done = true);
			Map.Until(() => done, "arena_battle_end");
			Assert.Equal(stake, Me.ArenaScore);
			Assert.Equal(stake, Arena.Instance.PlayerScore);
			Assert.Equal(Me.Id, (string)Store.Get(first.Opponent.playerId).ArenaLog.Last["initiator"]["playerId"]);
		}
	}
}
