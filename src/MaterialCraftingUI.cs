/*
 * Turns lower-rarity crafting materials or wildcards into items one rarity higher. Each Initialise
 * sets exactly one of material and wildcard, clearing the other, and opens the pop-up with a
 * starting amount. The other methods branch on material being null. SetAmount runs on every amount
 * change and recomputes the source item, the totals, the cost and whether Craft is allowed. Craft
 * hands the work to MaterialCrafting and calls SetAmount again when it finishes, so the counts and
 * the button match the new inventory.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pop-up that crafts a material or wildcard from ones of the rarity below, through
/// MaterialCrafting.
/// </summary>
public class MaterialCraftingUI : Singleton<MaterialCraftingUI>
{
	public GameObject ui;
	public MaterialForCraftingUI target;
	public MaterialForCraftingUI source;
	public TextMeshProUGUI amountText;
	public TextMeshProUGUI costText;
	public Button lessButton;
	public Button moreButton;
	public Button craftButton;
	public Button closeButton;

	private CraftingMaterial material;
	private Wildcard wildcard;
	private MaterialCrafting.CraftingRequirement requirement;
	private int amount;

	protected override bool Persistent
	{
		get { return false; }
	}

	void Start()
	{
		// The buttons only move amount by one; SetAmount clamps the result to at least 1.
		lessButton.onClick.AddListener(() => SetAmount(amount - 1));
		moreButton.onClick.AddListener(() => SetAmount(amount + 1));
		craftButton.onClick.AddListener(Craft);
		closeButton.onClick.AddListener(Close);
	}

	public bool IsOpen()
	{
		return ui.activeSelf;
	}

	public void Close()
	{
		ui.SetActive(false);
	}

	public void Initialise(Wildcard wc)
	{
		material = null;
		wildcard = wc;
		Open(SingletonConfig<MaterialCrafting>.Instance.GetWildcardRequirement(wc.rarity), 1);
	}

	/// <summary>
	/// required: how many the player needs; the amount starts at what is missing.
	/// </summary>
	public void Initialise(CraftingMaterial mat, int required)
	{
		material = mat;
		wildcard = null;
		// missing is zero or negative when the player already holds enough, and SetAmount then
		// raises it to 1. Example: 10 required with 7 held starts at 3.
		int missing = required - Singleton<Session>.Instance.Player.GetCraftingMaterial(mat);
		Open(SingletonConfig<MaterialCrafting>.Instance.GetMaterialRequirement(mat.rarity), missing);
	}

	void Open(MaterialCrafting.CraftingRequirement req, int start_amount)
	{
		// With no requirement for this rarity the pop-up stays closed, and requirement keeps its
		// previous value.
		if (req == null)
		{
			Debug.LogError("No crafting requirement for " + (material != null ? material.ToString() : wildcard.title));
			return;
		}
		requirement = req;
		ui.SetActive(true);
		SetAmount(start_amount);
	}

	void SetAmount(int value)
	{
		amount = Mathf.Max(1, value);
		// The source is the same kind of item one rarity below the requirement's rarity.
		Card.ECardRarity lower = requirement.rarity - 1;
		Player player = Singleton<Session>.Instance.Player;
		int held = 0;
		if (material != null)
		{
			target.Initialise(material, true);
			CraftingMaterial from = SingletonConfig<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>().Find(x =>
				x.materialType == material.materialType && x.element == material.element && x.rarity == lower);
			// At the lowest rarity no lower material exists: the source tile hides, held stays 0
			// and Craft stays disabled.
			source.gameObject.SetActive(from != null);
			if (from != null)
			{
				source.Initialise(from);
				held = player.GetCraftingMaterial(from);
			}
		}
		else
		{
			target.Initialise(wildcard, true);
			source.Initialise(SingletonConfig<CardManager>.Instance.GetWildcard(lower));
			held = player.Wildcards.FindAll(x => x.rarity == lower).Count;
		}
		target.SetNewAmount(amount);
		// Example: numMaterialsRequired 4 and amount 3 need 12 source items; a baseCost of 50
		// makes the cost 150.
		source.SetRequired(requirement.numMaterialsRequired * amount);
		amountText.text = amount.ToString();
		int cost = requirement.baseCost * amount;
		costText.text = cost.ToString();
		// Crafts only with the lower materials and the currency its rows show as needed.
		int balance = requirement.baseCurrency == Globals.ECurrency.Gems ? player.Gems : player.Gold;
		craftButton.interactable = held >= requirement.numMaterialsRequired * amount && balance >= cost;
	}

	void Craft()
	{
		// Runs after crafting. Calling SetAmount again with the same amount refreshes the held
		// counts and the button. The evolution screen is refreshed only while it is in its Details
		// state.
		System.Action done = () =>
		{
			SetAmount(amount);
			if (EvolutionUI.Instance && EvolutionUI.Instance.SM.CurrentState == "Details")
			{
				EvolutionUI.Instance.RefreshUI();
			}
		};
		if (material != null)
		{
			SingletonConfig<MaterialCrafting>.Instance.CraftMaterial(material, amount, done);
		}
		else
		{
			SingletonConfig<MaterialCrafting>.Instance.CraftWildcard(wildcard, amount, done);
		}
	}
}
