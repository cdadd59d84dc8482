using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	// An onboarding step that hands out fixed decks; an empty list keeps the normal deck.
	public interface IOverrideDeck
	{
		List<GameObject> GetPlayerDeck(Archetype a);
		List<GameObject> GetEnemyDeck(int i);
	}
}
