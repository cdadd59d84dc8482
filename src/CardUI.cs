using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The battle's card board: each player hero's hand, and a button bringing the next hero's hand to
/// the front.
/// </summary>
public class CardUI : MonoBehaviour
{
	public Transform BoardContainer;
	public Button SwitchHeroButton;

	private List<Combatant> Heroes = new List<Combatant>();
	private int CurrentHero;

	public void Initialise(List<Combatant> heroes)
	{
		Heroes = heroes;
		CurrentHero = 0;
		if (SwitchHeroButton)
		{
			SwitchHeroButton.gameObject.SetActive(Heroes.Count > 1);
			SwitchHeroButton.onClick.RemoveListener(SwitchHero);
			SwitchHeroButton.onClick.AddListener(SwitchHero);
		}
	}

	private void SwitchHero()
	{
		Heroes.RemoveAll(x => !x);
		if (Heroes.Count == 0)
		{
			return;
		}
		CurrentHero = (CurrentHero + 1) % Heroes.Count;
		if (Heroes[CurrentHero].CardUI)
		{
			Heroes[CurrentHero].CardUI.transform.SetAsLastSibling();
		}
	}
}
