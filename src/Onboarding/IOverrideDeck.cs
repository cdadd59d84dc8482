using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	/// <summary>
	/// An onboarding step that hands out fixed decks; an empty list keeps the normal deck.
	/// </summary>
	public interface IOverrideDeck
	{
		List<GameObject> GetPlayerDeck(Archetype a);
		List<GameObject> GetEnemyDeck(int i);
	}
}
