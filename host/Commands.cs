// Typed input standing in for touch: click a button by its path, type into a field, wait, print texts.
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
	public static class Commands
	{
		public const string Help = "commands: click <path> [n] | tap <path> | type <path> <text> | wait <frames> | texts [path] | objects [path] | quit";

		public static void Run(TextReader input, TextWriter output)
		{
			output.WriteLine(Help);
			string line;
			while ((line = input.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				if (line == "quit")
					break;
				output.WriteLine(Execute(line));
			}
		}

		public static string Execute(string line)
		{
			string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string arg = parts.Length > 1 ? parts[1] : null;
			switch (parts[0])
			{
				case "wait":
					Pace(int.Parse(arg ?? "1"));
					return "waited " + (arg ?? "1");
				case "click":
					return Click(arg, parts.Length > 2 && int.TryParse(parts[2], out int nth) ? nth : 1);
				case "tap":
					return Tap(arg);
				case "type":
					return Type(arg, parts.Length > 2 ? parts[2] : "");
				case "texts":
					return Texts(arg);
				case "objects":
					return Objects(arg);
				default:
					return "unknown command; " + Help;
			}
		}

		// Runs frames at about their real pace, so replies from the server arrive as they would.
		public static void Pace(int frames)
		{
			for (int i = 0; i < frames; i++)
			{
				Engine.Step();
				System.Threading.Thread.Sleep(5);
			}
		}

		// Paced frames until cond holds or maxFrames have run; answers cond.
		public static bool PaceUntil(Func<bool> cond, int maxFrames)
		{
			for (int i = 0; i < maxFrames && !cond(); i++)
				Pace(1);
			return cond();
		}

		// The nth (from 1) active object whose path ends with path (rows of a list share their paths).
		public static GameObject Find(string path, int nth = 1)
		{
			foreach (GameObject go in Engine.AllLiveObjects())
			{
				if (go.activeInHierarchy && PathOf(go.transform).EndsWith(path, StringComparison.Ordinal) && --nth == 0)
					return go;
			}
			return null;
		}

		static string PathOf(Transform t)
		{
			return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
		}

		static string Click(string path, int nth)
		{
			GameObject go = path == null ? null : Find(path, nth);
			if (go == null)
				return "no active object at " + path;
			if (go.GetComponent<IPointerClickHandler>() == null)
				return "nothing to click at " + path;
			ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
			Pace(1);
			return "clicked " + PathOf(go.transform);
		}

		// A touch on a world object (a map building): press and release, as Unity sends them to its collider.
		static string Tap(string path)
		{
			GameObject go = path == null ? null : Find(path);
			if (go == null)
				return "no active object at " + path;
			go.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
			go.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
			Pace(1);
			return "tapped " + PathOf(go.transform);
		}

		static string Type(string path, string text)
		{
			// The on-screen keyboard the game opened (TouchScreenKeyboardWrapper): typed and confirmed.
			if (path == "keyboard")
			{
				TouchScreenKeyboard keyboard = TouchScreenKeyboard.lastOpened;
				if (keyboard == null || !keyboard.active)
					return "no keyboard open";
				keyboard.text = text;
				keyboard.Submit();
				Pace(2);
				return "typed on the keyboard";
			}
			GameObject go = path == null ? null : Find(path);
			InputField field = go == null ? null : go.GetComponent<InputField>();
			if (field == null)
				return "no input field at " + path;
			field.text = text;
			Pace(1);
			return "typed into " + PathOf(go.transform);
		}

		static string Texts(string path)
		{
			StringBuilder sb = new StringBuilder();
			foreach (GameObject go in Engine.AllLiveObjects())
			{
				if (!go.activeInHierarchy || (path != null && !PathOf(go.transform).Contains(path)))
					continue;
				foreach (TMPro.TMP_Text t in go.GetComponents<TMPro.TMP_Text>())
					if (!string.IsNullOrEmpty(t.text)) sb.AppendLine(PathOf(go.transform) + ": " + t.text);
				foreach (Text t in go.GetComponents<Text>())
					if (!string.IsNullOrEmpty(t.text)) sb.AppendLine(PathOf(go.transform) + ": " + t.text);
			}
			return sb.Length == 0 ? "(no texts)" : sb.ToString().TrimEnd();
		}

		static string Objects(string path)
		{
			return string.Join(Environment.NewLine, Engine.AllLiveObjects()
				.Where(go => go.activeInHierarchy && go.transform.parent == null || path != null && PathOf(go.transform).Contains(path))
				.Select(go => PathOf(go.transform) + " [" + string.Join(",", go.GetComponents<Component>().Select(c => c.GetType().Name)) + "]"));
		}
	}
}
