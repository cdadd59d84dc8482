/*
 * Pooled visibility proxy for a Card that hands that same Card back as its ICardFeeder.
 */
using UnityEngine;

#pragma warning disable CS0436 // Must type exactly match
public class CardButtonProxy : UIVisibilityProxy<Card>, ICardFeederButton {
  public ICardFeeder Feeder {
    get {
      return Content;
    }
  }
}
#pragma warning restore CS0436 // Must type exactly match
