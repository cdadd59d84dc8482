/*
 * Shows one matchmaking opponent. Setting Opponent writes the name and draws two of their heroes
 * at random into heroPanel; RefreshArchetypes draws again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Opponent card of a duel: the opponent's name and two of their heroes, drawn at random; refresh
/// draws again.
/// </summary>
public class PitOpponentUI : MonoBehaviour
{
	public Text playerName;
	public Transform heroPanel;
	public GameObject selectButton;
	public GameObject pointsContainer;
	public GameObject refreshButton;

	public Archetype Archetype1 { get; private set; }
	public Archetype Archetype2 { get; private set; }

	Matchmaking.Opponent opponent;
	public Matchmaking.Opponent Opponent
	{
		set
		{
			opponent = value;
			playerName.text = opponent.player.PlayerName;
			RefreshArchetypes();
		}
	}

	public void RefreshArchetypes()
	{
		// Works on a copy, so removing the first pick leaves the opponent's own list intact.
		List<Archetype> heroes = new List<Archetype>(opponent.player.Archetypes);
		// Random.Range with ints excludes the upper bound. With one hero Archetype2 is null; with
		// none, both are null.
		Archetype1 = heroes.Count > 0 ? heroes[Random.Range(0, heroes.Count)] : null;
		heroes.Remove(Archetype1);
		Archetype2 = heroes.Count > 0 ? heroes[Random.Range(0, heroes.Count)] : null;

		foreach (Transform child in heroPanel)
		{
			// Destroy is deferred to the end of the frame, so destroying children while iterating
			// the panel does not disturb the loop.
			Destroy(child.gameObject);
		}
		foreach (Archetype hero in new[] { Archetype1, Archetype2 })
		{
			if (hero != null)
			{
				GameObject go = Instantiate(SingletonConfig<Globals>.Instance.heroCollectionItem.gameObject);
				go.GetComponent<HeroCollectionItem>().Archetype = hero;
				go.transform.SetParent(heroPanel, false);
			}
		}
	}
}
