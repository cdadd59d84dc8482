/*
 * Effect that can be ended on demand: RemoveFreeze runs the finish handling and then destroys the
 * effect's GameObject.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/PreventCharging")]
public class PreventCharging : CardEffectBase
{
    [JsonProperty("text")]
    public string Text;

    public void RemoveFreeze()
    {
        OnFinished();
        Destroy(gameObject);
    }
}
