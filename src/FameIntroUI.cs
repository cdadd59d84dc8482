/*
 * Each frame, copies the session player's fame level, progress toward the next level and name into
 * the bound UI elements.
 */
using UnityEngine;
using UnityEngine.UI;

public class FameIntroUI : MonoBehaviour
{
	public TMPro.TextMeshProUGUI fameLevel;
	public TMPro.TextMeshProUGUI playerName;
	public Image fameProgress;

	void Update ()
	{
		// Shown one-based, so FameLevel 0 displays as "1".
		fameLevel.text = (Singleton<Session>.Instance.Player.FameLevel + 1).ToString();
		fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
		playerName.text = Singleton<Session>.Instance.Player.PlayerName != null ? Singleton<Session>.Instance.Player.PlayerName : string.Empty;
	}
}
