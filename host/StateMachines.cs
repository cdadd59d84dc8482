// Fills the PlayMaker stand-in's Fsm data of a StateMachine from content/state-machines.json (the FSM assets
// of the scenes and prefabs are not here).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
	public static class StateMachines
	{
		static JObject tables;

		static JObject Tables => tables ??= JObject.Parse(File.ReadAllText(Path.Combine(Engine.Settings.ContentPath, "state-machines.json")));

		public static bool Has(string table) => Tables[table] != null;

		public static Fsm Create(string table, string name)
		{
			JObject t = (JObject)Tables[table];
			Dictionary<string, string> local = Pairs(t["local"]);
			// A state's own transitions override the local ones; a null target removes the local one there.
			FsmState[] states = ((JObject)t["states"]).Properties().Select(s => new FsmState(s.Name,
				local.Where(l => s.Value[l.Key] == null).Concat(Pairs(s.Value)).Where(p => p.Value != null).Select(p => new FsmTransition(p.Key, p.Value)).ToArray())).ToArray();
			return new Fsm(name, (string)t["start"], states, Pairs(t["global"]).Select(p => new FsmTransition(p.Key, p.Value)).ToArray());
		}

		static Dictionary<string, string> Pairs(JToken token)
		{
			return token == null ? new Dictionary<string, string>() : ((JObject)token).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
		}

		// Gives go a PlayMakerFSM holding the table and a StateMachine reading it (as the prefabs would carry them).
		public static StateMachine Attach(GameObject go, string table)
		{
			PlayMakerFSM fsm = go.GetComponent<PlayMakerFSM>() ?? go.AddComponent<PlayMakerFSM>();
			fsm.Fsm = Create(table, go.name);
			fsm.enabled = false;
			StateMachine sm = go.GetComponent<StateMachine>() ?? go.AddComponent<StateMachine>();
			sm.FSM = fsm;
			go.AddComponent<StateLog>();
			return sm;
		}
	}

	// Prints each state change of the state machine beside it.
	public class StateLog : MonoBehaviour
	{
		void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			Debug.Log("[state] " + change.FSM + ": " + change.From + " -> " + change.To + (change.EventTrigger == "" ? "" : " (" + change.EventTrigger + ")"));
		}
	}
}
