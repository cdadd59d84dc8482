using System;
using System.IO;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	public class BootTests
	{
		static string State(MonoBehaviour owner) => owner == null ? null : owner.GetComponent<StateMachine>().CurrentState;

		static bool OnTheMap() => State(GameFlow.Instance) == "FrontEnd" && FrontEnd.Instance != null && WorldMap.Instance != null;

		[Fact]
		public void NewDeviceBootsToTheFrontEndAndTheSecondStartLogsInAsTheKnownDevice()
		{
			Engine.Reset();
			Engine.Settings.DataPath = Path.Combine(Path.GetTempPath(), "boot-test-" + Guid.NewGuid().ToString("N"));
			Boot.Start();
			Assert.True(Commands.PaceUntil(OnTheMap, 600), "GameFlow reached " + State(GameFlow.Instance));
			Assert.Equal("LoggedIn", State(Session.Instance));
			string player = Session.Instance.PlayerId;

			Engine.Reset();
			Boot.Start();
			Assert.True(Commands.PaceUntil(OnTheMap, 600), "second start reached " + State(GameFlow.Instance));
			Assert.Equal(player, Session.Instance.PlayerId);
			Assert.Single(Boot.Server.Store.PlayersOfDevice(Session.Instance.DeviceId));
		}
	}
}
