/*
 * Lists the player's inventory, rebuilding the rows on each SetFilter. Start builds one filter
 * button per EFilter value and sends "Back" to the StateMachine; entering "Active" reapplies the
 * last filter, and entering "Inactive" closes the InventoryUILoader. Boosters and wildcards are
 * grouped by Id with a count; materials appear only when the player holds some.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's boosters, crafting materials and wildcards, one row per kind, shown through a
/// filter.
/// </summary>
public class InventoryUI : Singleton<InventoryUI>
{
	/// <summary>
	/// Which kind of item the list shows.
	/// </summary>
	public enum EFilter
	{
		All,
		Boosters,
		Materials,
		Wildcards
	}

	public Transform filterList;
	public GameObject filterButtonPrefab;
	public Transform itemList;
	public GameObject itemPrefab;
	public Button backButton;

	private StateMachine sm;
	private EFilter current = EFilter.All;

	protected override bool Persistent
	{
		get { return false; }
	}

	protected override void Awake()
	{
		base.Awake();
		sm = GetComponent<StateMachine>();
	}

	void Start()
	{
		backButton.onClick.AddListener(() => sm.SendEvent("Back"));
		// Buttons follow enum order; titles use keys built as "INVENTORY_" plus the upper-case
		// filter name.
		foreach (EFilter f in System.Enum.GetValues(typeof(EFilter)))
		{
			EFilter filter = f;
			GameObject go = Instantiate(filterButtonPrefab);
			go.transform.SetParent(filterList, false);
			InventoryFilterButtonUI b = go.GetComponent<InventoryFilterButtonUI>();
			b.filter = filter;
			b.title.text = ("INVENTORY_" + filter.ToString().ToUpper()).Localise();
			b.button.onClick.AddListener(() => SetFilter(filter));
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "Active")
		{
			SetFilter(current);
		}
		else if (change.To == "Inactive" && change.From != string.Empty && Singleton<InventoryUILoader>.Instance)
		{
			Singleton<InventoryUILoader>.Instance.Close();
		}
	}

	public void SetFilter(EFilter filter)
	{
		current = filter;
		// Only the chosen filter's button is shown as selected.
		foreach (InventoryFilterButtonUI b in filterList.GetComponentsInChildren<InventoryFilterButtonUI>())
		{
			b.SetSelected(b.filter == filter);
		}
		foreach (Transform child in itemList)
		{
			Destroy(child.gameObject);
		}

		Player player = Singleton<Session>.Instance.Player;
		if (filter == EFilter.All || filter == EFilter.Boosters)
		{
			foreach (FeederCard f in Kinds(player.FeederCards))
			{
				// The amount is how many of the player's boosters share this kind's Id.
				AddItem(f.onDemandSprite, f.cardName, player.FeederCards.FindAll(x => x.Id == f.Id).Count);
			}
		}
		if (filter == EFilter.All || filter == EFilter.Materials)
		{
			foreach (CraftingMaterial m in player.CraftingMaterials)
			{
				int n = player.GetCraftingMaterial(m);
				// Materials with a zero amount are left out.
				if (n > 0)
				{
					AddItem(m.onDemandUISprite, m.materialName, n);
				}
			}
		}
		if (filter == EFilter.All || filter == EFilter.Wildcards)
		{
			foreach (Wildcard w in Kinds(player.Wildcards))
			{
				AddItem(w.sprite, w.title, player.Wildcards.FindAll(x => x.Id == w.Id).Count);
			}
		}
	}

	void AddItem(OnDemandSprite sprite, string name, int amount)
	{
		GameObject go = Instantiate(itemPrefab);
		go.transform.SetParent(itemList, false);
		go.GetComponent<InventoryItemUI>().SetItem(sprite, name, amount);
	}

	/// <summary>
	/// One entry per Id, in first-seen order.
	/// </summary>
	static List<T> Kinds<T>(List<T> items) where T : ConfigResource
	{
		List<T> kinds = new List<T>();
		// Each item is checked against the kinds kept so far; e.g. Ids A, B, A, C give A, B, C.
		items.ForEach(x => { if (!kinds.Exists(y => y.Id == x.Id)) kinds.Add(x); });
		return kinds;
	}
}
