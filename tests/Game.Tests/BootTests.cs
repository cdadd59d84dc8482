/*
 * Boots a new device to the logged-in map, then closes and starts again, checking that the second
 * start loads the same player and that the server stores only one player for that device.
 */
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
		[Fact]
		public void NewDeviceBootsToTheFrontEndAndTheSecondStartLogsInAsTheKnownDevice()
		{
			Map.Boot();
			Assert.Equal("LoggedIn", Map.State(Session.Instance));
			string player = Session.Instance.PlayerId;

			Map.Close();
			Boot.Start();
			Assert.True(Commands.PaceUntil(Map.Loaded, 600), "second start reached " + Map.State(GameFlow.Instance));
			Assert.Equal(player, Session.Instance.PlayerId);
			Assert.Single(Boot.Server.Store.PlayersOfDevice(Session.Instance.DeviceId));
		}
	}
}
