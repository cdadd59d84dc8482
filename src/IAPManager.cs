/*
 * Sets up Unity Purchasing once and routes its callbacks. Initialise registers each id as a
 * consumable product and starts store initialisation with a single private instance as listener.
 * OnInitialized then exposes the controller and extensions through static properties and sets
 * Initialised. Each purchase the store reports is matched by product id to an IAP in the Shop,
 * which verifies it with the server. Because ProcessPurchase returns Pending, the store holds each
 * purchase until ConfirmPendingPurchase is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;

using Newtonsoft.Json;

public class IAPManager : IStoreListener
{
    public static IStoreController Controller { get; private set; }
    public static IExtensionProvider Extensions { get; private set; }

    /// <summary>
    /// Non-null once Initialise has run; it is used to reject a second call.
    /// </summary>
    private static IAPManager Instance { get; set; }
        
    // Is the IAP store initialised?
    public static bool Initialised { get; set; }

    // Can't set this default in C#5 :-(
    static IAPManager()
    {
        Initialised = false;
    }

    /// <summary>
    /// The private constructor means instances are created only by Initialise.
    /// </summary>
    private IAPManager() { }
    
    public static void Initialise(List<string> ids)
    {
        if (Instance != null)
        {
            Debug.LogError("trying to initialise IAPManager twice - this is a no no");
            return;
        }

        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach (string id in ids)
        {
            builder.AddProduct(id, ProductType.Consumable);
        }

        Instance = new IAPManager();

        // Initialisation completes through a callback: Controller stays null and Initialised false
        // until OnInitialized runs.
        UnityPurchasing.Initialize(Instance, builder);
    }

    #region IStoreListener implementation

    public void OnInitialized(IStoreController c, IExtensionProvider e)
    {
        Controller = c;
        Extensions = e;

        Initialised = true;
    }

    /// <summary>
    /// On failure, Controller is never set and Initialised stays false.
    /// </summary>
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogError("failed initialising iap manager: " + error);
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Debug.Log("ProcessPurchase: " + e.purchasedProduct.definition.id);

        // The product receipt is parsed as a JSON object, and only its Payload value is passed on.
        var receipt = JsonConvert.DeserializeObject<Dictionary<string,object>>(e.purchasedProduct.receipt);

        ProcessPurchase(e.purchasedProduct, receipt["Payload"]);
        // Pending leaves the purchase unconfirmed; IAP.OnPurchaseConfirmed calls
        // ConfirmPendingPurchase once the server has replied.
        return PurchaseProcessingResult.Pending;
    }

    static void ProcessPurchase(Product product, object receipt)
    {
        // Products with no matching IAP in the Shop are skipped and stay pending.
        IAP iap = SingletonConfig<Shop>.Instance.IAPs.Find(x => x.ProductId == product.definition.id);
        if (iap != null) 
        {
            iap.OnPurchaseConfirmed(product, receipt);
        }
    }

    public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
    {
        Debug.LogError("Purchase failed: " + i.definition.id + "(" + p + ")");

        if (KongregateAPI.GetAPI() != null)
        {
            KongregateAPI.GetAPI().Analytics.FinishPurchase("FAIL", null, new Dictionary<string, object>());
        }

        // This pops the connecting UI that IAP.InitiatePurchase pushed.
        Singleton<ConnectingUI>.Instance.Pop();
    }

    #endregion
}
