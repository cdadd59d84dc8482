/*
 * Opens the platform touch-screen keyboard and, polling each frame, trims its text to maxLength
 * while open and passes the text to the callback once it closes with done set; a cancelled
 * keyboard just clears state.
 */
using UnityEngine;

public class TouchScreenKeyboardWrapper : Singleton<TouchScreenKeyboardWrapper>
{
	public GameObject defaultInputDialog;

	private TouchScreenKeyboard keyboard;
	private System.Action<string> onDone;
	private int maxLength = -1;

	void Update()
	{
		if ( keyboard != null )
		{
			if ( !keyboard.active )
			{
				if ( keyboard.done )
				{
					onDone( keyboard.text );
				}
				keyboard = null;
				onDone = null;
			}
			else
			{
				if ( maxLength > -1 && keyboard.text.Length > maxLength )
				{
					string newVal = keyboard.text.Substring( 0, maxLength );
					keyboard.text = newVal;
				}
			}
		}
	}

	public void Activate( System.Action<string> on_done, string title = "", int max_length = -1, GameObject ui_prefab = null )
	{
		onDone = on_done;
		keyboard = TouchScreenKeyboard.Open( "" );
		maxLength = max_length;
	}
}
