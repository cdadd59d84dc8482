using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveOpenFreePack : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveOpenFreePack()
    {
    }

    //---------------------------------------------------------
    public int OnFreePackOpened()
    {
        int overflow = this.AddProgress(1);

        return overflow;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            return string.Format("Open {0} Free Pack(s)".Localise("DM_CLAIM_FREE_PACKS"), this.quantity);
        }
    }

    //---------------------------------------------------------
    public override void Go()
    {
        Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quest");
	}
}
