/*
 * Shows the shop panel, whose contents depend on ContentFilter. Start wires the footer tabs and
 * the back, dimmer and gem store buttons. It also registers each tab and highlight object with the
 * activation controller, together with a condition on ContentFilter and the shop's item counts,
 * and Update checks these every frame. A tab click sets the filter and calls Refresh, which runs
 * DoRefresh as a coroutine: it waits for any running rebuild, clears the list, picks the items and
 * background colour, builds the rows and then sets ready. Once ready is set, Update closes the
 * shop if the list has no children.
 */
using Onboarding;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Displays all items available in the shop.
/// </summary>
public class ShopUI : Singleton<ShopUI> 
{
	/// <summary>
	/// Start groups these into two tab sets: Gems and Subscriptions show the gems and subscriptions
	/// tabs, while Cards, VIP and SpecialOffers show the cards, VIP and special offers tabs.
	/// </summary>
	public enum ShopContentFilter
	{
		Gems,
		Cards,
		Subscriptions,
		VIP,
		SpecialOffers
	}

	public Button VIPTab
	{
		get
		{
			return this.vipTab;
		}
	}

	public HorizontalLayoutGroup itemsList;
	public Button backButton;
	public Button dimmerButton;
	public Button gemStoreButton;
	public Color cardPacksBackgroundColor;
	public Color gemOffersBackgroundColor;
	public Color vipBackgroundColor;
	[SerializeField] private Color specialOffersBackgroundColor;
	public Image background;
	public ScrollRect scrollRect;
	public GameObject ui;

	// footer tabs
	[SerializeField] private Button subscriptionsTab;
	[SerializeField] private Image subscriptionsTabHighlight;
	[SerializeField] private Button gemsTab;
	[SerializeField] private Image gemsTabHighlight;
	[SerializeField] private Button cardsTab;
	[SerializeField] private Image cardsTabHighlight;
	[SerializeField] private Button vipTab;
	[SerializeField] private Image vipTabHighlight;
	[SerializeField] private Button specialOffersTab;
	[SerializeField] private Image specialOffersTabHighlight;

	[SerializeField] private VIPTimeUI vipTimePrefab;
	[SerializeField] private VIPDescriptionCurrentUI vipDescriptionCurrentPrefab;

	public ShopUI.ShopContentFilter ContentFilter { get; set; }

	public Globals.ECurrency selectedCurrency { get; set; }

	/// <summary>
	/// Set only by the gem store button. Back then restores the previous filter once instead of
	/// closing.
	/// </summary>
	private bool backToCardShop = false;
	private ShopUI.ShopContentFilter previous;

	private ActivationController activation = new ActivationController();

	protected override void Awake ()
	{
		base.Awake ();
		// The panel stays hidden until Open activates it.
		ui.SetActive (false);

		PerformingOnboardingSequence = false;
	}

	// prevent closing the ui while the onboarding sequence is playing
	public bool PerformingOnboardingSequence { get; set; }

	private void Start()
	{
		backButton.onClick.AddListener (() => {
			Back();
		});

		dimmerButton.onClick.AddListener (() => {
			Close();
		});

		gemStoreButton.onClick.AddListener (() => {
			previous = ContentFilter;
			ContentFilter = ShopContentFilter.Gems;
			backToCardShop = true;
			Refresh();
		});

		activation.Add(this.gemStoreButton.gameObject, () => ContentFilter != ShopUI.ShopContentFilter.Gems);
		// The subscriptions and gems tabs share one condition, so when the "subscriptions" list is
		// empty neither tab appears, even on the Gems filter.
		activation.Add(this.subscriptionsTab.gameObject, () => (ContentFilter == ShopUI.ShopContentFilter.Gems || ContentFilter == ShopUI.ShopContentFilter.Subscriptions) && SingletonConfig<Shop>.Instance.GetItems("subscriptions").Count > 0);
		activation.Add(this.gemsTab.gameObject, () => (ContentFilter == ShopUI.ShopContentFilter.Gems || ContentFilter == ShopUI.ShopContentFilter.Subscriptions) && SingletonConfig<Shop>.Instance.GetItems("subscriptions").Count > 0);
		activation.Add(this.cardsTab.gameObject, () => (ContentFilter == ShopUI.ShopContentFilter.Cards || ContentFilter == ShopUI.ShopContentFilter.VIP || ContentFilter == ShopUI.ShopContentFilter.SpecialOffers));
		activation.Add(this.vipTab.gameObject, () => (ContentFilter == ShopUI.ShopContentFilter.Cards || ContentFilter == ShopUI.ShopContentFilter.VIP || ContentFilter == ShopUI.ShopContentFilter.SpecialOffers));
		// The special offers tab also needs at least one item in the "special" list.
		activation.Add(this.specialOffersTab.gameObject, () => (ContentFilter == ShopUI.ShopContentFilter.Cards || ContentFilter == ShopUI.ShopContentFilter.VIP || ContentFilter == ShopUI.ShopContentFilter.SpecialOffers) && SingletonConfig<Shop>.Instance.GetItems("special").Count > 0);

		// Each highlight's condition matches exactly one filter value, so at most one highlight is
		// active.
		activation.Add(this.cardsTabHighlight.gameObject, () => ContentFilter == ShopUI.ShopContentFilter.Cards);
		activation.Add(this.gemsTabHighlight.gameObject, () => ContentFilter == ShopUI.ShopContentFilter.Gems);
		activation.Add(this.subscriptionsTabHighlight.gameObject, () => ContentFilter == ShopUI.ShopContentFilter.Subscriptions);
		activation.Add(this.vipTabHighlight.gameObject, () => ContentFilter == ShopUI.ShopContentFilter.VIP);
		activation.Add(this.specialOffersTabHighlight.gameObject, () => ContentFilter == ShopUI.ShopContentFilter.SpecialOffers);

		// Clears any listeners already on the button, so a click runs only the handler added here.
		specialOffersTab.onClick.RemoveAllListeners();
		specialOffersTab.onClick.AddListener(() => {
			// Clicking the tab that is already selected does not rebuild the list.
			if(ContentFilter != ShopContentFilter.SpecialOffers) {
				ContentFilter = ShopContentFilter.SpecialOffers;
				Refresh();
			}
		});

		vipTab.onClick.RemoveAllListeners();
		vipTab.onClick.AddListener(() => {
			if(ContentFilter != ShopContentFilter.VIP) {
				ContentFilter = ShopContentFilter.VIP;
				Refresh();
			}
		});

		cardsTab.onClick.RemoveAllListeners();
		cardsTab.onClick.AddListener(() => {
			if(ContentFilter != ShopContentFilter.Cards) {
				ContentFilter = ShopContentFilter.Cards;
				Refresh();
			}
		});

		gemsTab.onClick.RemoveAllListeners();
		gemsTab.onClick.AddListener(() => {
			if(ContentFilter != ShopContentFilter.Gems) {
				ContentFilter = ShopContentFilter.Gems;
				Refresh();
			}
		});

		subscriptionsTab.onClick.RemoveAllListeners();
		subscriptionsTab.onClick.AddListener(() => {
			if(ContentFilter != ShopContentFilter.Subscriptions) {
				ContentFilter = ShopContentFilter.Subscriptions;
				Refresh();
			}
		});

		ContentFilter = ShopContentFilter.Cards;

		// Close does nothing while this is false.
		CanCloseUI = true;
	}

	public void Back()
	{
		// For example, on Cards the gem store button stores previous = Cards and switches to Gems.
		// The first Back restores Cards and clears the flag, and a second Back closes the shop.
		if (backToCardShop)
		{
			ContentFilter = previous; 
			Refresh();
		}
		else
		{
			this.Close();
		}
		backToCardShop = false;
	}

	public bool CanCloseUI{ get; set; }

	public void Close()
	{
		if (CanCloseUI) 
		{
			SingletonConfig<Shop>.Instance.GetComponent<StateMachine>().SendEvent("Close");
			// Clearing ready stops Update's empty-list check from calling Close again on every
			// later frame.
			ready = false;
		}
	}

	private void Update()
	{
		activation.Update ();

		// ready is false for the whole rebuild, so the list being empty mid-refresh does not close
		// the shop.
		if (itemsList.transform.childCount == 0 && ready)
		{
			Close();
		}
	}

	public bool IsValidToDisplay()
	{
		// shop can't be displayed when card overlay is showing!
		if (CardOpeningUI.IsActive ())
			return false;

		return true;
	}

	private IEnumerator DoFocus(Transform t)
	{
		// Waits until the end of the current frame before the ScrollRect focuses on the transform.
		yield return new WaitForEndOfFrame();
		scrollRect.Focus(t);
	}

	public void Focus(Transform t)
	{
		StartCoroutine(DoFocus(t));
	}

	private bool ready = false;
	private bool refreshing = false;

	private void OnDisable()
	{
		// If the object is deactivated during a refresh, its coroutines stop before the flag is
		// cleared, and every later DoRefresh would wait on it forever.
		refreshing = false;
	}

	/// <summary>
	/// Overlapping calls run one after another; each pushes and pops ConnectingUI once, so
	/// the counts stay balanced.
	/// </summary>
	private IEnumerator DoRefresh()
	{
		// Each overlapping call polls once per frame until the running rebuild clears the flag.
		while (refreshing)
			yield return null;
		refreshing = true;

		ready = false;

		ConnectingUI.Instance.Push();

		// The list stays hidden from the moment its old rows are removed until the new rows are
		// built.
		itemsList.gameObject.SetActive(false);

		foreach (Transform child in itemsList.transform)
		{
			Destroy(child.gameObject);
		}

		// If no branch matches, the list stays empty and the background keeps its current colour.
		List<StoreItem> items = new List<StoreItem>();
		if (ContentFilter == ShopContentFilter.Cards) 
		{
			background.color = cardPacksBackgroundColor;
			items = SingletonConfig<Shop>.Instance.GetItems("cards");
		} 
		else if (ContentFilter == ShopContentFilter.Gems)
		{
			background.color = gemOffersBackgroundColor;
			items = SingletonConfig<Shop>.Instance.GetItems("gems");
		}
		else if (ContentFilter == ShopContentFilter.Subscriptions) 
		{
			background.color = gemOffersBackgroundColor;
			items = SingletonConfig<Shop>.Instance.GetItems("subscriptions");
		}
		else if (ContentFilter == ShopContentFilter.VIP) 
		{
			background.color = vipBackgroundColor;
			items = SingletonConfig<Shop>.Instance.GetItems("vip");
		}
		else if (ContentFilter == ShopContentFilter.SpecialOffers)
		{
			background.color = specialOffersBackgroundColor;
			items = SingletonConfig<Shop>.Instance.GetItems("special");
		}

		// Loads the shop's chosen references before any row is instantiated.
		yield return OnDemandReferenceLoader.Load(SingletonConfig<Shop>.Instance.GetBestItemsToLoad());

		// The VIP filter builds the time and description panels instead of a row for each item.
		if(ContentFilter == ShopContentFilter.VIP) {
			(Instantiate(vipTimePrefab.gameObject) as GameObject).transform.SetParent(itemsList.transform, false);
			(Instantiate(vipDescriptionCurrentPrefab.gameObject) as GameObject).transform.SetParent(itemsList.transform, false);
		}
		else {
			foreach (StoreItem item in items)
			{
				// Each row's coroutine runs on the Shop instance, and this loop waits for it to
				// finish before starting the next, so rows are added in list order.
				yield return SingletonConfig<Shop>.Instance.StartCoroutine(item.InstantiateListItemUI(itemsList.transform));
			}
		}

		// Waits for the end of the frame before showing the filled list.
		yield return new WaitForEndOfFrame();

		itemsList.gameObject.SetActive(true);

		ConnectingUI.Instance.Pop();

		// From here Update may close the shop if the rebuild produced no rows.
		ready = true;
		refreshing = false;
	}

	public void Refresh()
	{
		StartCoroutine(DoRefresh());
	}

	public void Open()
	{
		ui.SetActive(true);
		backButton.gameObject.SetActive(true);
		// Only the first Button found under this object is made interactable again.
		GetComponentInChildren<Button>().interactable = true;

		Refresh();

		// The "enter" event is sent only for the Cards and Gems filters. It reads ContentFilter as
		// it is when Open is called.
		if(ContentFilter == ShopContentFilter.Cards) {
			SingletonConfig<OnboardingManager>.Instance.SendEvent("OpenCardShop");
			Analytics.OnNavAction("store", "cards", SingletonConfig<Shop>.Instance.NavActionOrigin, "enter");
		}
		else if(ContentFilter == ShopContentFilter.Gems) {
			Analytics.OnNavAction("store", "gems", SingletonConfig<Shop>.Instance.NavActionOrigin, "enter");
		}
	}
	
	protected override void OnDestroy()
	{
		base.OnDestroy();

		// NOTE: be careful with checking SingletonConfig<Shop>, it's null throughout an entire game session on startup before the singleton is instantiated!
		if (SingletonConfig<Shop>.Instance)
			if (ContentFilter == ShopContentFilter.Cards) {
				// The "exit" events mirror the "enter" events in Open and use the filter active at
				// destruction.
				Analytics.OnNavAction("store", "cards", SingletonConfig<Shop>.Instance.NavActionOrigin, "exit");
			}
			else if (ContentFilter == ShopContentFilter.Gems) {
				Analytics.OnNavAction("store", "gems", SingletonConfig<Shop>.Instance.NavActionOrigin, "exit");
			}
	}
}
