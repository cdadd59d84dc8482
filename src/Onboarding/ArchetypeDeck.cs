/*
 * Serializable pairing of an archetype with its list of card GameObjects.
 */
namespace Onboarding
{
  using System.Collections.Generic;
  using UnityEngine;

  [System.Serializable]
  public class ArchetypeDeck
  {
    public Archetype archetype;
    public List<GameObject> cards;
  }
}
