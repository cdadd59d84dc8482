/*
 * Singleton component that mirrors the server's shop state and runs the shop UI's lifecycle. Pull
 * fetches store items, server time, advertising and VIP data. Between pulls, the realtime
 * callbacks registered in Awake and Start count the item, bonus and subscription timers down
 * locally. OpenShop pulls first; LoadUI then loads prefabs and item resources on demand, creates
 * StoreItem children, applies bonus content and sends "Open" to the state machine, and its
 * "ShopClosed" change runs UnloadUI. When no shop UI exists, Update surfaces an item the server
 * flagged once no other screen is showing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BestHTTP;
using AdvancedInspector;

public class Shop : SingletonConfig<Shop>
{
    /// <summary>
    /// Bit flags, so one item can hold several states at once; for example Available | Expires is
    /// 3. The checks below test single bits with &amp; rather than ==.
    /// </summary>
    [Flags]
    public enum StoreItemState
    {
        None = 0,          // default state
        Available = 1 << 0,
    	Expires = 1 << 1,
    	Discounted = 1 << 2,
    	Limited = 1 << 3,
    	Free = 1 << 4,
    	BonusContent = 1 << 5
    }

    [Serializable]
    public class PurchaseOption
    {
        public int amount;
        public int extra;
    }
    [SerializeField]
    [JsonProperty]
    private List<PurchaseOption> packPurchaseOptions;
    
	public List<PurchaseOption> PackPurchaseOptions { get { return packPurchaseOptions; } }

    /// <summary>
    /// One entry from the JSON array given to InitialiseSubscriptions. Decrement counts secondsLeft
    /// and secondsToNextCollection down and drops the entry when secondsLeft reaches zero.
    /// </summary>
    public class ServerSubscription
    {
        public string id;
        public bool collect;
        public int secondsLeft;
        public int secondsToNextCollection;
        public int maxStaminaBonusPercentage;
    }

    /// <summary>
    /// Server clock in seconds, set on every Pull and advanced by IncrementServerTimeSeconds
    /// between pulls.
    /// </summary>
    public long ServerTimeSeconds { get; set; }
    public string NavActionOrigin { get; set; }
    public List<ServerSubscription> ServerSubscriptions { get; private set; }

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<FeederCard> feederCardsToExclude;

    /// <summary>
    /// Product ids handed to IAPManager.Initialise the first time InitialiseIAPManager runs with a
    /// session key.
    /// </summary>
    [JsonProperty]
    [SerializeField]
    private List<string> productIds;

    public OnDemandGameObject shopUIPrefab;
    public OnDemandGameObject cardOpeningUIBGPrefab;
    public OnDemandGameObject cardOpeningUIPrefab;
    [SerializeField]
    private GameObject subscriptionCollectionUI;

	public class ServerBonusContent
	{
		public JObject content;
        public int secondsLeft;
		public int totalSeconds;
	}

    /// <summary>
    /// Per-item state parsed from the "storeItems" array in Pull. The whole list is replaced on
    /// each pull, and UpdateServerItems ticks its positive timers toward zero in between.
    /// </summary>
    public class ServerStoreItem
    {
        public string id;
        public int secondsLeft;
		public int totalSeconds;
        public int discountSecondsLeft;
        public int amountLeft;
        public int secondsToNextFree;
        public bool surface;

        public StoreItemState state;
		public List<ServerBonusContent> bonusContent;
		public List<string> bestItems;
    }

    public List<ServerStoreItem> ServerItems { get; set; }

    /// <summary>
    /// Only sets the flag; Update performs the surfacing later, once no shop UI exists and
    /// CanSurfaceItem allows it.
    /// </summary>
    public void RequestSurfaceItem()
    {
        if(ServerItems.Find(x => x.surface) != null)
        {
            surfaceItem = true;
        }
    }

    /// <summary>
    /// Returns the server item's own list, so callers share it rather than get a copy; an unknown
    /// id yields a new empty list.
    /// </summary>
    public List<string> GetBestItems(string id)
    {
		ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
        if(server_item == null)
        {
            return new List<string>();
        }
        return server_item.bestItems;
    }

    /// <summary>
    /// An unknown id reads as None, so every flag test on it is false.
    /// </summary>
    public StoreItemState GetStoreItemState(string id)
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
        if(server_item == null)
        {
            return StoreItemState.None;
        }
    	return server_item.state;
    }

    /// <summary>
    /// Like the other per-item getters here, an id missing from ServerItems reads as 0.
    /// </summary>
    public int GetStoreItemAmountLeft(string id)
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
		if(server_item == null)
		{
			return 0;
		}
        return server_item.amountLeft;
    }

    public int GetStoreItemSecondsLeft(string id)
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
        if(server_item == null)
		{
			return 0;
		}
        return server_item.secondsLeft;
    }

    public int GetStoreItemTotalSeconds(string id)
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
        if(server_item == null)
		{
			return 0;
		}
        return server_item.totalSeconds;
    }

    public int GetDiscountSecondsLeft(string id)
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
        if(server_item == null)
		{
			return 0;
		}
        return server_item.discountSecondsLeft;
    }

	public int GetSecondsToNextFree(string id)
	{
		ServerStoreItem server_item = ServerItems.Find(x => x.id == id);
		if (server_item == null)
		{
			return 0;
		}
		return server_item.secondsToNextFree;
	}

	/// <summary>
	/// Smallest positive secondsLeft among the item's bonus contents, with 0 meaning none is
	/// running. Example: values 0, 30, 10 skip the 0, take 30, then replace it with 10.
	/// </summary>
	public int GetBonusContentMinSecondsLeft(string id)
	{
		ServerStoreItem server_item = ServerItems.Find(x => x.id == id);

		if(server_item == null)
		{
			return 0;
		}
		
		int ret = 0;
		foreach(ServerBonusContent c in server_item.bonusContent)
		{
			if(c.secondsLeft > 0 && (ret == 0 || c.secondsLeft < ret))
			{
				ret = c.secondsLeft;
			}
		}
		return ret;
	}

	/// <summary>
	/// Picks the bonus entry by the same rule as GetBonusContentMinSecondsLeft and returns its
	/// totalSeconds, so the two can form a progress ratio. Example: entries (left 30, total 100)
	/// and (left 10, total 60) return 60.
	/// </summary>
	public int GetBonusContentMinTotalSeconds(string id)
	{
		ServerStoreItem server_item = ServerItems.Find(x => x.id == id);

		if (server_item == null)
		{
			return 0;
		}
		
		int ret = 0;
		int min_left = 0;
		foreach (ServerBonusContent c in server_item.bonusContent)
		{
			if (c.secondsLeft > 0 && (min_left == 0 || c.secondsLeft < min_left))
			{
				min_left = c.secondsLeft;
				ret = c.totalSeconds;
			}
		}
		return ret;
	}

    /// <summary>
    /// The id must be present: Find returns null for an absent id, and reading secondsLeft then
    /// throws a NullReferenceException.
    /// </summary>
    public int GetSubscriptionSecondsLeft(string id)
    {
        return ServerSubscriptions.Find(x => x.id == id).secondsLeft;
    }

    public int GetSubscriptionSecondsToNextCollection(string id)
    {
        return ServerSubscriptions.Find(x => x.id == id).secondsToNextCollection;
    }

    /// <summary>
    /// Largest bonus across the current subscriptions; 0 when the list is empty.
    /// </summary>
    public int GetSubscriptionMaxStaminaBonusPercentage()
    {
        int max = 0;
        foreach(ServerSubscription ss in ServerSubscriptions)
        {
            max = Mathf.Max(max, ss.maxStaminaBonusPercentage);
        }
        return max;
    }

    private StateMachine _SM;

    public StateMachine SM { get { return _SM; } }

    [HideInInspector]
    [JsonProperty]
    public List<string> cards;

    [Inspect]
    public override void OnBeforeExportConfig()
    {
        base.OnBeforeExportConfig();
    }

    public Sprite specialOfferSideButton;

	/// <summary>
	/// The lists are created here so the getters and Decrement work before the first Pull.
	/// Decrement is registered on a RealtimeManager fetched from this object.
	/// </summary>
	protected override void Awake ()
	{
		base.Awake();

        _SM = GetComponent<StateMachine>();

        ServerItems = new List<ServerStoreItem>();
        ServerSubscriptions = new List<ServerSubscription>();

        GetComponent<RealtimeManager>().Add(Decrement);
	}

    /// <summary>
    /// Iterates a copy because expired subscriptions are removed from ServerSubscriptions inside
    /// the loop, which would otherwise invalidate the enumerator. Both counters clamp at zero; for
    /// example, secondsLeft 3 minus 5 becomes 0 and the entry is removed.
    /// </summary>
    void Decrement(int seconds)
    {
        List<ServerSubscription> copy = new List<ServerSubscription>(ServerSubscriptions);
        foreach(ServerSubscription ss in copy)
        {
            ss.secondsToNextCollection -= seconds;
            if(ss.secondsToNextCollection <= 0)
            {
                ss.secondsToNextCollection = 0;
            }
            ss.secondsLeft -= seconds;
            if(ss.secondsLeft <= 0)
            {
                ss.secondsLeft = 0;
                ServerSubscriptions.Remove(ss);
            }
        }
    }

    /// <summary>
    /// On resume (p false), refreshes server data only while the shop is open. Pull without a
    /// callback reapplies bonus content to the existing items.
    /// </summary>
    void OnApplicationPause(bool p)
    {
        if(p == false && ShopUI.Instance != null)
        {
            if(_SM.CurrentState == "ShopOpen")
            {
                Pull();
            }
        }
    }

    /// <summary>
    /// Replaces any previous list. Each array element is first deserialized as a plain object, then
    /// re-serialized with ToString and read as a ServerSubscription.
    /// </summary>
    public void InitialiseSubscriptions(string data)
    {
        ServerSubscriptions = new List<ServerSubscription>();
        List<object> p = JsonConvert.DeserializeObject<List<object>>(data);
        foreach(object x in p)
        {
            ServerSubscriptions.Add(JsonConvert.DeserializeObject<ServerSubscription>(x.ToString()));
        }
    }

    /// <summary>
    /// Shows one collection dialog at a time for subscriptions marked collect, loading the
    /// Subscription resource first if needed. It waits until that entry's collect flag turns false
    /// before moving on; subscriptions whose resource is unknown are skipped.
    /// </summary>
    public IEnumerator ShowSubscriptionCollection()
    {
        List<ServerSubscription> subscriptions = ServerSubscriptions.FindAll(x => x.collect);
        foreach(ServerSubscription ss in subscriptions)
        {
            OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<Subscription>(ss.id);
            if(ocr != null)
            {
                if (ocr.GetReference() == null)
                {
                    yield return ocr.Load(this);
                }

                GameObject go = Instantiate(subscriptionCollectionUI);
                go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
                go.GetComponent<SubscriptionCollectionUI>().Initialise(ss, ocr.GetReference().GetComponent<Subscription>(), ss.secondsToNextCollection, ss.secondsLeft);
                while(ss.collect)
                {
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Fetches shop state for the current session. The connecting overlay is pushed and later
    /// popped only when both on_pulled and show_connecting_ui are set. If on_pulled is given it
    /// runs instead of ApplyServerItems; without it, the pulled items are applied to the existing
    /// StoreItem children.
    /// </summary>
    public void Pull(Action on_pulled = null, bool show_connecting_ui = true)
    {
        if(on_pulled != null && show_connecting_ui) ConnectingUI.Instance.Push();

        string url = string.Format("v1/player/shop?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey); 

        var request = new HTTPRequest(new Uri(Session.Instance.GetUri(url)), HTTPMethods.Get, (request_, response) =>
        {
            Debug.Log(response.DataAsText);

            if(on_pulled != null && show_connecting_ui) ConnectingUI.Instance.Pop();
            Dictionary<string, object> response_object = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            // Replaces ServerItems wholesale, then drops children the server no longer lists
            // before anything else reads them.
            ServerItems = JsonConvert.DeserializeObject<List<ServerStoreItem>>(response_object["storeItems"].ToString());
            RemoveUnusedItems();
            // Json.NET stores integers in an object dictionary as boxed long, which this unboxing
            // cast expects.
            ServerTimeSeconds = (long)response_object["serverTimeSeconds"];

            // response may not have advertising in it, in which case do nothing
            if(response_object.ContainsKey("advertising"))
            {
                GetComponent<Advertising>().OnPulled(response_object["advertising"].ToString());
            }

            // Unlike advertising, the vip key is read unconditionally.
            GetComponent<VIP>().Deserialize(response_object["vip"].ToString());

            if(on_pulled != null)
            {
                on_pulled();
            }
            else
            {
                ApplyServerItems();
            }

            return;
        });

        HTTPRequestManager.Instance.AddRequest(request, true);
    }

	// Use this for initialization
	void Start ()
	{
		// Registers the server clock and the item countdowns on a newly added RealtimeManager,
		// each called with a seconds count.
		RealtimeManager realtime_manager = gameObject.AddComponent<RealtimeManager>();
		realtime_manager.Add(IncrementServerTimeSeconds);
        realtime_manager.Add(UpdateServerItems);
	}

    void IncrementServerTimeSeconds(int seconds)
    {
        ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Only positive counters are decremented, and each is clamped at zero, so 0 keeps meaning
    /// expired or ready. For example, discountSecondsLeft 4 with seconds 10 becomes 0.
    /// </summary>
    void UpdateServerItems(int seconds)
    {
        foreach(ServerStoreItem ssi in ServerItems)
        {
            if(ssi.discountSecondsLeft > 0)
            {
                ssi.discountSecondsLeft = Mathf.Max(ssi.discountSecondsLeft - seconds, 0);
            }
            if(ssi.secondsToNextFree > 0)
            {
                ssi.secondsToNextFree = Mathf.Max(ssi.secondsToNextFree - seconds, 0);
            }
            if(ssi.secondsLeft > 0)
            {
                ssi.secondsLeft = Mathf.Max(ssi.secondsLeft - seconds, 0);
            }
            foreach(ServerBonusContent c in ssi.bonusContent)
            {
                if(c.secondsLeft > 0)
                {
                    c.secondsLeft = Mathf.Max(c.secondsLeft - seconds, 0);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilt from the child StoreItem components on every access and sorted ascending by Order,
    /// so each use walks the hierarchy again.
    /// </summary>
    public List<StoreItem> Items
    {
        get
        {
            List<StoreItem> items = GetComponentsInChildren<StoreItem>().ToList();
            items.RemoveAll(x => x == null);
            items.Sort((StoreItem x, StoreItem y) =>
            {
                if(x.Order < y.Order) return -1;
                else if(x.Order == y.Order) return 0;
                return 1;
            });
            return items;
        }
    }

    /// <summary>
    /// Subset of Items that also carry an IAP component, kept in the same Order sorting.
    /// </summary>
    public List<IAP> IAPs
    {
        get
        {
            List<IAP> ret = new List<IAP>();
            foreach(StoreItem x in Items)
            {
                if(x.GetComponent<IAP>() != null)
                {
                    ret.Add(x.GetComponent<IAP>());
                }
            }
            return ret;
        }
    }

    public List<StoreItem> GetItems(string category)
    {
        return Items.FindAll(x => x.Category == category);
    }

    /// <summary>
    /// While a shop UI exists, each frame only sets its active state from IsValidToDisplay.
    /// Surfacing is considered only when no shop UI exists.
    /// </summary>
    void Update()
    {
        if(ShopUI.Instance != null)
        {
            if(ShopUI.Instance.IsValidToDisplay())
            {
                ShopUI.Instance.gameObject.SetActive(true);
            }
            else
            {
                ShopUI.Instance.gameObject.SetActive(false);
            }
        }
        else if(surfaceItem && CanSurfaceItem())
        {
            SurfaceItem();
        }
    }

    /// <summary>
    /// Allows surfacing only on the front end with none of the listed screens, dialogs or
    /// onboarding conversations active; the checks stop at the first one that fails.
    /// </summary>
    bool CanSurfaceItem(GameObject ui = null)
    {
        if (FrontEnd.Instance == null) return false;
        if (CardOpeningUI.IsActive()) return false;
        if (FrontEnd.Instance.dungeons.CurrentState != "Inactive") return false;
        if (HeroManagementUI.Instance.SM.CurrentState != "Inactive") return false;
        if (PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") return false;
        if (GauntletUI.SM.CurrentState != "Inactive") return false;
        if (EvolutionUI.Instance.SM.CurrentState != "Inactive") return false;
        if (DailyLoginUI.Instance.IsActive()) return false;
        if (GoldConversion.Instance.IsOpen()) return false;
        if (ShopUI.Instance != null ) return false;
        if (QuestUI.Instance.SM.CurrentState != "Inactive") return false;
        if(DailyQuestsUI.Instance.IsActive()) return false;
        if (Onboarding.OnboardingManager.Instance.ActiveConversation != null) return false;
        if(FullScreenUI.Showing) return false;

        return true;
    }

    /// <summary>
    /// Collects the Card resources named in any item's bestItems that are known but not yet loaded;
    /// ids that are loaded or unknown are left out.
    /// </summary>
    public List<IOnDemandReference> GetBestItemsToLoad()
    {
		List<IOnDemandReference> references = new List<IOnDemandReference>();
		foreach (ServerStoreItem server_item in ServerItems)
		{
			foreach (string item_id in server_item.bestItems)
			{
				OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<Card>(item_id);
				if (ocr != null)
				{
					if (ocr.GetReference() == null)
					{
						references.Add(ocr);
					}
				}
			}
		}
		return references;
    }

    /// <summary>
    /// Pushes the overlay, then loads the prefabs plus unloaded StoreItem and best-item Card
    /// resources. It then creates the items with their bonus content, creates the UI and
    /// initialises IAP, and only then pops the overlay and runs on_finished.
    /// </summary>
    IEnumerator LoadUI(Action on_finished)
    {
        ConnectingUI.Instance.Push();

        System.GC.Collect();

        Canvas canvas = FrontEnd.Instance.FrontEndCanvas;

		OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
		loader.AddReference(shopUIPrefab);
		loader.AddReference(cardOpeningUIPrefab);
		loader.AddReference(cardOpeningUIBGPrefab);

		foreach(ServerStoreItem server_item in ServerItems)
		{
			OnDemandConfigResource item = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(server_item.id);
			if(item != null)
			{
				if (item.GetReference() == null)
				{
					loader.AddReference(item);
				}
			}

			foreach(string item_id in server_item.bestItems)
			{
				OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<Card>(item_id);
				if(ocr != null)
				{
					if (ocr.GetReference() == null)
					{
						loader.AddReference(ocr);
					}
				}
			}
		}

		loader.Load();

        // Steps the loader once per frame. A false return from Update counts as a failed download:
        // it sends DownloadFailed to the session state machine and ends the coroutine without
        // calling on_finished.
        while (loader.HasLoaded == false)
        {
			if(loader.Update() == true)
			{
				if (loader.HasLoaded == true)
				{
					break;
				}
				yield return new WaitForEndOfFrame();
			}
			else
			{
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
				yield break;
			}
        }

		// Needs the StoreItem resources loaded above, since InstantiateItem skips any whose
		// reference is still null.
		InstantiateItems();

        GameObject ui_instance = Instantiate(shopUIPrefab.GetReference());
        ui_instance.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);

        GameObject card_card_opening_ui = Instantiate(cardOpeningUIPrefab.GetReference());

        GameObject card_opening_bg = Instantiate(cardOpeningUIBGPrefab.GetReference());
        card_opening_bg.transform.SetParent(FrontEnd.Instance.BGCanvas.transform, false);
        // Starts hidden; the card opening UI receives it as its Background.
        card_opening_bg.gameObject.SetActive(false);

        CardOpeningUI opening_ui = card_card_opening_ui.GetComponent<CardOpeningUI>();
        opening_ui.Background = card_opening_bg;

        card_card_opening_ui.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);

        yield return new WaitForEndOfFrame();

        yield return InitialiseIAPManager();

        ConnectingUI.Instance.Pop();
        
        on_finished();
    }

    /// <summary>
    /// Static, so IAP initialisation happens at most once per run, whichever instance or coroutine
    /// calls it.
    /// </summary>
    private static bool initialised = false;

    /// <summary>
    /// Does nothing when already done or when there is no session key. Otherwise it holds the
    /// calling coroutine until IAPManager reports Initialised.
    /// </summary>
    IEnumerator InitialiseIAPManager()
    {
        if ((initialised == false) && (Session.Instance != null) && (Session.Instance.SessionKey != null))
        {
            initialised = true;
            IAPManager.Initialise(productIds);
            while (IAPManager.Initialised == false)
            {
                yield return null;
            }
        }
    }

	/// <summary>
	/// Returns the existing child with this id if there is one, so repeated calls do not duplicate
	/// items. Otherwise it clones the loaded prefab under this object so Items finds it. Returns
	/// null when the resource is unknown or not yet loaded.
	/// </summary>
	StoreItem InstantiateItem(string id)
	{
		OnDemandConfigResource item = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(id);
		if(item != null)
		{
            if (item.GetReference() != null)
            {
			    StoreItem storeItem = Items.Find(x => x.Id == id);
			    if (storeItem == null)
			    {
				    GameObject instantiatedItem = Instantiate(item.GetReference().gameObject);
				    instantiatedItem.transform.SetParent(transform);
				    return instantiatedItem.GetComponent<StoreItem>();
			    }
                else
                {
                    return storeItem;
                }
            }
        }
		return null;
	}

	void InstantiateItems()
	{
		foreach(ServerStoreItem server_item in ServerItems)
		{
			InstantiateItem(server_item.id);
		}
		RemoveUnusedItems();
		ApplyServerItems();
	}

	/// <summary>
	/// Rebuilds bonus content on every pull. Each entry's resourceType string is resolved with
	/// Type.GetType and must name a ConfigResource type, whose new component then loads the entry's
	/// JSON. Destroy is deferred, so the old components remain until the frame ends.
	/// </summary>
	void ApplyServerItems()
	{
		foreach (ServerStoreItem server_item in ServerItems)
		{
			StoreItem item = Items.Find(x => x.Id == server_item.id);
			if (item != null)
			{
                // remove any existing BonusContents
                item.GetComponents<BonusContent>().ToList().ForEach(x => Destroy(x));

				// add bonus content to the item for the respective items
				if ((server_item.state & StoreItemState.BonusContent) != 0)
				{
					foreach (ServerBonusContent p in server_item.bonusContent)
					{
						ConfigResource r = item.gameObject.AddComponent(Type.GetType(p.content["resourceType"].ToString())) as ConfigResource;
						r.LoadConfig(p.content.ToString());
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Destroys the StoreItem component of any child whose Id the server no longer lists.
	/// </summary>
	void RemoveUnusedItems()
	{
		foreach(StoreItem item in Items)
		{
			ServerStoreItem server_item = ServerItems.Find(x => x.id == item.Id);
			if (server_item == null)
			{
				Destroy(item);
			}
		}
	}	

	/// <summary>
	/// Destroys the created UIs and unloads their prefabs. It then waits a frame so the deferred
	/// Destroy calls finish before Resources.UnloadUnusedAssets releases what they referenced.
	/// </summary>
	IEnumerator UnloadUI()
	{		
        Destroy(ShopUI.Instance.gameObject);
        Destroy(CardOpeningUI.Instance.Background);
        Destroy(CardOpeningUI.Instance.gameObject);

		shopUIPrefab.Unload(true);
        cardOpeningUIPrefab.Unload(true);
        cardOpeningUIBGPrefab.Unload(true);

		yield return new WaitForEndOfFrame();

		AsyncOperation loader = Resources.UnloadUnusedAssets();
		while(loader.isDone == false)
		{
			yield return null;
		}
	}

    /// <summary>
    /// Opens only when no shop UI exists and the onboarding step ShopCanOpen is complete; otherwise
    /// it shows the locked message or logs an error. The filter and origin are applied after Pull
    /// and LoadUI finish, just before "Open" is sent, and a null filter falls back to
    /// GetDefaultFilter.
    /// </summary>
    public void OpenShop(ShopUI.ShopContentFilter? filter, string origin)
    {
        if(ShopUI.Instance == null)
        {
            if(Onboarding.OnboardingManager.Instance.HasCompleted("ShopCanOpen"))
            {
                Pull(() =>
                {
                    StartCoroutine(LoadUI(()=> 
                    {
                        ShopUI.Instance.ContentFilter = filter.HasValue ? filter.Value : GetDefaultFilter();
                        NavActionOrigin = origin;
                        _SM.SendEvent("Open");
                    }));
                });
            }
            else
            {
                MessageBoxManager.Instance.Enqueue("ONBOARDING_SHOP_LOCKED".Localise(), true, new List<MessageBox.ButtonData>(){new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)});
            }
        }
        else
        {
            Debug.LogError("Attempting to open shop but it is already open.");
        }
    }

    /// <summary>
    /// "ShopOpen" opens the UI that LoadUI created. "ShopClosed" unloads it only when reached from
    /// another state, so a change with an empty From does nothing.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if(change.To == "ShopOpen")
        {
            ShopUI.Instance.Open();
        }
        else if(change.To == "ShopClosed")
        {
            if(change.From != string.Empty)
            {
                StartCoroutine(UnloadUI());
            }
        }
    }

    public Sprite GetSpecialOfferSideButton()
    {
        return specialOfferSideButton;
    }

	/// <summary>
	/// True when any Free item's timer has run out, or when any Expires item still has both stock
	/// and time left.
	/// </summary>
	public bool ShouldShowAlert()
	{
		foreach (ServerStoreItem ssi in ServerItems)
		{
			if ((ssi.state & StoreItemState.Free) != 0 && ssi.secondsToNextFree <= 0)
			{
				return true;
			}

			if ((ssi.state & StoreItemState.Expires) != 0 && ssi.amountLeft > 0 && ssi.secondsLeft > 0)
			{
				return true;
			}
		}
		return false;
	}

    /// <summary>
    /// Uses the same expiring-offer test as ShouldShowAlert; otherwise falls back to Cards.
    /// </summary>
    public ShopUI.ShopContentFilter GetDefaultFilter()
    {
		foreach (ServerStoreItem ssi in ServerItems)
        {
			if ((ssi.state & StoreItemState.Expires) != 0 && ssi.amountLeft > 0 && ssi.secondsLeft > 0)
			{
                return ShopUI.ShopContentFilter.SpecialOffers;
			}
		}
        return ShopUI.ShopContentFilter.Cards;
    }

    /// <summary>
    /// Set by RequestSurfaceItem and cleared in SurfaceItem before the coroutine starts, so one
    /// request gives one attempt.
    /// </summary>
    bool surfaceItem = false;

    void SurfaceItem()
    {
        ServerStoreItem server_item = ServerItems.Find(x => x.surface);
        surfaceItem = false;
        if(server_item != null)
        {
            StartCoroutine(SurfaceItem(server_item.id));
        }
    }

    /// <summary>
    /// Loads and creates the item and its content UI behind the connecting overlay, then rechecks
    /// CanSurfaceItem because another screen may have opened during the loads. If showing is still
    /// allowed, it shows the content UI and sends a surface_store_item command whose response
    /// always validates. Otherwise the loaded content UI is unloaded again.
    /// </summary>
    IEnumerator SurfaceItem(string id)
    {
        ConnectingUI.Instance.Push();

        yield return InitialiseIAPManager();

        OnDemandConfigResource item = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(id);

        List<IOnDemandReference> references = new List<IOnDemandReference>();

        if (item != null)
        {
            if (item.GetReference() == null)
            {
                references.Add(item);
            }
        }

        yield return OnDemandReferenceLoader.Load(references);

        StoreItem instance = InstantiateItem(id);
        if(instance != null)
        {
            yield return instance.LoadContentUI();
        }

        if(instance != null && CanSurfaceItem())
        {
            instance.InstantiateContentUI();

            CommandManager.Command c = new CommandManager.Command();
            c.cmd = "surface_store_item";
            c.args.Add("item_id", id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(c);
            packet.validate = response => true;
            CommandManager.Instance.AddPacket(packet);
        }
        else if(instance != null)
        {
            instance.UnloadContentUI();
        }

        ConnectingUI.Instance.Pop();
    }
}
