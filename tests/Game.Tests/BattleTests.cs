extern alias GameCode;
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;
using BattleGame = GameCode::Game;

namespace Game.Tests
{
	public class BattleTests
	{
		readonly ITestOutputHelper output;

		public BattleTests(ITestOutputHelper output)
		{
			this.output = output;
		}

		[Fact]
		public void Scratch()
		{
			List<string> log = new List<string>();
			Map.Boot();
			Engine.OnLog += log.Add;
			try
			{
				FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Campaign);
				Commands.Pace(30);
				WorldMap.Instance.dungeonSequenceLocations[0].OnClick();
				Commands.Pace(30);
				output.WriteLine("dungeons: " + FrontEnd.Instance.dungeons.CurrentState);
				DungeonsUI ui = FrontEnd.Instance.dungeonsUI;
				ui.Battle();
				Commands.Pace(10);
				output.WriteLine("team open: " + FrontEnd.Instance.teamOrderWindow.IsOpen() + " complete " + FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
				ui.OnTapAutoBattle();
				output.WriteLine("auto: " + ui.WantsToAutoBattle);
				ui.Battle();
				Commands.PaceUntil(() => BattleGame.Instance != null, 300);
				output.WriteLine("game: " + (BattleGame.Instance != null) + " games " + UnityEngine.Object.FindObjectsOfType<BattleGame>().Length + " combatants " + string.Join(",", UnityEngine.Object.FindObjectsOfType<Combatant>().Select(c => c.name + ":" + c.transform.parent?.name)) + " performers " + UnityEngine.Object.FindObjectsOfType<Performer>().Length);
				Commands.PaceUntil(() => BattleGame.Instance.tapToExit.activeSelf, 900);
				output.WriteLine("tap: " + BattleGame.Instance.tapToExit.activeSelf + " sg " + BattleGame.Instance.GameManager.CurrentState);
				output.WriteLine(Commands.Execute("click tapToExit"));
				Commands.PaceUntil(() => Map.State(DungeonFlow.Instance) == "Idle" || Map.State(DungeonCompletion.Instance) == "ShowUI", 300);
				output.WriteLine("after: combatants " + string.Join(",", UnityEngine.Object.FindObjectsOfType<Combatant>().Select(c => c.name + ":" + c.transform.parent?.name + ":" + c.GetComponent<HealthComponent>()?.CurrentHealth)) + " performers " + UnityEngine.Object.FindObjectsOfType<Performer>().Length);
				for (int i = 0; i < 6 && Map.State(DungeonFlow.Instance) != "Idle"; i++)
				{
					output.WriteLine("completion: " + Map.State(DungeonCompletion.Instance) + " ui " + (BattleGame.Instance && BattleGame.Instance.completionUI.gameObject.activeSelf) + " " + Commands.Execute("texts completionUI").Replace("\n", " / "));
					output.WriteLine(Commands.Execute(BattleGame.Instance.completionUI.BackToMapButton.gameObject.activeInHierarchy ? "click BackToMapButton" : "click completionUI/ok"));
					Commands.Pace(30);
				}
				Commands.PaceUntil(Map.Loaded, 300);
				output.WriteLine("map: " + Map.Loaded() + " dungeons " + Map.State(FrontEnd.Instance?.dungeonsUI) + " gold " + Session.Instance.Player.Gold);
				output.WriteLine("flow: " + Map.State(DungeonFlow.Instance) + "");
			}
			finally
			{
				Engine.OnLog -= log.Add;
				foreach (string line in log.Where(l => !l.Contains("GetLocalisedText") && !l.Contains("SetSubtleMode") && !l.Contains("ProgressEvents.Update")).Skip(Math.Max(0, log.Count - 250)))
					output.WriteLine(line);
			}
		}
	}
}
