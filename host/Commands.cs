// Typed input standing in for touch and the OS: click or tap an object by its path, type into a field or the OS
// keyboard, set a slider, drag a card, send the app to the background and back, wait, print texts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
	public static class Commands
	{
		public const string Help = "commands: click <target> | tap <target> | type <target> <text> | slider <target> <value> | drag <card> <target> | keyboard <text> | submit | back | pause | resume | wait <frames> | texts [path] | objects [path] | quit (a target: <path>, <path>#<n> for the n-th object at that path, or <path> \"<label>\" for the one showing that text)";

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
				{
					// The app closes as Unity's would: OnApplicationQuit runs, and the requests it sends go out.
					Engine.Quit();
					Pace(30);
					break;
				}
				// A fault of the start itself is logged like the game's own, and the next line is read.
				try
				{
					output.WriteLine(Execute(line));
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		public static string Execute(string line)
		{
			Words words = new Words(line);
			string arg = words.Count > 1 ? words[1] : null;
			switch (words[0])
			{
				case "wait":
					Pace(int.Parse(arg ?? "1"));
					return "waited " + (arg ?? "1");
				case "click":
					return Click(words.Target(1, out _));
				case "tap":
					return Tap(words.Target(1, out _));
				case "type":
					return Type(words.Target(1, out int text), words.Rest(text));
				case "slider":
					return Slide(words.Target(1, out int value), words.Rest(value));
				case "drag":
					words.Target(1, out int onto);
					return Drag(words.Target(1, out _), words.Target(onto, out _));
				case "keyboard":
					return Keyboard(words.Rest(1), false);
				case "submit":
					return Keyboard(null, true);
				case "back":
					// The device's back key (Escape) is released for one frame.
					Input.injectedKeysUp.Add(KeyCode.Escape);
					Pace(1);
					Input.injectedKeysUp.Clear();
					return "pressed back";
				case "pause":
				case "resume":
					Engine.Pause(words[0] == "pause");
					Pace(1);
					return words[0] == "pause" ? "paused (the app went to the background)" : "resumed";
				case "texts":
					return Texts(arg);
				case "objects":
					return Objects(arg);
				default:
					return "unknown command; " + Help;
			}
		}

		// A typed line's words: a quoted "label" is one word.
		class Words
		{
			readonly string line;
			readonly List<Match> words;

			public Words(string line)
			{
				this.line = line;
				words = Regex.Matches(line, "\"[^\"]*\"|\\S+").ToList();
			}

			public int Count => words.Count;
			public string this[int i] => words[i].Value;

			// The line from word i on (empty past the end).
			public string Rest(int i) => i < words.Count ? line.Substring(words[i].Index) : "";

			// The target named from word i: a path with its #n or its "label"; next is the word after it.
			public string Target(int i, out int next)
			{
				next = i + 1;
				if (i >= words.Count)
					return null;
				if (next < words.Count && words[next].Value.StartsWith("\""))
					next++;
				return line.Substring(words[i].Index, words[next - 1].Index + words[next - 1].Length - words[i].Index);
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

		// The active object a target names: the first whose path ends with <path>, the n-th of them (<path>#<n>,
		// from 1) or the one that shows <label> in its own or its children's texts (<path> "<label>").
		public static GameObject Find(string target)
		{
			if (target == null)
				return null;
			string path = target, label = null;
			int n = 1, quote = target.IndexOf('"');
			if (quote > 0)
			{
				label = target.Substring(quote).Trim('"');
				path = target.Substring(0, quote).TrimEnd();
			}
			else if (Regex.Match(target, "#(\\d+)$") is var m && m.Success)
			{
				n = int.Parse(m.Groups[1].Value);
				path = target.Substring(0, m.Index);
			}
			foreach (GameObject go in Engine.AllLiveObjects())
			{
				if (go.activeInHierarchy && PathOf(go.transform).EndsWith(path, StringComparison.Ordinal)
					&& (label == null ? --n == 0 : TextsOf(go).Contains(label)))
					return go;
			}
			return null;
		}

		static string PathOf(Transform t)
		{
			return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
		}

		// The texts an object and its active children show.
		static string[] TextsOf(GameObject go)
		{
			return go.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).Concat(go.GetComponentsInChildren<Text>().Select(t => t.text)).ToArray();
		}

		static string Click(string target)
		{
			GameObject go = Find(target);
			if (go == null)
				return "no active object at " + target;
			if (go.GetComponent<IPointerClickHandler>() == null)
				return "nothing to click at " + target;
			string path = PathOf(go.transform);
			ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
			Pace(1);
			return "clicked " + path;
		}

		// A touch on a world object (a map building): press and release, as Unity sends them to its collider.
		static string Tap(string target)
		{
			GameObject go = Find(target);
			if (go == null)
				return "no active object at " + target;
			string path = PathOf(go.transform);
			go.SendMessage("OnMouseDown", SendMessageOptions.DontRequireReceiver);
			go.SendMessage("OnMouseUp", SendMessageOptions.DontRequireReceiver);
			Pace(1);
			return "tapped " + path;
		}

		static string Type(string target, string text)
		{
			GameObject go = Find(target);
			InputField field = go == null ? null : go.GetComponent<InputField>();
			if (field == null)
				return "no input field at " + target;
			field.text = text;
			Pace(1);
			return "typed into " + PathOf(go.transform);
		}

		// A finger moving a slider's handle to the value.
		static string Slide(string target, string value)
		{
			GameObject go = Find(target);
			Slider slider = go == null ? null : go.GetComponent<Slider>();
			if (slider == null)
				return "no slider at " + target;
			if (!slider.IsInteractable())
				return "the slider at " + target + " is not interactable";
			slider.value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
			Pace(1);
			return "slid " + PathOf(go.transform) + " to " + slider.value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		// The OS keyboard the game opened: its text is typed, or it is confirmed (its Done key).
		static string Keyboard(string text, bool submit)
		{
			TouchScreenKeyboard keyboard = TouchScreenKeyboard.lastOpened;
			if (keyboard == null || !keyboard.active)
				return "no keyboard is open";
			if (submit)
				keyboard.Submit();
			else
				keyboard.text = text;
			Pace(1);
			return submit ? "submitted \"" + keyboard.text + "\"" : "keyboard shows \"" + keyboard.text + "\"";
		}

		// A finger presses the card, drags it and lets go over the target: the events Unity's input module sends,
		// with the pointer at the target's place on the screen.
		static string Drag(string card, string target)
		{
			GameObject go = Find(card), onto = Find(target);
			if (go == null || onto == null)
				return "no active object at " + (go == null ? card : target);
			Vector2 from = ScreenPoint(go), to = ScreenPoint(onto);
			string dragged = PathOf(go.transform);
			PointerEventData pointer = new PointerEventData(EventSystem.current) { position = from, pointerDrag = go };
			ExecuteEvents.Execute(go, pointer, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute(go, pointer, ExecuteEvents.beginDragHandler);
			Pace(1);
			pointer.delta = to - from;
			pointer.position = to;
			ExecuteEvents.Execute(go, pointer, ExecuteEvents.dragHandler);
			Pace(1);
			ExecuteEvents.Execute(go, pointer, ExecuteEvents.pointerUpHandler);
			ExecuteEvents.Execute(go, pointer, ExecuteEvents.endDragHandler);
			Pace(1);
			return "dragged " + dragged + " to " + PathOf(onto.transform) + " at " + to;
		}

		// Where an object is on the screen: a UI object (on an overlay canvas) at its position, a world object
		// at the centre of its collider (or its position) as the main camera sees it.
		static Vector2 ScreenPoint(GameObject go)
		{
			Collider collider = go.GetComponentInChildren<Collider>();
			if (go.transform is RectTransform && collider == null)
				return go.transform.position;
			Vector3 world = collider != null ? collider.bounds.center : go.transform.position;
			return Camera.main == null ? (Vector2)world : (Vector2)Camera.main.WorldToScreenPoint(world);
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
				.Where(go => path == null ? go.activeInHierarchy && go.transform.parent == null : PathOf(go.transform).Contains(path))
				.Select(go => PathOf(go.transform) + " [" + string.Join(",", go.GetComponents<Component>().Select(c => c.GetType().Name)) + "]"));
		}
	}
}
