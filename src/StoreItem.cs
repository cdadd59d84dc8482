/*
 * Defines a configurable shop entry: its display data, payment options, reward contents and the UI
 * it spawns. Awake attaches one purchase component per purchase data entry, and InitiatePurchase
 * routes a buy through those components once the Shop singleton confirms stock. List-item and
 * content prefabs are loaded on demand and instantiated. Each is handed this item through every
 * StoreItemUIBase on its root, and unloaded again when those UIs report their destruction through
 * OnUIDestroyed. OnPurchaseValidated consumes the server's purchase response: it loads any missing
 * cards, grants everything to the player and shows the matching reward screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

[Serializable]
public class RuntimeStoreItemReference : RuntimeConfigResourceReference<StoreItem> {}

public class StoreItem : ConfigResource {
    public string Description { get {return description;} }

    [JsonProperty]
    public float order;
    [JsonProperty]
    public string itemName;
    [JsonProperty, SerializeField] private string description;
    [AdvancedInspector.Inspect, SerializeField, JsonProperty] private string category;
    /// <summary>
    /// This read-only property is serialized under the name id, so the JSON includes the resource
    /// Id.
    /// </summary>
    [JsonProperty("id")] private string jsonId { get { return Id; } }

    [JsonProperty, SerializeField] private List<StorePurchaseData> purchaseData;
    public OnDemandGameObject listItemPrefab;
    public OnDemandGameObject contentUIPrefab;

    [AdvancedInspector.Inspect, SerializeField] private RuntimeOnboardingStepReference onboardingStep;
    /// <summary>
    /// Only this id is read by the class; InstantiateListItemUI uses it to gate whether the item is
    /// listed.
    /// </summary>
    [JsonProperty("onboardingStep"), SerializeField, HideInInspector] private string onboardingStepId;
    public string OnboardingStepId { get { return onboardingStepId; } }

    [SerializeField, JsonProperty] private int discountPercentage;
    public int DiscountPercentage { get { return discountPercentage; } }

    public StorePurchaseData GetPurchaseData(StorePurchaseType t) {
        // List.Find returns the first entry of that type, or null when none matches.
        return purchaseData.Find(x => x.type == t);
    }

    public string Category { get { return category; } }

    /// <summary>
    /// Tallies every RewardContainer into per-kind totals. TryGetValue leaves n at 0 for a new key,
    /// so repeats add up: two containers of the same card with quantities 2 and 3 give 5. The
    /// else-if order means a basic reward is checked as a crafting material before gold, and
    /// containers matching no branch are ignored.
    /// </summary>
    public void GetContent(out Dictionary<Card, int> cards, out Dictionary<FeederCard, int> feederCards, out Dictionary<Wildcard, int> wildcards, out Dictionary<CraftingMaterial, int> materials, out int gold) {
        cards = new Dictionary<Card, int>();
        feederCards = new Dictionary<FeederCard, int>();
        wildcards = new Dictionary<Wildcard, int>();
        materials = new Dictionary<CraftingMaterial, int>();
        gold = 0;
        foreach(RewardContainer rc in GetComponents<RewardContainer>()) {
            int n;
            if(rc.IsCard()) {
                cards.TryGetValue(rc.card, out n);
                cards[rc.card] = n + rc.quantity;
            }
            else if(rc.IsFeederCard()) {
                feederCards.TryGetValue(rc.feederCard, out n);
                feederCards[rc.feederCard] = n + rc.quantity;
            }
            else if(rc.IsWildcard()) {
                wildcards.TryGetValue(rc.wildcard, out n);
                wildcards[rc.wildcard] = n + rc.quantity;
            }
            else if(rc.IsBasicReward() && rc.basicReward.IsCraftingMaterialReward()) {
                materials.TryGetValue(rc.basicReward.craftingMaterial, out n);
                materials[rc.basicReward.craftingMaterial] = n + rc.basicReward.GetReward();
            }
            else if(rc.IsBasicReward() && rc.basicReward.rewardType == Reward.RewardType.Gold) {
                gold += rc.basicReward.GetReward();
            }
        }
    }

    /// <summary>
    /// These are the instances spawned from the content and list-item prefabs, tracked so
    /// OnUIDestroyed can tell which prefab to unload.
    /// </summary>
    private GameObject contentUI, listItem;
    /// <summary>
    /// LoadOnDemandCards sets this when a download fails; OnPurchaseValidated reads it and clears
    /// it.
    /// </summary>
    private bool loadingError = false;

    protected override void Awake() {
        base.Awake();

        // Adds one payment component per purchase data entry; a type without a case adds nothing.
        // Cost and the non-generic InitiatePurchase both use GetComponent<StorePurchase>, so they
        // act on whichever of these components it returns.
        foreach(StorePurchaseData s in purchaseData) {
            switch(s.type) {
                case StorePurchaseType.Gems:
                    gameObject.AddComponent<GemPurchase>();
                    break;
                case StorePurchaseType.Fragments:
                    gameObject.AddComponent<FragmentPurchase>();
                    break;
                case StorePurchaseType.IAP:
                    gameObject.AddComponent<IAP>();
                    break;
                case StorePurchaseType.Free:
                    gameObject.AddComponent<FreePurchase>();
                    break;
            }
        }
    }

    public override void OnBeforeExportConfig () {
        base.OnBeforeExportConfig ();
    }

    public float Order { 
        get { 
            // While the Shop reports the item as Discounted, sorting uses the Discount component's
            // order instead of the configured one, so a discounted item needs that component.
            if((SingletonConfig<Shop>.Instance.GetStoreItemState(Id) & Shop.StoreItemState.Discounted) != 0) {
                return GetComponent<Discount>().order;
            }

            return order;
        }
    }

    public CommandManager.Command GetCommand() {
        // Builds the store_item_purchase server command, identifying this item by Id under
        // item_id.
        var cmd = new CommandManager.Command();
        cmd.cmd = "store_item_purchase";
        cmd.args.Add("item_id", Id);
        return cmd;
    }

    public void InitiatePurchase<T>(int quantity, int extra) where T : StorePurchase {
        var storeItemState = SingletonConfig<Shop>.Instance.GetStoreItemState(Id);
        // The purchase goes ahead when the item is not Limited, or when it still has stock. A
        // Limited item with nothing left shows a sold-out message box with a single OK button
        // instead.
        if((storeItemState & Shop.StoreItemState.Limited) == 0 || SingletonConfig<Shop>.Instance.GetStoreItemAmountLeft(Id) > 0) {
            // The analytics label strips (Clone) so that instantiated copies report the same name
            // as the resource.
            Analytics.OnNavAction("store", "store_item", SingletonConfig<Shop>.Instance.NavActionOrigin, "start_purchase " + name.Replace("(Clone)", string.Empty));
            // A component of type T must be present; Awake adds these from purchaseData.
            GetComponent<T>().InitiatePurchase(quantity, extra);
        }
        else {
            Singleton<MessageBoxManager>.Instance.Enqueue("SHOP_SOLD_OUT".Localise(),
                false,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                null);
        }
    }

    public void InitiatePurchase(int quantity, int extra) {
        this.InitiatePurchase<StorePurchase>(quantity, extra);
    }

    public IEnumerator LoadListItemUI() {
        yield return listItemPrefab.Load(this);
    }

    public IEnumerator InstantiateListItemUI(Transform parent) {
        // While GetStep returns a BuyCards step, only the pack it names is listed. An item tied to
        // an onboarding step is listed only when that BuyCards step has the same id.
        var buy_cards_step = Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BuyCards>();
        if(buy_cards_step != null && buy_cards_step.CardPackId != Id) {
            yield break;
        }

        if(!string.IsNullOrEmpty(OnboardingStepId)) {
            if(buy_cards_step == null || buy_cards_step.Id != OnboardingStepId) {
                yield break;
            }
        }

        // Dependencies load before instantiation, so UI components can read them when StoreItem is
        // assigned to them.
        if(GetComponent<OnDemandDependencies>() != null) {
            yield return GetComponent<OnDemandDependencies>().Load();
        }

        // The prefab is loaded here only if LoadListItemUI has not already done so.
        if(listItemPrefab.GetReference() == null) {
            yield return listItemPrefab.Load(this);
        }
        
        GameObject go = UnityEngine.Object.Instantiate(listItemPrefab.GetReference());
        // Assigning StoreItem triggers each UI component's setup, so every StoreItemUIBase on the
        // root is given this item before the object is parented.
        foreach(StoreItemUIBase s in go.GetComponents<StoreItemUIBase>()) {
            s.StoreItem = this;
        }

        listItem = go;
        go.transform.SetParent(parent, false);
    }

    /// <summary>
    /// This must finish before InstantiateContentUI, which instantiates whatever
    /// contentUIPrefab.GetReference returns. LoadAndInstantiateContentUI runs both in that order.
    /// </summary>
    public IEnumerator LoadContentUI() {
        if(GetComponent<OnDemandDependencies>() != null) {
            yield return GetComponent<OnDemandDependencies>().Load();
        }

        yield return contentUIPrefab.Load(this);
    }

    public void UnloadContentUI() {
        // Releases the content prefab and the on-demand dependencies that LoadContentUI loaded.
        contentUIPrefab.Unload ();

        if(GetComponent<OnDemandDependencies>() != null) {
            GetComponent<OnDemandDependencies>().Unload();
        }
    }

    public void InstantiateContentUI() {
        contentUI = UnityEngine.Object.Instantiate(contentUIPrefab.GetReference());
        foreach(StoreItemUIBase s in contentUI.GetComponents<StoreItemUIBase>()) {
            s.StoreItem = this;
        }
        contentUI.transform.SetParent(Singleton<FrontEnd>.Instance.ShopUILayer, false);
    }

    public IEnumerator LoadAndInstantiateContentUI() {
        yield return LoadContentUI();
        InstantiateContentUI();
    }

    /// <summary>
    /// StoreItemUIBase.OnDestroy calls this for each destroyed UI component. It clears the matching
    /// tracked instance and unloads that prefab, then unloads the dependencies whichever UI was
    /// destroyed.
    /// </summary>
    public void OnUIDestroyed(StoreItemUIBase ui) {
        if(ui.gameObject == contentUI && ui != null) {
            contentUI = null;
            contentUIPrefab.Unload();
        }
        else if(ui.gameObject == listItem && ui != null) {
            listItem = null;
            listItemPrefab.Unload();
        }

        if(GetComponent<OnDemandDependencies>() != null) {
            GetComponent<OnDemandDependencies>().Unload();
        }
    }

    public void CloseContentUI() {
        Destroy(contentUI);
    }

    public int Gems {
        get {
            // Only basic rewards of type Gems are summed; cards and other reward kinds are not
            // counted.
            var rewards = GetComponents<RewardContainer>();
            int gems = 0;
            foreach(RewardContainer c in rewards) {
                if(c.IsBasicReward() && c.basicReward.rewardType == Reward.RewardType.Gems) {
                    gems += c.basicReward.GetReward();
                }
            }

            return gems;
        }
    }

    /// <summary>
    /// Queues only cards that are neither loaded as resources nor already referenced on demand,
    /// then pumps the loader once per frame. An Update call returning false counts as a download
    /// failure: loadingError is set and the state machine receives DownloadFailed.
    /// </summary>
    private IEnumerator LoadOnDemandCards(List<List<Card.CardPersistence>> all_added_cards) {
        OnDemandReferenceLoader card_loader = new OnDemandReferenceLoader();
        foreach(List<Card.CardPersistence> added_cards in all_added_cards) {
            foreach(Card.CardPersistence cp in added_cards) {
                Card card = ConfigResourceManager.Instance.GetResource<Card>(cp.configId);

                if(card == null) {
                    var od = ConfigResourceManager.Instance.GetOnDemandResource<Card>(cp.configId);
                    if(od.GetReference() == null) {
                        card_loader.AddReference(od);
                    } 
                }
            }
        }

        card_loader.Load();
        while(!card_loader.HasLoaded) {
            if(card_loader.Update()) {
                if(card_loader.HasLoaded)
                    break;

                yield return new WaitForEndOfFrame();
            }
            else {
                loadingError = true;
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }
    }

    /// <summary>
    /// Expects a JSON array whose first element holds a resp object with added_cards,
    /// added_feeders, added_wildcards and quantity. Entry i of each list is granted in loop
    /// iteration i, so each list needs at least quantity entries.
    /// </summary>
    public IEnumerator OnPurchaseValidated(object response) {
        if(ShopUI.Instance != null) {
            // Closing the shop is blocked while rewards are granted and is re-enabled at the end
            // of the method.
            ShopUI.Instance.CanCloseUI = false;
        }

        JArray response_json = response as JArray;
        JObject command_response = response_json[0]["resp"] as JObject;

        var all_added_cards = JsonConvert.DeserializeObject<List<List<Card.CardPersistence>>>(command_response["added_cards"].ToString());
        var all_added_feeders = JsonConvert.DeserializeObject<List<Dictionary<string, int>>>(command_response["added_feeders"].ToString());
        var all_added_wildcards = JsonConvert.DeserializeObject<List<Dictionary<string, int>>>(command_response["added_wildcards"].ToString());
        var quantity = (int)command_response["quantity"];

        // Every card asset needed is loaded before anything is granted, so the lookups below can
        // fall back to on-demand references.
        yield return LoadOnDemandCards(all_added_cards);
        if(loadingError) {
            loadingError = false;
            yield break;
        }

        Singleton<ConnectingUI>.Instance.Pop();

        Analytics.OnNavAction("store", "store_item", SingletonConfig<Shop>.Instance.NavActionOrigin, "complete_purchase " + name.Replace("(Clone)", string.Empty));

        for (int i = 0; i < quantity; ++i) {
            var added_cards = all_added_cards [i];
            var added_feeders = all_added_feeders [i];
            var added_wildcards = all_added_wildcards [i];

            // Rewards
            foreach (RewardContainer container in GetComponents<RewardContainer>()) {
                // Each reward container grants its reward for this unit, with this unit's
                // server-chosen cards passed in.
                container.GiveReward("store_item", true, added_cards, null);
            }

            // Cards
            foreach (Card.CardPersistence card_persistence in added_cards) {
                Card added_card = ConfigResourceManager.Instance.GetResource<Card>(card_persistence.configId);
                if(added_card == null) {
                    var od = ConfigResourceManager.Instance.GetOnDemandResource<Card>(card_persistence.configId);
                    // Cards not resident as resources come from the on-demand references that
                    // LoadOnDemandCards loaded.
                    added_card = od.GetReference().GetComponent<Card>();
                }
                // The cards come from the server's response, so they are added locally without
                // notifying the server.
                Session.Instance.Player.AddCardToCollectionWithoutNotifyingServer(added_card, card_persistence);
                ReceivedRewardsManager.Instance.AddCardReward("store_item", added_card);
            }

            // Feeders
            foreach (string feeder_config_id in added_feeders.Keys) {
                Session.Instance.Player.AddFeederCard(ConfigResourceManager.Instance.GetResource<FeederCard> (feeder_config_id),
                    false, added_feeders[feeder_config_id], false);
                ReceivedRewardsManager.Instance.AddFeederCardReward("store_item",
                    ConfigResourceManager.Instance.GetResource<FeederCard>(feeder_config_id), added_feeders[feeder_config_id]);
            }

            // Wildcards
            foreach (string wildcard_config_id in added_wildcards.Keys) {
                Session.Instance.Player.AddWildcard(wildcard_config_id, false, added_wildcards[wildcard_config_id]);
                ReceivedRewardsManager.Instance.AddWildcardReward("store_item",
                    ConfigResourceManager.Instance.GetResource<Wildcard>(wildcard_config_id), added_wildcards[wildcard_config_id]);
            }

            // For card packs, the cards open in the card-opening UI, and the loop waits frame by
            // frame until that UI, the fusion UI and any pending duplicates are done. Other items
            // show a rewards screen built from the store_item reward bucket, which is then
            // cleared.
            if(category == "cards") {
                Onboarding.OnboardingManager.Instance.SendEvent("BoughtPack");

                CardOpeningUI.Instance.OpenCards(this);

                while (CardOpeningUI.IsActive() || CardFusionUI.Instance.IsActive() || Session.Instance.Player.Duplicates.Count > 0) {
                    yield return null;
                }
            }
            else {
                GameObject rewards_ui_go = GameObject.Instantiate(SingletonConfig<Globals>.Instance.specialOfferRewardsUIPrefab);
                RewardsReceivedUI ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
                if (ui) {
                    ui.transform.SetParent(Singleton<FrontEnd>.Instance.ShopUILayer, false);
                    ui.GenerateUI(new List<string>() { "store_item" });

                    ui.SetupDismissButtons((Action)(() => {
                        GameObject.Destroy(rewards_ui_go);
                    }));
                }

                ReceivedRewardsManager.Instance.Clear("store_item");
            }

            // The content popup is closed after each unit, and the shop state is pulled again
            // while the shop UI exists.
            Destroy(contentUI);
            contentUI = null;

            if(ShopUI.Instance != null) {
                SingletonConfig<Shop>.Instance.Pull();
            }
        }

        if(ShopUI.Instance != null) {
            ShopUI.Instance.CanCloseUI = true;
        }
    }

    public string Cost {
        get {
            return GetComponent<StorePurchase>().CostString;
        }
    }
}
