/*
 * Shows one archetype ability as an upgrade card and runs its upgrade flow. Setting Ability calls
 * Refresh, which rebuilds borders, texts, cost colours, lock state and the material icon's
 * SpriteStreamer. Refresh sets the fader alpha to 0, and Update keeps the card invisible until
 * that streamer reports ready. The button runs OnAction, which either shows a message box or calls
 * the static UpgradeAbility. UpgradeAbility spends gold and sends an "upgrade_ability" command;
 * only if the server's costs match the client's does it apply the level and skill-point changes
 * and run the callback that refreshes the card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AbilityUIElement : MonoBehaviour, IOnDemandDisplayStatus
{
	public TextMeshProUGUI title;
	public TextMeshProUGUI abilityCategory;
	public TextMeshProUGUI level;
	public TextMeshProUGUI goldCost;
	public TextMeshProUGUI materialCost;
	public Image materialImage;
	/// <summary>
	/// Fetched or added in Refresh; it stays null until Refresh gets past its NoUpgrade early
	/// return, and isReadyToDisplay treats null as ready.
	/// </summary>
	SpriteStreamer materialStreamer;
	public Button action;
	public Image BG;
	public Transform descriptionContainer;
	public EffectDescriptionUI effectDescriptionPrefab;
	public GameObject effectSpacerPrefab;
	public Image icon;
	public Image traitBorder;
	public Image buffBorder;

	public Color materialCostDefaultColor;
	public Color materialCostNotEnoughColor;
	public GameObject unlockEffect;
	public CanvasGroup fader;

	/// <summary>
	/// When true, Refresh hides the level, cost and action widgets and returns before the cost and
	/// streamer setup.
	/// </summary>
	public bool NoUpgrade { get; set; }

	ArchetypeAbility ability;
	public ArchetypeAbility Ability
	{
		get
		{
			return ability;
		}
		set
		{
			// The setter refreshes at once, so the value must be non-null because Refresh
			// dereferences it.
			ability = value;
			Refresh();
		}
	}

	void Start()
	{
		action.onClick.AddListener(() => { OnAction(); });
	}

	private void Update()
	{
		// This runs every frame, so the card becomes visible only once the material sprite has
		// streamed in after Refresh.
		fader.alpha = isReadyToDisplay ? 1f : 0f;
	}

	public bool isReadyToDisplay
	{
		get
		{
			if (materialStreamer)
			{
				if (!materialStreamer.isReadyToDisplay)
					return false;
			}

			return true;
		}
	}

	bool CanUpgrade(ref string reason)
	{
		// All three checks must pass. For example, Level 2 with cap 4, 10 material against a cost
		// of 8, and 500 gold against 300 gives true.
		if (ability.Level < ability.LevelCap && Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost() && Session.Instance.Player.Gold >= ability.GetUpgradeGoldCost())
			return true;
		return false;
	}

	void OnAction()
	{
		// The checks run in this order: level cap, then skill points, then material. Gold is not
		// checked here; UpgradeAbility passes the gold cost to SpendGold.
		if (ability.Level >= ability.LevelCap)
		{
			MessageBoxManager.Instance.Enqueue(string.Format("TAVERN_UPGRADE_HERO".Localise(), ability.abilityName.Localise()), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
		}
		else if (ability.Archetype.SkillPoints == 0)
		{
			// The requirement comes from a per-tier table indexed by the numeric value of
			// unlockTier.
			int requirement = SingletonConfig<Globals>.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier];
			MessageBoxManager.Instance.Enqueue(string.Format("No skill points left to upgrade {1}!".Localise(), requirement, ability.abilityName.Localise()), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
		}
		else if (Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.GetUpgradeMaterialCost())
		{
			// On success the callback redraws the card and spawns the unlock effect as a child of
			// this element.
			UpgradeAbility(ability, () =>
			{
				Refresh();
				GameObject go = GameObject.Instantiate<GameObject>(unlockEffect);
				go.transform.SetParent(transform, false);
			});
		}
		else
		{
			// The shortfall is cost minus owned; a cost of 8 with 3 owned reports 5. "Yes" opens
			// the dungeon picker for that material, and its back callback sends "Back" to the hero
			// management state machine.
			MessageBoxManager.Instance.Enqueue(string.Format("TAVERN_MISSING_MATERIAL".Localise(), ability.GetUpgradeMaterialCost() - Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial), ability.craftingMaterial.materialName.Localise()), false, new List<MessageBox.ButtonData>() { new MessageBox.ButtonDataAction("FE_YES".Localise(), x => { GoToRelevantDungeonUI.Open(() => { HeroManagementUI.Instance.GetComponent<StateMachine>().SendEvent("Back"); }, ability.craftingMaterial); }), new MessageBox.ButtonDataAction("FE_NO".Localise(), x => { }, MessageBox.ButtonData.ButtonType.Cancel) });
		}
	}

	public void Refresh()
	{
		// Trait abilities get the trait border, and every other type gets the buff border.
		if (ability.abilityType == ArchetypeAbility.AbilityType.Trait)
		{
			traitBorder.gameObject.SetActive(true);
			buffBorder.gameObject.SetActive(false);
		}
		else
		{
			traitBorder.gameObject.SetActive(false);
			buffBorder.gameObject.SetActive(true);
		}
		icon.sprite = ability.icon;

		title.text = ability.abilityName.Localise();
		// The key is built from the enum name and upper-cased, so Passive becomes
		// "HERO_ABILITY_PASSIVE".
		abilityCategory.text = ("HERO_ABILITY_" + ability.abilityType.ToString()).ToUpper().Localise();

		// Spawn the unique passive effect for abilities that have them
		if (ability.performerPrefab)
		{
			// Old description rows are cleared only when the ability has a performer prefab;
			// otherwise the container keeps its children.
			foreach (Transform child in descriptionContainer)
			{
				Destroy(child.gameObject);
			}
			int description_level = ability.Level + 1;
			if (NoUpgrade)
				description_level = ability.Level;

			ArchetypeAbilityPlayCard performer = ability.performerPrefab as ArchetypeAbilityPlayCard;
			if (performer)
			{
				// Only the OnAllyDead play condition adds a row, showing "WHEN_ALLY_DIES" with its
				// value hidden and its border made transparent.
				if (performer.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead)
				{
					GameObject description_go = GameObject.Instantiate(effectDescriptionPrefab.gameObject);
					description_go.transform.SetParent(descriptionContainer, false);
					EffectDescriptionUI desc = description_go.GetComponent<EffectDescriptionUI>();
					desc.effectName.text = "WHEN_ALLY_DIES".Localise();
					desc.effectValue.gameObject.SetActive(false);
					desc.effectBorder.color = Color.clear;
				}
			}
		}


		// This early return skips the cost, level and streamer setup. On a first Refresh,
		// materialStreamer therefore stays null and the card shows immediately.
		if (NoUpgrade)
		{
			level.gameObject.SetActive(false);
			materialCost.gameObject.SetActive(false);
			action.gameObject.SetActive(false);
			foreach (UIDesaturate cost in GetComponentsInChildren<UIDesaturate>())
			{
				cost.SetDesaturation(0f);
			}
			return;
		}

		int costMaterial = 0;
		int costGold = 0;
		materialCost.text = string.Format("{0}", ability.GetUpgradeMaterialCost());
		costMaterial = ability.GetUpgradeMaterialCost();
		costGold = ability.GetUpgradeGoldCost();
		goldCost.text = string.Format("{0}", ability.GetUpgradeGoldCost());
		action.GetComponentInChildren<TextMeshProUGUI>().text = "TAVERN_UPGRADE".Localise();
		// Each UIDesaturate that holds a cost label gets the normal colour when the player can
		// afford that cost, and the shortfall colour when not.
		foreach (UIDesaturate desaturate in GetComponentsInChildren<UIDesaturate>())
		{
			if (desaturate.Contains(materialCost))
			{
				if (Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= costMaterial)
					desaturate.SetDefaultColor(materialCost, materialCostDefaultColor);
				else
					desaturate.SetDefaultColor(materialCost, materialCostNotEnoughColor);
			}
			if (desaturate.Contains(goldCost))
			{
				if (Session.Instance.Player.Gold >= costGold)
					desaturate.SetDefaultColor(goldCost, materialCostDefaultColor);
				else
					desaturate.SetDefaultColor(goldCost, materialCostNotEnoughColor);
			}
		}


		// A non-negative Level means the ability is unlocked. Display is one-based: Level 2 with
		// cap 4 shows "<label>: 3/5".
		if (ability.Level >= 0)
		{
			level.text = string.Format("{2}: {0}/{1}", ability.Level + 1, ability.LevelCap + 1, "CM_SORTING_LEVEL".Localise());
			level.color = Color.white;
			foreach (UIDesaturate desaturate in GetComponentsInChildren<UIDesaturate>())
			{
				desaturate.SetDesaturation(0f);
			}
		}
		else
		{
			if (NoUpgrade)
			{
				foreach (UIDesaturate desaturate in GetComponentsInChildren<UIDesaturate>())
				{
					desaturate.SetDesaturation(0f);
				}
			}
			else
			{
				int requirement = SingletonConfig<Globals>.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier];
				// While locked, a tier requirement above the archetype's SkillLevel shows in red
				// and desaturates the card fully. For example, a requirement of 10 against
				// SkillLevel 7 shows the level-10 requirement.
				if (requirement > ability.Archetype.SkillLevel)
				{
					level.text = string.Format("Requires Hero Skill Level {0}".Localise(), requirement);
					level.color = Color.red;
					foreach (UIDesaturate desaturate in GetComponentsInChildren<UIDesaturate>())
					{
						desaturate.SetDesaturation(1f);
					}
				}
				else
				{
					// The requirement is met but the ability is still locked, so the card shows
					// the locked text at full colour.
					level.text = "TAVERN_LOCKED".Localise();
					level.color = Color.white;
					foreach (UIDesaturate desaturate in GetComponentsInChildren<UIDesaturate>())
					{
						desaturate.SetDesaturation(0f);
					}
				}
			}
		}

		// The existing streamer is reused or a new one is added. After the sprite is assigned, the
		// alpha is set to 0 so Update hides the card until loading finishes.
		materialStreamer = materialImage.GetComponent<SpriteStreamer>();
		if (materialStreamer == null)
		{
			materialStreamer = materialImage.gameObject.AddComponent<SpriteStreamer>();
		}
		materialStreamer.Sprite = ability.craftingMaterial.onDemandUISprite;
		fader.alpha = 0f;
	}

	public void ShowInfo()
	{
		string title = string.Empty;
		string content = string.Empty;

		// Only Trait, Active and Passive set the strings; any other type leaves them empty and no
		// box is queued.
		switch (ability.abilityType)
		{
			case ArchetypeAbility.AbilityType.Trait:
				title = "HERO_ABILITY_TRAIT".Localise();
				content = "HERO_ABILITY_EFFECT_TRAIT_DESC".Localise();
				break;

			case ArchetypeAbility.AbilityType.Active:
				title = "HERO_ABILITY_ACTIVE".Localise();
				content = "HERO_ABILITY_EFFECT_ACTIVE_DESC".Localise();
				break;

			case ArchetypeAbility.AbilityType.Passive:
				title = "HERO_ABILITY_PASSIVE".Localise();
				content = "HERO_ABILITY_EFFECT_PASSIVE_DESC".Localise();
				break;
		}

		if (title != string.Empty && content != string.Empty)
		{
			MessageBoxManager.Instance.Enqueue(string.Format("{0}:\n\n{1}", title, content), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
		}
	}

	void UnlockAbility()
	{

	}

	/// <summary>
	/// This method is static, so it works without a card instance. Everything inside runs in the
	/// callback given to SpendGold, and the connecting overlay pushed there is popped when the
	/// response arrives.
	/// </summary>
	public static void UpgradeAbility(ArchetypeAbility ability, System.Action on_complete)
	{
		Session.Instance.Player.SpendGold(ability.GetUpgradeGoldCost(), () =>
		{
			ConnectingUI.Instance.Push();
			CommandManager.Command c = new CommandManager.Command();
			c.cmd = "upgrade_ability";
			c.args.Add("archetype", ability.Archetype.Id);
			c.args.Add("ability", ability.Id);

			CommandManager.Packet e = new CommandManager.Packet();
			e.commands.Add(c);

			// The expected costs are captured before sending, so the response is compared with the
			// values the client used for this request.
			int gold_cost = ability.GetUpgradeGoldCost();
			int material_cost = ability.GetUpgradeMaterialCost();

			e.validate = delegate (System.Object response)
			{
				ConnectingUI.Instance.Pop();
				Debug.Log("Server  response: " + response);

				Newtonsoft.Json.Linq.JArray array = response as Newtonsoft.Json.Linq.JArray;
				// The response is read as a JArray whose first element holds a "resp" object with
				// integer gold_cost and material_cost fields.
				Newtonsoft.Json.Linq.JObject result = array[0]["resp"] as Newtonsoft.Json.Linq.JObject;

				int actual_gold_cost = (int)result["gold_cost"];
				int actual_material_cost = (int)result["material_cost"];
				if (actual_gold_cost != gold_cost)
				{
					Debug.Log("Expected: " + gold_cost + ", Server: " + actual_gold_cost);
				}
				if (actual_material_cost != material_cost)
				{
					Debug.Log("Expected: " + material_cost + ", Server: " + actual_material_cost);
				}
				// The cost has to match on the client and the server
				if (actual_gold_cost == gold_cost && actual_material_cost == material_cost)
				{
					// Material is deducted before Level changes, so GetUpgradeMaterialCost is read
					// at the same level as when material_cost was captured.
					Session.Instance.Player.AddCraftingMaterials(ability.craftingMaterial, -ability.GetUpgradeMaterialCost());
					ability.Level++;
					// Each field changes by exactly one. The completion callback runs after these
					// changes so its Refresh shows the new level, and the quest and analytics
					// hooks follow.
					ability.Archetype.SkillLevel++;
					ability.Archetype.SkillPoints--;
					if (on_complete != null)
					{
						on_complete();
					}
					SingletonConfig<QuestManager>.Instance.OnUpgradeAbility(ability.Archetype, ability);
					Analytics.OnArchetypeUpgradeAbility(ability.Archetype, ability, gold_cost, ability.craftingMaterial, material_cost);
					return true;
				}
				else
				{
					// On a cost mismatch no local state is changed, and false is returned to the
					// command system.
					return false;
				}
			};

			CommandManager.Instance.AddPacket(e);
		});
	}
}
