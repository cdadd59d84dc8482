using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sidebar UI script responsible for the blue panel on the left hand side of the UI
/// 
/// These side panels can be closed (like in the Shop or the Hero screen) to give more space to the right hand panel
/// 
/// </summary>
public class SideBar : MonoBehaviour
{
	[SerializeField] List<GameObject> buttonAlerts;
	[SerializeField] private GameObject alert;
	[SerializeField] private GameObject outerHeroButton;
	[SerializeField] private Button button;

	private bool showing;

	public bool Showing 
	{ 
		get
		{
			return showing;
		}
	}

	private StateController controller = new StateController();

	private void Awake()
	{
		this.button.onClick.AddListener(() =>{
			// Only the flag flips here; the controller applies the visual change on the next
			// Update.
			this.showing = !this.showing;
		});

		// The sidebar and the outer hero button are driven by opposite conditions, so exactly one
		// of them is shown.
		this.controller.Add(() => this.showing, 
		() => {
			this.GetComponent<UIShowHide>().Show();
		}, 
		() => {
			this.GetComponent<UIShowHide>().Hide();
		});

		this.controller.Add(() => !this.showing, 
		() => {
			this.outerHeroButton.GetComponent<UIShowHide>().Show();
		}, 
		() => {
			this.outerHeroButton.GetComponent<UIShowHide>().Hide();
		});

		// The summary alert is on while any of the button alerts is active, and off when the list
		// has none active.
		this.controller.Add(() => this.buttonAlerts.Find(x => x.activeSelf) != null, 
		() => {
			this.alert.SetActive(true);
		}, 
		() => {
			this.alert.SetActive(false);
		});
	}

	private void Update()
	{
		// Show or Hide is called every frame, not just on change, so UIShowHide must tolerate
		// repeated calls.
		this.controller.Update();
	}

	public void Show()
	{
		this.showing = true;
	}

	public void Hide()
	{
		this.showing = false;
	}
}
