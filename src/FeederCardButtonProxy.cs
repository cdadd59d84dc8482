/*
 * Exposes the proxy's FeederCard content as the button's card feeder.
 */
using Newtonsoft.Json;
using UnityEngine;


public class FeederCardButtonProxy : UIVisibilityProxy<FeederCard>, ICardFeederButton {
    public ICardFeeder Feeder { get { return Content; } }
}
