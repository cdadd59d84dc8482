using System.Collections.Generic;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	public class StateMachineTests
	{
		class Observer : MonoBehaviour
		{
			public List<string> changes = new List<string>();
			void OnStateMachineStateChange(StateMachine.StateChange c) { changes.Add(c.From + ">" + c.To + ":" + c.EventTrigger); }
		}

		[Fact]
		public void SessionTableSwitchesOnKnownEventsAndIgnoresUnknownOnes()
		{
			Map.Close();
			GameObject go = new GameObject("Session");
			Observer observer = go.AddComponent<Observer>();
			StateMachine sm = StateMachines.Attach(go, "Session");
			Engine.Step();
			Assert.Equal("CheckConnectivity", sm.CurrentState);

			sm.SendEvent("Success");
			sm.SendEvent("NoSuchEvent");
			Assert.Equal("CheckVersion", sm.CurrentState);
			sm.SendEvent("BadVersion");
			Assert.Equal("ForceUpgrade", sm.CurrentState);
			Assert.Equal(new[] { ">CheckConnectivity:", "CheckConnectivity>CheckVersion:Success", "CheckVersion>ForceUpgrade:BadVersion" }, observer.changes);
		}
	}
}
