// The scenes the code loads by name, built in code (the scene assets are not here): each holds the objects
// the code finds in it, with their state machines; inspector references left empty get blanks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace Host
{
	public static class Scenes
	{
		// Screens of the front end that FrontEnd, WorldMap and the map code reach as singletons.
		static readonly string[] frontEndScreens =
		{
			"HeroManagementUI", "LetterBox", "EvolutionUI", "BountiesUI", "GauntletUI", "PitUI", "CardOpeningUI", "QuestUI",
			"PlayerProfileUI", "MapHeaderUI", "TavernUI", "CardFusionUI", "DailyQuestsUI", "InventoryUI", "ShopUI",
		};

		public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>
		{
			{ "empty", () => { } },
			{ "startup", () => { } },
			{ "eventsystem", () => Create("EventSystem") },
			{ "WorldMap_01", () => Create("WorldMap") },
			{ "frontend", BuildFrontEnd },
			{ "gff_hybrid_double_trouble", () => { Create("Game"); Create("SynchronizedGame"); } },
		};

		public static void Register()
		{
			foreach (var pair in Builders)
				Engine.RegisterScene(pair.Key, pair.Value);
		}

		static void BuildFrontEnd()
		{
			Create("EventSystem");
			GameObject frontEnd = Create("FrontEnd");
			foreach (string screen in frontEndScreens)
				Create(screen);
			FrontEnd fe = frontEnd.GetComponent<FrontEnd>();
			fe.dungeons = fe.dungeonsUI.GetComponent<StateMachine>();
		}

		// A root object carrying the named component (a game class, or an engine one such as EventSystem).
		public static GameObject Create(string typeName)
		{
			Type type = Boot.GameType(typeName) ?? typeof(EventSystem).Assembly.GetType("UnityEngine.EventSystems." + typeName);
			GameObject go = new GameObject(typeName);
			Component c = go.AddComponent(type);
			Wire(c);
			Blanks.Fill(go, 5);
			Prepare(go);
			return go;
		}

		// Every screen below go gets its own state machine table, and any machine left without one the plain
		// "Screen" table (the tables the scene's and prefab's FSM assets would hold).
		public static void Prepare(GameObject go)
		{
			foreach (MonoBehaviour child in go.GetComponentsInChildren<MonoBehaviour>(true))
				Wire(child);
			foreach (StateMachine sm in go.GetComponentsInChildren<StateMachine>(true))
				if (sm.FSM == null || sm.FSM.Fsm.States.Length == 0)
					StateMachines.Attach(sm.gameObject, "Screen");
		}

		static readonly HashSet<string> ownMachineFields = new HashSet<string> { "SM", "_SM", "sm", "stateMachine", "StateMachine" };

		// A screen's own state machine sits on its own object (it finds it with GetComponent and is its observer),
		// holding the table named after the screen's class.
		static void Wire(Component c)
		{
			if (c is StateMachine || c.GetType().Assembly != typeof(StateMachine).Assembly)
				return;
			string table = c.GetType().Name;
			List<FieldInfo> own = new List<FieldInfo>();
			for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
				own.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.Where(f => f.FieldType == typeof(StateMachine) && (ownMachineFields.Contains(f.Name) || f.Name.StartsWith("<SM>"))));
			if (own.Count == 0 && !StateMachines.Has(table))
				return;
			StateMachine sm = c.GetComponent<StateMachine>();
			if (sm == null || sm.FSM == null || sm.FSM.Fsm.States.Length == 0)
				sm = StateMachines.Attach(c.gameObject, StateMachines.Has(table) ? table : "Screen");
			foreach (FieldInfo f in own)
				f.SetValue(c, sm);
		}
	}
}
