/*
 * Narrows a config resource reference so that it accepts only GameObjects with a Card component.
 */
using System;

[Serializable]
public class OnDemandCard : OnDemandConfigResource
{
    [AdvancedInspector.Inspect]
    public override UnityEngine.GameObject Reference
    {
        get
        {
            return base.Reference;
        }
        set
        {
            // A rejected value leaves the old reference in place. base.Reference is
            // OnDemandConfigResource's setter, so a ConfigResource is required as well.
            if (value.GetComponent<Card>() == null)
            {
                UnityEngine.Debug.LogError("[OnDemandConfigResource] Trying to reference something that's not a card - aborting");
                return;
            }

            base.Reference = value;
        }
    }
}
