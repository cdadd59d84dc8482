// Stand-in for UnityEngine's Input, Touch, KeyCode, TouchPhase and TouchScreenKeyboard (engine not available here).
// Nothing is pressed; a host may put touches in Input.injectedTouches, keys released this frame in Input.injectedKeysUp,
// and finish an open keyboard with Submit().
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Return = 13, Escape = 27, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public Vector2 position { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		public static readonly List<Touch> injectedTouches = new List<Touch>();
		public static readonly HashSet<KeyCode> injectedKeysUp = new HashSet<KeyCode>();

		public static bool multiTouchEnabled { get; set; } = true;
		public static int touchCount => injectedTouches.Count;
		public static Touch GetTouch(int index) => injectedTouches[index];
		public static Vector3 mousePosition => Vector3.zero;
		public static bool GetKeyDown(KeyCode key) => false;
		public static bool GetKeyUp(KeyCode key) => injectedKeysUp.Contains(key);
		public static bool GetMouseButtonDown(int button) => false;
		public static bool GetMouseButtonUp(int button) => false;
	}

	public class TouchScreenKeyboard
	{
		public static TouchScreenKeyboard lastOpened { get; private set; }

		public string text { get; set; }
		public bool active { get; set; }
		public bool done { get; private set; }

		public static TouchScreenKeyboard Open(string text)
		{
			lastOpened = new TouchScreenKeyboard { text = text ?? "", active = true };
			return lastOpened;
		}

		// Host side: confirms the typed text and closes the keyboard.
		public void Submit() { done = true; active = false; }
	}
}
