/*
 * Makes this object's button send Quit to the dungeon flow's state machine when clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuitButton : MonoBehaviour
{
	void Start ()
	{
	    Button btn = GetComponent<Button>();
	    btn.onClick.AddListener(
	        () =>
	        {
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine> ().SendEvent ("Quit");
	        }
	    );
	}
}
