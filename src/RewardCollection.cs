/*
 * Builds reward icon GameObjects from prefabs, places them into one of several containers keyed by
 * capacity, then lays them out and animates them in. Initialise turns the reward collections into
 * a flat RewardItem list and picks a container sized for that count. It then sends each item
 * through CreateRewardCollectionItemGO, which hands off to the static Create*GO factories and
 * parents each result into the container. Components whose graphics load on demand go into
 * waitingForGraphics, which isReadyToDisplay polls and prunes. The calls run in order: Initialise,
 * then Layout, then Reveal, with Update driving Reveal's auto-scroll and Clear emptying the
 * containers between uses.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements IOnDemandDisplayStatus so a parent can poll this collection the same way this class
/// polls each reward's graphics.
/// </summary>
public class RewardCollection : MonoBehaviour, IOnDemandDisplayStatus
{
	[AdvancedInspector.Inspect]
	public RewardContainerDictionary    RewardContainers;
    [UnityEngine.SerializeField]
    private GameObject[]                scrollPanelAssets;
    [UnityEngine.SerializeField]
    private RectMask2D                  scrollViewMask;
    [UnityEngine.SerializeField]
    private ScrollRect                  scrollRect;
	[UnityEngine.SerializeField]
	private Sprite 						redCross;
    [System.Serializable]
    public class RewardContainer
    {
        /// <summary>
        /// Selects whether Layout or Positions is used. The Inspect attributes on those two fields
        /// show only the one that matches.
        /// </summary>
        public enum EType
        {
            Layout = 0,
            PositionList
        };

        public EType                        Type;
		public GameObject 					Container;
        [AdvancedInspector.Inspect("IsLayoutType")]
        public LayoutGroup                  Layout;
        [AdvancedInspector.Inspect("IsPositionListType")]
        public List<Transform>              Positions;

        /// <summary>
        /// Index of the next unused Positions slot. AddItem advances it and Clear resets it to 0.
        /// </summary>
        private int                         currItem;

        /// <summary>
        /// Referenced by name in the Inspect attribute on Layout, which shows that field only for
        /// Layout containers.
        /// </summary>
        private bool IsLayoutType()
        {
            return Type == EType.Layout;
        }

        private bool IsPositionListType()
        {
            return Type == EType.PositionList;
        }

        /// <summary>
        /// For a position list, each item goes into the next free slot. Once every slot is used,
        /// later items are left where Instantiate put them and never parented. With three
        /// positions, the fourth call finds currItem 3, fails 3 &lt;= 2, and leaves the item as it
        /// was. A layout container takes every item with no cap.
        /// </summary>
        public void AddItem(Transform t)
        {
            if(IsPositionListType())
            {
                if( currItem <= Positions.Count - 1 )
                {
                    // Passing false keeps the prefab's local position, rotation and scale, so the
                    // item lands at the slot's origin instead of keeping its world placement.
                    t.SetParent( Positions[currItem], false );
                    currItem++;
                }
            }
            else
            {
                t.SetParent( Layout.transform, false );
            }
        }

        /// <summary>
        /// Resets the slot index and removes every direct child of every slot, or of the layout.
        /// Destroy takes effect only at the end of the frame, so each child is also deactivated at
        /// once. Layout and Reveal skip children whose activeSelf is false, so items cleared in the
        /// same frame are not counted.
        /// </summary>
        public void Clear()
        {
            currItem = 0;
            if(IsPositionListType())
            {
                foreach (Transform pos in Positions)
                {
                    foreach (Transform t in pos)
                    {
						GameObject.Destroy(t.gameObject);
						t.gameObject.SetActive( false );
                    }
                }
            }
            else
            {
                foreach (Transform t in Layout.transform)
                {
					GameObject.Destroy(t.gameObject);
					t.gameObject.SetActive( false );
                }
            }
        }

        /// <summary>
        /// Turns the BG object of each RewardUI among the direct children on or off. Children
        /// without a RewardUI or without a BG are skipped.
        /// </summary>
        public void SetBGActive(bool add_bg)
        {
            if(IsPositionListType())
            {
                foreach (Transform pos in Positions)
                {
                    foreach (Transform t in pos)
                    {
                        RewardUI reward_ui = t.GetComponent<RewardUI>();
                        if (reward_ui && reward_ui.BG)
                        {
                            reward_ui.BG.gameObject.SetActive(add_bg);
                        }
                    }
                }
            }
            else
            {
                foreach( Transform t in Layout.transform )
                {
                    RewardUI reward_ui = t.GetComponent<RewardUI>();
                    if (reward_ui && reward_ui.BG)
                    {
                        reward_ui.BG.gameObject.SetActive(add_bg);
                    }
                }
			}
		}
    };

    [System.Serializable]
    public class RewardContainerDictionary : AdvancedInspector.UDictionary<int, RewardContainer> { };

    /// <summary>
    /// Components that must report ready before isReadyToDisplay returns true. Clear and both paths
    /// of Initialise replace it with a new list. While it is still null the collection counts as
    /// ready.
    /// </summary>
    private List<IOnDemandDisplayStatus> waitingForGraphics;
    /// <summary>
    /// Each poll removes the entries that are now ready, so the list only shrinks and a removed
    /// entry is never checked again. Walking backwards keeps RemoveAt from shifting entries the
    /// loop has not reached yet. For example, [A ready, B not, C ready] becomes [B] and returns
    /// false.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            if(waitingForGraphics != null)
            {
                for (int i = waitingForGraphics.Count - 1; i >= 0; i--)
                {
                    if(waitingForGraphics[i].isReadyToDisplay)
                    {
                        waitingForGraphics.RemoveAt(i);
                    }
                }

                return waitingForGraphics.Count == 0;
            }

            return true;
        }
    }

    /// <summary>
    /// Set by EnsureActiveContainer. Layout, Desaturate, Reveal and UpdateScrolling all use its
    /// Layout transform, so those paths need a container whose Layout is assigned.
    /// </summary>
    private RewardContainer         ActiveContainer;

    public float                    PerRewardDelay;
    public float                    RewardAppearTime;
    public AudioSource              rewardAudio;

    /// <summary>
    /// Gap in local units between neighbouring items in the width formulas of Layout and Reveal.
    /// </summary>
    private const float             LAYOUT_SPACE = 15f;

    /// <summary>
    /// Set by Reveal and read every frame by UpdateScrolling. The scroll runs only while this is
    /// true.
    /// </summary>
    private bool                    isScrolling;
    /// <summary>
    /// Speed of the auto-scroll in local units per second: one item step, width plus gap, for each
    /// per_reward_delay.
    /// </summary>
    private float                   scrollSpeed;
    /// <summary>
    /// Seconds of scrolling still to run. UpdateScrolling counts it down and stops once it reaches
    /// zero or below.
    /// </summary>
    private float                   scrollTimer;

	/// <summary>
	/// True only in Gauntlet mode while the GauntletUI flag is on. Under it, non-neutral crafting
	/// materials and feeder cards are shown as unknown items of their rarity.
	/// </summary>
	private static bool DoShowAmbiguousRewards
	{
		get
		{
			return (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet && GauntletUI.DO_SHOW_AMBIGUOUS_REWARDS);
		}
	}

    /// <summary>
    /// Runs every frame. UpdateScrolling returns at once unless Reveal has started a scroll.
    /// </summary>
    void Update()
    {
        UpdateScrolling();
    }

    /// <summary>
    /// Slides the layout left by scrollSpeed times deltaTime each frame. The timer is checked
    /// before it is decreased, so the frame that finds it at zero still moves. With width 100, gap
    /// 15 and a delay of 0.5, the speed is 230 per second; five items give a 2 second timer, which
    /// covers about 460 units, or four item steps.
    /// </summary>
    void UpdateScrolling()
    {
        if (!isScrolling || ActiveContainer == null || ActiveContainer.Layout == null)
        {
            return;
        }

        // This local hides Component.transform and refers to the layout's RectTransform, not this
        // object's.
        RectTransform transform = ActiveContainer.Layout.transform as RectTransform;
        Vector3 adjustedPosition = transform.localPosition;
        adjustedPosition.x -= scrollSpeed * Time.deltaTime;
        transform.localPosition = adjustedPosition;
        // Ending the scroll gives control back to ScrollRect so the user can drag the row.
        if (scrollTimer <= 0)
        {
            isScrolling = false;
            scrollRect.enabled = true;
        }
        else
        {
            scrollTimer -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Empties every container and starts a fresh waiting list. ActiveContainer is kept, so a later
    /// Reveal reuses it.
    /// </summary>
    public void Clear()
    {
        foreach (KeyValuePair<int, RewardContainer> dictionary in RewardContainers)
        {
            dictionary.Value.Clear();
        }

        // A fresh list drops components of destroyed items, so they can no longer hold back
        // isReadyToDisplay.
        waitingForGraphics = new List<IOnDemandDisplayStatus>();
    }

	/// <summary>
	/// Passes a null sprite, so the icon streams in from the material's onDemandUISprite. Rarity
	/// stars are on, and the empty name leaves the title chosen by material type.
	/// </summary>
	public static GameObject CreateMaterialGO(CraftingMaterial material, bool large, bool show_values, int quantity)
	{
		return CreateMaterialGO(null, quantity, material.materialType, string.Empty, show_values, large, true, material.rarity, material.onDemandUISprite);
	}

    /// <summary>
    /// Instantiates the large or small material prefab. It picks title and body keys by material
    /// type, and other types leave both empty. It then fills the RewardUI and PreviewableRewardUI
    /// that the prefab carries.
    /// </summary>
    public static GameObject CreateMaterialGO( Sprite sprite, int quantity, CraftingMaterial.MaterialType material_type, string name, bool show_values, bool large, bool show_rarity=false, Card.ECardRarity rarity=Card.ECardRarity.Common, OnDemandSprite on_demand_sprite=null )
    {
        GameObject go = null;
        if( large )
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.largeMaterialRewardUIPrefab);
        }
        else
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.smallMaterialRewardUIPrefab);
        }

        string body = string.Empty;
        string title = string.Empty;
        switch (material_type)
        {
            case CraftingMaterial.MaterialType.HeroCrystal:
                {
                    title = StringExtension.Localise("INVENTORY_HERO_CRYSTAL");
                    body = StringExtension.Localise("INVENTORY_HERO_CRYSTAL_USE");
                }
                break;
            case CraftingMaterial.MaterialType.HeroRune:
                {
                    title = StringExtension.Localise("INVENTORY_HERO_RUNE");
                    body = StringExtension.Localise("INVENTORY_HERO_RUNE_USE");
                }
                break;
            case CraftingMaterial.MaterialType.EvolutionMaterial:
				{
					title = StringExtension.Localise("INVENTORY_EVO_MATERIAL");
					body = StringExtension.Localise("INVENTORY_EVO_MATERIAL_USE");
				}
				break;
        }

		// A non-empty name replaces the type-based title with Localise(name). Callers pass a
		// material name, a rarity name or "?".
		if( name != string.Empty )
		{
			title = StringExtension.Localise(name);
		}

        RewardUI reward_ui = go.GetComponent<RewardUI>();
        if( reward_ui )
        {
			// With no sprite, the icon is fed by a SpriteStreamer, reusing one already on the icon
			// or adding one. Alpha is set to 0 so nothing shows until onComplete restores alpha 1,
			// with the original RGB kept in the captured tempCol.
			if(sprite == null)
			{
				Color tempCol = reward_ui.icon.color;
				SpriteStreamer streamer = reward_ui.icon.GetComponent<SpriteStreamer>();
				if (streamer == null)
				{
					streamer = reward_ui.icon.gameObject.AddComponent<SpriteStreamer>();
				}
				tempCol.a = 0;
				reward_ui.icon.color = tempCol;
				streamer.onComplete = () =>
				{
					tempCol.a = 1;
					reward_ui.icon.color = tempCol;
				};

				// onComplete is set before the sprite is assigned, so the handler is already in
				// place when loading is requested.
				streamer.Sprite = on_demand_sprite;
			}
			else
			{
				reward_ui.icon.sprite = sprite;
			}
            // The count is hidden unless show_values is set and quantity is positive. Large
            // prefabs show "x{n}" only above 1, and small ones show the bare number. For example,
            // large with 1 stays hidden, small with 1 shows "1", and -1 stays hidden.
            reward_ui.SetQuantityActive(false);
            if( show_values
                && quantity > 0)
            {
                if( large )
                {
                    if( quantity > 1 )
                    {
                        reward_ui.SetQuantityActive(true);
                        reward_ui.quantity.text = string.Format("x{0}", quantity);
                    }
                }
                else
                {
                    reward_ui.SetQuantityActive(true);
				    reward_ui.quantity.text = string.Format("{0}", quantity);
                }
            }
            // Stars show only on large prefabs with show_rarity. The rarity enum is cast straight
            // to an index into CardManager.rarityIcons, so that array must follow the enum order.
            reward_ui.stars.gameObject.SetActive(show_rarity && large);
            if( show_rarity && large)
            {
                reward_ui.stars.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)rarity];
            }
            if( reward_ui.Title )
            {
                reward_ui.Title.text = title;
            }
        }

        // The preview component gets the same title and body as the label.
        PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
        if( preview_ui )
        {
            preview_ui.TitleText = title;
            preview_ui.Body = body;
        }

        return go;
    }
    
    /// <summary>
    /// A null feeder_card means an unknown card of the given rarity. custom_content_action builds a
    /// new display copy each time it runs. The large path calls it on each click, and the small
    /// path hands it to the preview UI.
    /// </summary>
    public static GameObject CreateFeederCardGO(FeederCard feeder_card, Card.ECardRarity rarity, bool large, bool show_values, int quantity)
    {
        GameObject go = null;

        System.Func<GameObject> custom_content_action = () =>
        {
            if( feeder_card != null )
            {
                GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUIPrefab);
                // The copy made for the popup has its button listeners removed before it is
                // returned.
                obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                obj.GetComponentInChildren<FeederCardButton>().Card = feeder_card;
                obj.GetComponent<RewardUI>().SetQuantityActive(false);
                return obj;
            }
            else
            {
                GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUnknownUIPrefab);
                obj.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
                obj.GetComponent<RewardUI>().SetQuantityActive(false);

				obj.GetComponentInChildren<FeederCardButton>().SetIconToNeutralAndDesaturate(rarity);

                return obj;
            }
        };

        // A large known card uses the completion-screen prefab and shows "x{n}" only when
        // show_values is set and quantity is over 1. The unknown prefab always gets "x{n}" text
        // and leaves the count's visibility as the prefab sets it.
        if ( large )
        {
            if( feeder_card != null )
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.completionScreenFeederCardRewardUIPrefab);
                go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                go.GetComponentInChildren<FeederCardButton>().Card = feeder_card;

				RewardUI reward_ui = go.GetComponent<RewardUI>();
                if(reward_ui)
                {
                    if( show_values && quantity > 1 )
                    {
                        reward_ui.quantity.text = string.Format("x{0}", quantity);
                        reward_ui.SetQuantityActive(true);
                    }
                    else
                    {
                        reward_ui.SetQuantityActive(false);
                    }
				}
            }
            else
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUnknownUIPrefab);
                go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;

                go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);

				go.GetComponentInChildren<FeederCardButton>().SetIconToNeutralAndDesaturate(rarity);
			}

			// A click plays the button sound and queues a message box with the title and usage
			// text and a single OK button. Its content comes from custom_content_action at click
			// time, so each click instantiates a new object.
			Button button = go.GetComponentInChildren<Button>();
            if( button )
            {
                button.onClick.AddListener( () =>
                    {
                        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                        Singleton<MessageBoxManager>.Instance.Enqueue( 
                            string.Format("{0}:\n\n{1}", StringExtension.Localise("INVENTORY_FEEDER_CARD"), StringExtension.Localise("INVENTORY_FEEDER_CARD_USE")), 
                            true, new List<MessageBox.ButtonData>{ new MessageBox.ButtonData( StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, null, null, custom_content_action() );
                    } );
            }
        }
        else
        {
            // The small icon is chosen by casting the card's element to an index into
            // feederCardSmallIcons. The stars are chosen by rarity from cardRewardRarityIcons, so
            // both arrays must follow their enum order.
            go = Instantiate(SingletonConfig<Globals>.Instance.smallCardRewardUIPrefab);
            PreviewableRewardUI previewable_reward_ui = go.GetComponent<PreviewableRewardUI>();
            if ( previewable_reward_ui )
            {
                if( show_values
                    && quantity > 0)
                {
                    previewable_reward_ui.quantity.text = string.Format("x{0}", quantity);
                    previewable_reward_ui.SetQuantityActive(true);
                }
                else
                {
                    previewable_reward_ui.SetQuantityActive(false);
                }

                if( feeder_card != null )
                {
                    previewable_reward_ui.icon.sprite = SingletonConfig<Globals>.Instance.feederCardSmallIcons[(int)feeder_card.Element];
                    previewable_reward_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)feeder_card.rarity];
                }
                else
                {
	                previewable_reward_ui.icon.sprite = SingletonConfig<Globals>.Instance.feederCardUnknownSmallIcon;
                    previewable_reward_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)rarity];
                }
                previewable_reward_ui.stars.gameObject.SetActive(true);

                // The factory itself is handed over, not an object it has already built.
                previewable_reward_ui.CreateCustomContent = custom_content_action;
                previewable_reward_ui.TitleText = StringExtension.Localise("INVENTORY_FEEDER_CARD");
                previewable_reward_ui.Body = StringExtension.Localise("INVENTORY_FEEDER_CARD_USE");
            }
        }

        return go;
    }

    /// <summary>
    /// A real card's own rarity overrides the argument, so the argument matters only for null. For
    /// example, null with Rare gives an unknown Rare, and an Uncommon card passed with Rare stays
    /// Uncommon.
    /// </summary>
    public static GameObject CreateFeederCardGO(FeederCard feeder_card, bool large, bool show_values, int quantity, Card.ECardRarity rarity = Card.ECardRarity.Common)
    {
        if(feeder_card != null)
        {
            rarity = feeder_card.rarity;
        }

        return CreateFeederCardGO(feeder_card, rarity, large, show_values, quantity);
    }

    /// <summary>
    /// Builds a wildcard icon. The small path reads card.rarity, so card must not be null there.
    /// The large path repeats the popup set-up of the feeder card path, with a wildcard copy as
    /// content.
    /// </summary>
    public static GameObject CreateWildcardGO(Wildcard card, bool large, bool show_values, int quantity)
    {
        GameObject go = null;
        if( large )
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
            // Removes the listeners on the prefab's button before this method adds its own click
            // handler below.
            go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
            go.GetComponentInChildren<WildcardButton>().Card = card;

            RewardUI reward_ui = go.GetComponent<RewardUI>();
            if(reward_ui)
            {
                if( show_values && quantity > 1 )
                {
                    reward_ui.quantity.text = string.Format("x{0}", quantity);
                    reward_ui.SetQuantityActive(true);
                }
                else
                {
                    reward_ui.SetQuantityActive(false);
                }
            }

            // Builds a new wildcard display, with its listeners removed and its count hidden, each
            // time a click opens the popup.
            System.Func<GameObject> custom_content_action = () =>
            {
                GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
                obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                obj.GetComponentInChildren<WildcardButton>().Card = card;
                obj.GetComponent<RewardUI>().SetQuantityActive(false);
                return obj;
            };

            Button button = go.GetComponentInChildren<Button>();
            if( button )
            {
                button.onClick.AddListener( () =>
                    {
                        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                        Singleton<MessageBoxManager>.Instance.Enqueue( 
                            string.Format("{0}:\n\n{1}", StringExtension.Localise("INVENTORY_FEEDER_CARD"), StringExtension.Localise("INVENTORY_FEEDER_CARD_USE")), 
                            true, new List<MessageBox.ButtonData>{ new MessageBox.ButtonData( StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, null, null, custom_content_action() );
                    } );
            }
        }
        else
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.smallCardRewardUIPrefab);
            PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
            if(preview_ui)
            {
                if( show_values
                    && quantity > 0)
                {
                    preview_ui.quantity.text = string.Format("x{0}", quantity);
                    preview_ui.SetQuantityActive(true);
                }
                else
                {
                    preview_ui.SetQuantityActive(false);
                }

                preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.wildcardSmallIcon;
                preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)card.rarity];
                preview_ui.stars.gameObject.SetActive(true);

                // The small path needs its own factory because custom_content_action exists only
                // inside the large branch.
                preview_ui.CreateCustomContent = () =>
                    {
						GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
						obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
						obj.GetComponentInChildren<WildcardButton>().Card = card;
						obj.GetComponent<RewardUI>().SetQuantityActive(false);
						return obj;
                    };

                string title = string.Empty;
                string body = string.Empty;
                // Rarity chooses the title and body keys. Any other rarity, SSRare for example,
                // gets the generic title key and no rarity-specific body key.
                switch( card.rarity )
                {
                    case Card.ECardRarity.Common:
                        title = "TITLE_COMMON_WILDCARD";
                        body = "WILDCARD_USE_COMMON";
                        break;
                    case Card.ECardRarity.Uncommon:
                        title = "TITLE_UNCOMMON_WILDCARD";
                        body = "WILDCARD_USE_UNCOMMON";
                        break;
                    case Card.ECardRarity.Rare:
                        title = "TITLE_RARE_WILDCARD";
                        body = "WILDCARD_USE_RARE";
                        break;
                    case Card.ECardRarity.SuperRare:
                        title = "TITLE_SR_WILDCARD";
                        body = "WILDCARD_USE_SR";
                        break;
                    default:
                        title = "TITLE_WILDCARDS";
                        break;
                }

                preview_ui.TitleText = StringExtension.Localise(title); 
                preview_ui.Body = StringExtension.Localise(body);
            }
        }

        return go;
    }

    /// <summary>
    /// Wraps the VIP time prefab and passes the duration to VIPTimeItemUI as seconds. The count is
    /// always hidden. VIPTimeItemUI is used without a null check, so both prefabs must carry it in
    /// their hierarchy.
    /// </summary>
    public static GameObject CreateVIPTimeItemGO(bool large, bool show_values, int duration)
    {
        GameObject go = null;
        if( large )
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.vipTimeItemRewardUIPrefab);
        }
        else
        {
            go = Instantiate(SingletonConfig<Globals>.Instance.vipTimeItemSmallRewardUIPrefab);
        }

        VIPTimeItemUI vip = go.GetComponentInChildren<VIPTimeItemUI>();
        vip.DurationSeconds = duration;

		RewardUI rui = go.GetComponent<RewardUI>();
		if (rui)
		{
			rui.SetQuantityActive(false);
		}

        return go;
    }

    /// <summary>
    /// A null card means an unknown card of the given rarity. The factory builds a separate card
    /// copy that stays face down until it loads, for the popup or the preview.
    /// </summary>
    public static GameObject CreateCardGO(Card card, Card.ECardRarity rarity, bool large, bool show_values, int quantity)
    {
        GameObject go = null;

        System.Func<GameObject> custom_content_action = () =>
        {
            if( card != null )
            {
                GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUIPrefab);
                obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                GameObject card_obj = Instantiate(card.gameObject);
                card_obj.transform.SetParent(obj.transform);
                CardButtonNew card_button = obj.GetComponentInChildren<CardButtonNew>();
                card_button.SetCard(card_obj.GetComponent<Card>());
                card_button.SetFaceDownUntilLoaded(true);
                obj.GetComponent<RewardUI>().SetQuantityActive(false);
                return obj;
            }
            else
            {
                GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUnknownUIPrefab);
                obj.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
                obj.GetComponent<RewardUI>().SetQuantityActive(false);
                return obj;
            }
        };

        if ( large )
        {
            string extra = StringExtension.Localise("INVENTORY_ACTION_CARD");
            string body = StringExtension.Localise("INVENTORY_ACTION_CARD_USE");

            if( card != null )
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUIPrefab);
                // The card is copied and the copy is parented under the reward, so SetAllMaxedOut
                // below changes only this copy and not the source card.
                GameObject card_go = Instantiate(card.gameObject);
                card_go.transform.SetParent(go.transform);
                go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();

                card_go.GetComponent<Card>().SetAllMaxedOut();
                CardButtonNew card_button = go.GetComponentInChildren<CardButtonNew>();
                card_button.SetCard(card_go.GetComponent<Card>());
                card_button.SetFaceDownUntilLoaded(true);
                // The count text is written only above 1 and does not look at show_values. At 1 or
                // less it is hidden.
                if( quantity > 1 )
                {
                    go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);
                }
                else
                {
                    go.GetComponent<RewardUI>().SetQuantityActive(false);
                }

                body += string.Format("\n\n{0} {1}", StringExtension.Localise("TAVERN_ELEMENT"), StringExtension.Localise("ELEMENT_" + card_button.Card.CardElement.ToString().ToUpper()));
                switch(card_button.Card.archetypeClass)
                {
                    case Archetype.Class.Melee:
                        body += string.Format("\n{0} {1}", StringExtension.Localise("TAVERN_CLASS"), StringExtension.Localise("TAVERN_MIGHT"));
                        break;
                    case Archetype.Class.Ranged:
                        body += string.Format("\n{0} {1}", StringExtension.Localise("TAVERN_CLASS"), StringExtension.Localise("TAVERN_SKILL"));
                        break;
                    case Archetype.Class.Magic:
                        body += string.Format("\n{0} {1}", StringExtension.Localise("TAVERN_CLASS"), StringExtension.Localise("TAVERN_MAGIC"));
                        break;
                }
            }
            else
            {
				go = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUnknownUIPrefab);
                go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
                go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);
            }

            // The click plays the button sound and picks a canvas: the front end's canvas, then
            // the game's main canvas, then any Canvas found. A details window opens only when a
            // canvas exists and a specific card was given.
            Button button = go.GetComponentInChildren<Button>();
            if( button )
            {
                button.onClick.AddListener( () =>
                    {
                        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

                        Canvas level_up_canvas = null;
                        if( Singleton<FrontEnd>.Instance )
                        {
                            level_up_canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
                        }
                        else if( Game.Instance )
                        {
                            level_up_canvas = Game.Instance.MainCanvas;
                        }
                        else
                        {
                            level_up_canvas = FindObjectOfType<Canvas>();
                        }

                        if( level_up_canvas && card != null )
                        {
                            // Passing false keeps the window prefab's local layout relative to the
                            // canvas.
                            GameObject details_go = Instantiate(SingletonConfig<Globals>.Instance.cardDetailsWindow);
                            details_go.transform.SetParent(level_up_canvas.transform, false);

                            GameObject card_obj = Instantiate(card.gameObject);
                            // Every object carrying a CardEffectBase in the preview copy is
                            // deactivated before the copy is shown.
                            CardEffectBase[] effects = card_obj.GetComponentsInChildren<CardEffectBase>();
                            for(int i = 0; i < effects.Length; i++)
                            {
                                effects[i].gameObject.SetActive(false);
                            }

                            card_obj.transform.SetParent(details_go.transform);

                            CardDetails card_details = details_go.GetComponent<CardDetails>();
                            card_details.detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
                            card_details.Card = card_obj.GetComponent<Card>();

                            // Three routes all destroy the window: clicking its background, its
                            // dismiss button, and onClose, called after it is registered with
                            // ButtonInputManager.
                            details_go.GetComponent<Button>().onClick.AddListener(delegate
                                {
                                    Destroy(details_go);
                                });

                            card_details.dismissButton.onClick.AddListener( () =>
                                {
                                    Destroy(details_go);
                                } );

                            Singleton<ButtonInputManager>.Instance.AddUIToClose(card_details);
                            card_details.onClose = () =>
                            {
                                Destroy(details_go);
                            };
                        }
                    } );
            }
        }
        else
        {
            // The small prefab always uses the action card icon. Stars come from the card's rarity
            // when there is a card, otherwise from the argument.
            go = Instantiate(SingletonConfig<Globals>.Instance.smallCardRewardUIPrefab);
            PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
            if( preview_ui )
            {
                if( show_values
                    && quantity > 0)
                {
                    preview_ui.quantity.text = string.Format("x{0}", quantity);
                    preview_ui.SetQuantityActive(true);
                }
                else
                {
                    preview_ui.SetQuantityActive(false);
                }

                if( card != null )
                {
	                preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.actionCardSmallIcon;
                    preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)card.CardRarity];
                }
                else
                {
	                preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.actionCardSmallIcon;
                    preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)rarity];
                }
                preview_ui.stars.gameObject.SetActive(true);
                
                // The key is built from the rarity argument's enum name in upper case. SuperRare
                // gives "CARD_RARITY_SUPERRARE", the same key GetLocalisedRarity uses. The result
                // fills the placeholder in the INVENTORY_CARD format.
                string rarityText = StringExtension.Localise (string.Format("CARD_RARITY_{0}", rarity.ToString().ToUpper()));
            
                preview_ui.TitleText = string.Format(StringExtension.Localise("INVENTORY_CARD"), rarityText);
                preview_ui.Body = StringExtension.Localise("INVENTORY_ACTION_CARD_USE");
            }
        }

        return go;
    }

	/// <summary>
	/// Picks the large or small badge by size and shows title.GetTitle() in both the preview and
	/// the label. The body is empty, and the count and stars are hidden.
	/// </summary>
	public static GameObject CreateArenaSeasonTitleRewardGO(ArenaSeasonTitle title, bool large)
	{
		GameObject go = null;
		if( large )
		{
			go = Instantiate(SingletonConfig<Globals>.Instance.largeGenericRewardUIPrefab);
		}
		else
		{
			go = Instantiate(SingletonConfig<Globals>.Instance.smallGenericRewardUIPrefab);
		}

		PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
		if( preview_ui )
		{
			preview_ui.TitleText = title.GetTitle();
			preview_ui.Body = string.Empty;
		}

		RewardUI reward_ui = go.GetComponent<RewardUI>();
		if( reward_ui )
		{
			reward_ui.icon.sprite = large ? title.badgeLarge : title.badgeSmall;
			reward_ui.SetQuantityActive(false);
			reward_ui.stars.gameObject.SetActive(false);
			if( reward_ui.Title )
			{
				reward_ui.Title.text = title.GetTitle();
			}
		}

		return go;
	}

	/// <summary>
	/// Large always uses the generic prefab. Small uses the material prefab for currencies, keys,
	/// experience and fragments, and the generic prefab for everything else. Types missing from the
	/// title switch keep an empty title.
	/// </summary>
	public static GameObject CreateGenericRewardGO(Reward.RewardType reward_type, bool large, bool show_values, int quantity)
	{
		GameObject go = null;
		switch(reward_type)
		{
			case Reward.RewardType.Gold:
			case Reward.RewardType.Gems:
			case Reward.RewardType.ArchetypeExperience:
			case Reward.RewardType.Fame:
			case Reward.RewardType.PitKey:
			case Reward.RewardType.DungeonKey:
			case Reward.RewardType.RaidKey:
			case Reward.RewardType.Fragments:
				{
					if( large )
					{
						go = Instantiate(SingletonConfig<Globals>.Instance.largeGenericRewardUIPrefab);
					}
					else
					{
						go = Instantiate(SingletonConfig<Globals>.Instance.smallMaterialRewardUIPrefab);
					}
				}
				break;
			default:
				{
					if( large )
					{
						go = Instantiate(SingletonConfig<Globals>.Instance.largeGenericRewardUIPrefab);
					}
					else
					{
						go = Instantiate(SingletonConfig<Globals>.Instance.smallGenericRewardUIPrefab);
					}
				}
				break;
		}

		string body = string.Empty;
		string title = string.Empty;
		switch(reward_type)
		{
			case Reward.RewardType.PitKey:
				{
					title = StringExtension.Localise("INVENTORY_ARENA_KEY");
                    body = StringExtension.Localise("INVENTORY_ARENA_KEY_USE");
				}
				break;
			case Reward.RewardType.RaidKey:
				{
					title = StringExtension.Localise("INVENTORY_RAID_KEY");
					body = StringExtension.Localise("INVENTORY_RAID_KEY_USE");
				}
				break;
			case Reward.RewardType.DungeonKey:
				{
					title = StringExtension.Localise("INVENTORY_DUNGEON_KEY");
                    body = StringExtension.Localise("INVENTORY_DUNGEON_KEY_USE");
				}
				break;
			case Reward.RewardType.Fame:
				{
					title = StringExtension.Localise("INVENTORY_FAME");
                    body = StringExtension.Localise("INVENTORY_FAME_USE");
				}
				break;
			case Reward.RewardType.Gold:
				{
					title = StringExtension.Localise("INVENTORY_GOLD_COIN");
				}
				break;
			case Reward.RewardType.Gems:
				{
					title = StringExtension.Localise("SHOP_GEMSHOP_TAB");
				}
				break;
			case Reward.RewardType.Fragments:
			{
				title = StringExtension.Localise("FRAGMENTS_CURRENCY_NAME");
			}
			break;
			case Reward.RewardType.VIPTime:
			{
				title = StringExtension.Localise("PREMIUM_TIME_TITLE");
			}
			break;
			case Reward.RewardType.ArenaTrophies:
			{
				title = StringExtension.Localise("ARENA_SCORE_TITLE");
			}
			break;
			case Reward.RewardType.ArchetypeExperience:
				{
					title = StringExtension.Localise("INVENTORY_EXPERIENCE");
				}
				break;
			case Reward.RewardType.VIPPoints:
				{
					title = StringExtension.Localise("VIP_POINTS_TITLE");
				}
				break;
		}

		PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
		if( preview_ui )
		{
			preview_ui.TitleText = title;
			preview_ui.Body = body;
		}

		RewardUI reward_ui = go.GetComponent<RewardUI>();
		if( reward_ui )
		{
			// The enum is cast to an index into rewardUISprites. Small icons replace that sprite
			// when rewardSmallIcons holds a non-null entry, so both arrays need a slot for every
			// value used.
			reward_ui.icon.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[(int)reward_type];
            if( !large
                && SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)reward_type] != null )
            {
                reward_ui.icon.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)reward_type];
            }
			// With show_values set and a non-zero quantity, large shows "x5" for 5 and red rich
			// text for negatives, so -3 becomes "<color=#ff0000>-3</color>", while exactly 1 stays
			// hidden. Small always shows "x{n}", so -3 becomes "x-3".
			reward_ui.SetQuantityActive(false);
			if( show_values
			    && quantity != 0 )
			{
				if( large )
				{
					if( quantity > 1 )
					{
						reward_ui.SetQuantityActive(true);
						reward_ui.quantity.text = string.Format("x{0}", quantity);
					}
                    else if( quantity < 0 )
                    {
                        reward_ui.SetQuantityActive(true);
                        reward_ui.quantity.text = string.Format("<color=#ff0000>{0}</color>", quantity);
                    }
				}
				else
				{
					reward_ui.SetQuantityActive(true);
					reward_ui.quantity.text = string.Format("x{0}", quantity);
				}
			}
			reward_ui.stars.gameObject.SetActive(false);
			if( reward_ui.Title )
			{
				reward_ui.Title.text = title;
			}
		}

		return go;
	}

	/// <summary>
	/// Each dictionary entry becomes one RewardItem holding its amount, and each list entry becomes
	/// one item with amount 1. The call order fixes the display order: generic rewards first, then
	/// materials, feeder cards, wildcards, cards and titles last.
	/// </summary>
	public void Initialise( Dictionary<Reward.RewardType, int> rewards = null, Dictionary<PreviewableCardReward, int> previewable_card_rewards=null, Dictionary<FeederCard, int> feeder_card_rewards=null,
		Dictionary<Wildcard, int> wildcard_rewards=null, Dictionary<PreviewableFeederCardReward, int> previewable_feeder_card_rewards=null, Dictionary<CraftingMaterial, int> crafting_material_rewards=null,
		Dictionary<Card, int> card_rewards=null, List<PreviewableCraftingMaterialReward> previewable_crafting_material_rewards=null, List<CraftingMaterialReward> material_reward_components=null, Dictionary<ArenaSeasonTitle, int> arena_season_titles=null,
		bool add_bg=false, bool show_values=true, bool large=false)
	{
        List<RewardItem> reward_items = new List<RewardItem>();
        ConvertToRewardItems(rewards, ref reward_items);
        ConvertToRewardItems(crafting_material_rewards, ref reward_items);
        ConvertToRewardItems(previewable_crafting_material_rewards, ref reward_items);
        ConvertToRewardItems(material_reward_components, ref reward_items);
        ConvertToRewardItems(previewable_feeder_card_rewards, ref reward_items);
        ConvertToRewardItems(feeder_card_rewards, ref reward_items);
        ConvertToRewardItems(wildcard_rewards, ref reward_items);
        ConvertToRewardItems(previewable_card_rewards, ref reward_items);
        ConvertToRewardItems(card_rewards, ref reward_items);
        ConvertToRewardItems(arena_season_titles, ref reward_items);

        Initialise(reward_items, add_bg, show_values, large);
    }

    /// <summary>
    /// Starts a fresh waiting list, picks a container for the count, shows only that container's
    /// GameObject, and builds and places every item. RewardContainers needs at least one entry,
    /// because SetBGActive runs on the chosen container.
    /// </summary>
    public void Initialise( List<RewardItem> rewards, bool add_bg=false, bool show_values=true, bool large=false )
    {
        waitingForGraphics = new List<IOnDemandDisplayStatus>();
        // The count includes items with zero quantity, which CreateRewardCollectionItemGO skips,
        // so the container chosen can have room for more items than appear.
        EnsureActiveContainer(rewards.Count);
        foreach( KeyValuePair<int, RewardContainer> dictionary in RewardContainers )
        {
			if( dictionary.Value.Container != null )
			{
				// Containers are compared by reference, so the chosen one is activated and every
				// other one with a Container assigned is hidden.
				dictionary.Value.Container.SetActive( dictionary.Value == ActiveContainer );
			}
        }

        for( int i = 0; i < rewards.Count; i++ )
        {
            CreateRewardCollectionItemGO(rewards[i], show_values, large, ActiveContainer, waitingForGraphics);
        }

        ActiveContainer.SetBGActive(add_bg);
    }

    /// <summary>
    /// Walks the keys in ascending order and stops at the first one at least total_number.
    /// default_container tracks the last key visited, so with no match it ends on the largest key.
    /// For example, keys {8, 3, 5} with 6 select 8, and 9 finds no match and falls back to 8. An
    /// empty dictionary leaves ActiveContainer null.
    /// </summary>
    private void EnsureActiveContainer( int total_number )
    {
        ActiveContainer = null;
        RewardContainer default_container = null;
        List<int> rewardContainers = new List<int>(RewardContainers.Keys);
        rewardContainers.Sort();

        foreach (int rewardSize in rewardContainers)
        {
            default_container = RewardContainers[rewardSize];
            if (rewardSize >= total_number)
            {
                ActiveContainer = RewardContainers[rewardSize];
                break;
            }
        }

        if (ActiveContainer == null)
        {
            Debug.Log("Too many rewards! - falling back to the default");
            ActiveContainer = default_container;
        }
    }

    /// <summary>
    /// Returns null at once when the quantity is 0. Otherwise the first non-null field decides the
    /// kind, checked in this order: arena title, material component, previewable material, card,
    /// crafting material, previewable feeder, wildcard, feeder, previewable card. After those come
    /// VIP time and then generic by type. The result's RewardUI joins the waiting list, and the
    /// result is parented into the container if one was given.
    /// </summary>
    public static GameObject CreateRewardCollectionItemGO(RewardItem item, bool show_values=true, bool large=false, RewardContainer container=null, List<IOnDemandDisplayStatus> waitingForGraphics=null)
    {
        if( item.rewardQuantity == 0 )
        {
            return null;
        }

        GameObject go = null;
        RewardUI reward_ui = null;
        if ( item.arena_season_title != null )
        {
            go = CreateArenaSeasonTitleRewardGO(item.arena_season_title, large);
        }
        else if (item.material_reward_component != null)
        {
			Sprite spr = large ? item.material_reward_component.SmallSprite : item.material_reward_component.SmallSprite;
			// A quantity of -1 keeps the count hidden, because CreateMaterialGO needs a positive
			// value. The EvolutionMaterial type fixes the title and body, and rarity stars are
			// off.
			go = CreateMaterialGO(spr, -1, CraftingMaterial.MaterialType.EvolutionMaterial, string.Empty, show_values, large, false, Card.ECardRarity.Common, null);
        }
        else if (item.previewable_crafting_material_reward != null)
        {
            Sprite spr = large ? item.previewable_crafting_material_reward.SmallSprite : item.previewable_crafting_material_reward.SmallSprite;
			// Uses the larger of the item's amount and the reward's own quantity, so an item of 1
			// for a reward of 5 shows 5. The localised rarity name is passed as the name and
			// becomes the title.
			go = CreateMaterialGO(spr, Mathf.Max(item.rewardQuantity, item.previewable_crafting_material_reward.quantity), item.previewable_crafting_material_reward.materialType, GetLocalisedRarity(item.previewable_crafting_material_reward.rarity), show_values, large, true, item.previewable_crafting_material_reward.rarity, null);
        }
        else if (item.card_reward != null)
        {
            // The large path uses the completion-screen prefab and shows "x{n}" whenever
            // show_values is set, even for 1. The CardButtonNew joins the waiting list, so
            // readiness waits for its graphics.
            if( large )
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.completionScreenCardRewardUIPrefab);
                go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();

                reward_ui = go.GetComponent<RewardUI>();
                if(reward_ui)
                {
                    if( show_values )
                    {
                        reward_ui.quantity.text = string.Format("x{0}", item.rewardQuantity);
                        reward_ui.SetQuantityActive(true);
                    }
                    else
                    {
                        reward_ui.SetQuantityActive(false);
                    }
                }

                GameObject card_go = Instantiate(item.card_reward.gameObject);
                card_go.transform.SetParent(go.transform);
                CardButtonNew card_button = go.GetComponentInChildren<CardButtonNew>();
                Card c = card_go.GetComponent<Card>();
                if( card_button && c )
                {
                    card_button.SetCard( c );
                    if( waitingForGraphics != null )
                    {
                        waitingForGraphics.Add( card_button );
                    }
                }
            }
            else
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.smallCardRewardUIPrefab);
                PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
                if(preview_ui)
                {
                    if( show_values )
                    {
                        preview_ui.quantity.text = string.Format("x{0}", item.rewardQuantity);
                        preview_ui.SetQuantityActive(true);
                    }
                    else
                    {
                        preview_ui.SetQuantityActive(false);
                    }

					preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.actionCardSmallIcon;
                    preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)item.card_reward.CardRarity];
                    preview_ui.stars.gameObject.SetActive(true);

                    // The factory captures this call's waitingForGraphics, so each time the
                    // preview builds content, another card button is added to that same list.
                    preview_ui.CreateCustomContent = () =>
                    {
						GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUIPrefab);
						obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
						GameObject card_obj = Instantiate(item.card_reward.gameObject);
						card_obj.transform.SetParent(obj.transform);
						CardButtonNew card_button = obj.GetComponentInChildren<CardButtonNew>();
						card_button.SetCard(card_obj.GetComponent<Card>());
						if( waitingForGraphics != null )
						{
							waitingForGraphics.Add( card_button );
						}
						obj.GetComponent<RewardUI>().SetQuantityActive(false);
						return obj;
                    };

                    preview_ui.TitleText = StringExtension.Localise("INVENTORY_ACTION_CARD");
                    preview_ui.Body = StringExtension.Localise("INVENTORY_ACTION_CARD_USE");
                }
            }
        }
        else if (item.crafting_material_reward != null)
        {
            // Under ambiguous display, non-neutral materials appear as an unknown icon of their
            // rarity. "?" is passed as the name, so it goes through Localise.
            if (DoShowAmbiguousRewards && item.crafting_material_reward.element != Card.ECardElement.Neutral )
            {
                Sprite spr = SingletonConfig<Globals>.Instance.unknownCraftSmallIcons[(int)item.crafting_material_reward.rarity];
                go = CreateMaterialGO(spr, item.rewardQuantity, item.crafting_material_reward.materialType, "?", show_values, large, true, item.crafting_material_reward.rarity, null);
            }
            else
            {
                // An explicit materialName is localised. Otherwise Globals builds a name from
                // rarity and element. The null sprite makes the icon stream from onDemandUISprite.
                string matName = item.crafting_material_reward.materialName != string.Empty ? StringExtension.Localise(item.crafting_material_reward.materialName) : Globals.GetLocalisedCraftingMatName(item.crafting_material_reward.rarity, item.crafting_material_reward.element);
                go = CreateMaterialGO(null, item.rewardQuantity, item.crafting_material_reward.materialType, matName, show_values, large, true, item.crafting_material_reward.rarity, item.crafting_material_reward.onDemandUISprite);
            }
        }
        else if( item.previewable_feeder_card_reward != null )
        {
            // giveSpecificCard builds a copy of the configured card. Otherwise it builds an
            // unknown card of the reward's rarity.
            System.Func<GameObject> custom_content_action = () =>
            {
                if( item.previewable_feeder_card_reward.giveSpecificCard )
                {
                    GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUIPrefab);
                    obj.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                    GameObject go_other = Instantiate(item.previewable_feeder_card_reward.card.gameObject);
                    go_other.transform.SetParent(obj.transform);
                    obj.GetComponentInChildren<FeederCardButton>().Card = go_other.GetComponent<FeederCard>();
                    obj.GetComponent<RewardUI>().SetQuantityActive(false);
                    return obj;
                }
                else
                {
                    GameObject obj = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUnknownUIPrefab);
                    obj.GetComponentInChildren<UnknownCardUI>().Rarity = item.previewable_feeder_card_reward.rarity;
                    obj.GetComponent<RewardUI>().SetQuantityActive(false);
                    return obj;
                }
            };

            if ( large )
            {
                if( item.previewable_feeder_card_reward.giveSpecificCard )
                {
                    go = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUIPrefab);
                    go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                    GameObject feeder_card = Instantiate(item.previewable_feeder_card_reward.card.gameObject);
                    feeder_card.transform.SetParent(go.transform);
                    go.GetComponentInChildren<FeederCardButton>().Card = feeder_card.GetComponent<FeederCard>();
                    // The large text uses the reward's own quantity, not item.rewardQuantity, and
                    // ignores show_values.
                    go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", item.previewable_feeder_card_reward.quantity);
                }
                else
                {
					go = Instantiate(SingletonConfig<Globals>.Instance.feederCardRewardUnknownUIPrefab);
					go.GetComponentInChildren<UnknownCardUI>().Rarity = item.previewable_feeder_card_reward.rarity;
					go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", item.previewable_feeder_card_reward.quantity);
				}

                Button button = go.GetComponentInChildren<Button>();
                if( button )
                {
                    string title = StringExtension.Localise("INVENTORY_FEEDER_CARD");
                    string body = StringExtension.Localise("INVENTORY_FEEDER_CARD_USE");
                    // Title and body are localised once here and captured, and each click builds
                    // new content through the factory.
                    button.onClick.AddListener( () =>
                        {
                            Singleton<MessageBoxManager>.Instance.Enqueue( 
                                string.Format("{0}:\n\n{1}", title, body), 
                                true, new List<MessageBox.ButtonData>{ new MessageBox.ButtonData( StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, null, null, custom_content_action() );
                            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                        } );
                }
            }
            else
            {
                go = Instantiate(SingletonConfig<Globals>.Instance.smallCardRewardUIPrefab);
                PreviewableRewardUI preview_ui = go.GetComponent<PreviewableRewardUI>();
                if( preview_ui )
                {
                    if( show_values )
                    {
                        preview_ui.quantity.text = string.Format("x{0}", item.rewardQuantity);
                        preview_ui.SetQuantityActive(true);
                    }
                    else
                    {
                        preview_ui.SetQuantityActive(false);
                    }

                    // A configured specific card gives the element icon and rarity. Otherwise
                    // index 0 of feederCardSmallIcons is shown with the reward's rarity.
                    if( item.previewable_feeder_card_reward.card && item.previewable_feeder_card_reward.giveSpecificCard )
                    {
                        preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.feederCardSmallIcons[(int)item.previewable_feeder_card_reward.card.Element];
                        preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)item.previewable_feeder_card_reward.card.rarity];
                    }
                    else
                    {
						preview_ui.icon.sprite = SingletonConfig<Globals>.Instance.feederCardSmallIcons[0];
						preview_ui.stars.sprite = SingletonConfig<Globals>.Instance.cardRewardRarityIcons[(int)item.previewable_feeder_card_reward.rarity];
					}
                    preview_ui.stars.gameObject.SetActive(true);

                    preview_ui.CreateCustomContent = custom_content_action;
                    preview_ui.TitleText = StringExtension.Localise("INVENTORY_FEEDER_CARD");
                    preview_ui.Body = StringExtension.Localise("INVENTORY_FEEDER_CARD_USE");
                }
            }

			if(go!=null)
			{
	            // Passing true also finds a button under inactive objects, so it still joins the
	            // waiting list.
	            FeederCardButton feeder_card_button = go.GetComponentInChildren<FeederCardButton>(true);
	            if(feeder_card_button != null && waitingForGraphics != null)
	            {
	                waitingForGraphics.Add(feeder_card_button);
	            }
			}
        }
        else if( item.wildcard_reward != null )
        {
            go = CreateWildcardGO(item.wildcard_reward, large, show_values, item.rewardQuantity);
            if(go != null)
            {
                WildcardButton wildcard_button = go.GetComponentInChildren<WildcardButton>(true);
                if(wildcard_button != null && waitingForGraphics != null)
                {
                    waitingForGraphics.Add(wildcard_button);
                }
            }
        }
        else if (item.feeder_card_reward != null)
        {
            // Under ambiguous display, a non-neutral card is passed as null with its rarity, so it
            // shows as unknown. Otherwise the real card goes through, and the overload replaces
            // the Common default with the card's own rarity.
            if (DoShowAmbiguousRewards && item.feeder_card_reward.Element != Card.ECardElement.Neutral)
            {
				go = CreateFeederCardGO(null, large, show_values, item.rewardQuantity, item.feeder_card_reward.rarity);
            }
            else
            {
                go = CreateFeederCardGO(item.feeder_card_reward, large, show_values, item.rewardQuantity, Card.ECardRarity.Common);
            }
            if (go != null)
            {
                FeederCardButton feeder_card_button = go.GetComponentInChildren<FeederCardButton>(true);
                if (feeder_card_button != null && waitingForGraphics != null)
                {
                    waitingForGraphics.Add(feeder_card_button);
                }
            }
        } 
        else if( item.previewable_card_reward != null )
        {
            // The count is the larger of the two quantities. Without giveSpecificCard the card
            // goes in as null, but its CardRarity is still read, so card must be set either way.
            int total = Mathf.Max(item.rewardQuantity, item.previewable_card_reward.quantity);
            go = CreateCardGO(item.previewable_card_reward.giveSpecificCard ? item.previewable_card_reward.card : null, item.previewable_card_reward.card.CardRarity, large, show_values, total);
        }
        else if( item.reward == Reward.RewardType.VIPTime )
        {
            // VIP time is reached only when every object field above is null.
            go = CreateVIPTimeItemGO(large, show_values, item.rewardQuantity);
        }
        else
        {
            go = CreateGenericRewardGO(item.reward, large, show_values, item.rewardQuantity);
        }

        if( go == null )
        {
            return null;
        }

        // Every built item's RewardUI joins the list, so some items are waited on both through
        // their button and through this component.
        reward_ui = go.GetComponent<RewardUI>();
        if(reward_ui != null && waitingForGraphics != null)
        {
            waitingForGraphics.Add(reward_ui);
        }

        if( container != null )
        {
            container.AddItem(go.transform);
        }

        return go;
    }

    /// <summary>
    /// default shares the Common case, so any rarity not listed gets the common key.
    /// </summary>
    private static string GetLocalisedRarity(Card.ECardRarity rarity)
    {
        switch (rarity)
        {
            default:
            case Card.ECardRarity.Common:
                return StringExtension.Localise("CARD_RARITY_COMMON");

            case Card.ECardRarity.Uncommon:
                return StringExtension.Localise("CARD_RARITY_UNCOMMON");

            case Card.ECardRarity.Rare:
                return StringExtension.Localise("CARD_RARITY_RARE");

            case Card.ECardRarity.SuperRare:
                return StringExtension.Localise("CARD_RARITY_SUPERRARE");

            case Card.ECardRarity.SSRare:
                return StringExtension.Localise("CARD_RARITY_SSRARE");
        }
    }

    /// <summary>
    /// One item per key and value pair, with the value as the amount, in the dictionary's own
    /// enumeration order. Null or empty input adds nothing.
    /// </summary>
    private void ConvertToRewardItems<T>(Dictionary<T, int> rewards, ref List<RewardItem> rewardItems)
    {
        if (rewards == null
                || rewards.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<T, int> pair in rewards)
        {
            RewardItem item = new RewardItem();
			item.AddReward<T>(pair.Key, pair.Value);
            rewardItems.Add(item);
        }
    }

    /// <summary>
    /// Each element becomes its own item with amount 1, so a duplicate element shows twice.
    /// </summary>
    private void ConvertToRewardItems<T>(List<T> rewards, ref List<RewardItem> rewardItems)
    {
        if (rewards == null
                || rewards.Count == 0)
        {
            return;
        }

        foreach (T t in rewards)
        {
            RewardItem item = new RewardItem();
            item.AddReward<T>(t, 1);
            rewardItems.Add(item);
        }
    }

    /// <summary>
    /// Works on the active direct children of ActiveContainer.Layout, which must be assigned. Every
    /// child is sized from the first one's width. Four items of width 100 give a total width of 115
    /// × 4 - 15 = 445.
    /// </summary>
    public void Layout(bool useLayoutGroup=false)
    {
        //find all the children of the active container
        RectTransform containerRT = ActiveContainer.Layout.transform as RectTransform;
        //calculate the width
        float containerWidth = containerRT.rect.width;

        //cache all active children
        List<RectTransform> activeChildren = new List<RectTransform>();
        for (int i = 0; i < containerRT.childCount; i++)
        {
            RectTransform rt = containerRT.GetChild(i) as RectTransform;
            // activeSelf is checked, not activeInHierarchy, so children deactivated by Clear are
            // left out.
            if (rt.gameObject && rt.gameObject.activeSelf)
            {
                activeChildren.Add(rt);
            }
        }

        int numActiveChildren = activeChildren.Count;

        //no children - nothing to do
        if (numActiveChildren == 0)
        {
            return;
        }

        RectTransform exampleItem = activeChildren[0];
        float itemWidth = exampleItem.sizeDelta.x;

        //calculate the total width of the children
        float totalWidth = ((itemWidth + LAYOUT_SPACE) * (float)numActiveChildren) - LAYOUT_SPACE;
        
        if (scrollPanelAssets != null && scrollPanelAssets.Length > 0)
        {
            for(int i = 0; i < scrollPanelAssets.Length; i++)
            {
				if(scrollPanelAssets[i] == null)
				{
					continue;
				}
                scrollPanelAssets[i].SetActive(useLayoutGroup);
            }
            // The mask and ScrollRect are needed only when the layout group is used and the
            // content overflows. For example, 445 wide in a 300 container enables both.
            scrollViewMask.enabled = useLayoutGroup && (containerWidth < totalWidth);
            scrollRect.enabled = useLayoutGroup && (containerWidth < totalWidth);
        }

        if (ActiveContainer.Layout != null)
        {
            if (useLayoutGroup)
            {
                Vector2 sizeDelta = containerRT.sizeDelta;
                sizeDelta.x = totalWidth;
                // With the layout group, the container is widened to the full row and the
                // LayoutGroup places the children, so the manual placement below is skipped.
                containerRT.sizeDelta = sizeDelta;

                ActiveContainer.Layout.enabled = true;
                return;
            }
            else
            {
                ActiveContainer.Layout.enabled = false;
            }
        }

        if( numActiveChildren > 0 )
        {

	        float firstItemPosX = 0.0f;
	        if(numActiveChildren > 1)
	        {
	            // The half-span is clamped so the outer items stay inside the container. Four
	            // items of width 100 in a container of 300 give min(172.5, 100) = 100, placed at
	            // -100, -33.3, 33.3 and 100, overlapping as needed.
	            firstItemPosX = (itemWidth + LAYOUT_SPACE) * (numActiveChildren - 1) * 0.5f;
				firstItemPosX = Mathf.Min(firstItemPosX, (containerWidth - itemWidth) * 0.5f);
	        }

	        float lastItemPosX = -firstItemPosX;
	        for(int i = 0; i < numActiveChildren; i++)
	        {
	            // A single item uses l = 0.5, which lands on 0 and centres it.
	            float l = 0.5f;
	            if (numActiveChildren > 1)
	            {
	                l = (float)i / (float)(numActiveChildren - 1);
	            }

	            RectTransform activeRT = activeChildren[i].transform as RectTransform;
	            activeRT.anchoredPosition = new Vector2(Mathf.Lerp(lastItemPosX, firstItemPosX, l), 0.0f);
	        }
        }
    }

	/// <summary>
	/// Every direct child, active or not, gets a UIDesaturate component, added if missing, set to
	/// full desaturation. Each call with doAddRedCross set adds another cross to each child.
	/// </summary>
	public void Desaturate(bool doAddRedCross)
	{
		RectTransform parentLayout = ActiveContainer.Layout.transform as RectTransform;

		UIDesaturate uidesaturate = null;
		for (int i = 0; i < parentLayout.childCount; i++)
		{
			RectTransform child_rt = parentLayout.GetChild(i) as RectTransform;
			uidesaturate = child_rt.gameObject.GetComponent<UIDesaturate>();
			if (uidesaturate == null)
			{
				uidesaturate = child_rt.gameObject.AddComponent<UIDesaturate>();
			}
			uidesaturate.SetDesaturation(1.0f);


			if(doAddRedCross && redCross!=null)
			{
				GameObject go = new GameObject("RedCross");
				Image im = go.AddComponent<Image>();
				im.sprite = redCross;
				RectTransform imgrt = go.GetComponent<RectTransform>();
				imgrt.SetParent(child_rt);
				if(scrollRect!=null && scrollRect.viewport!=null){
					// The scale is divided by the viewport's x scale, so a viewport at 0.5 gives
					// the cross a scale of 2, cancelling out the viewport's shrinking.
					go.transform.localScale = Vector3.one / scrollRect.viewport.localScale.x;
				}
				else{
					go.transform.localScale = Vector3.one;
				}
				go.transform.localPosition = Vector3.zero;
				// The cross is centred on the item and keeps its sprite's native pixel size.
				im.SetNativeSize();
			}
		}
	}

    /// <summary>
    /// Returns without calling on_finished when startIdx is at or beyond the number of active
    /// children. Each item from startIdx scales up from zero, starting after initial_delay plus
    /// per_reward_delay for each item before it. With a delay of 0.3, initial_delay 0.5 and
    /// startIdx 1, items start at 0.5, 0.8 and 1.1.
    /// </summary>
    public void Reveal( float reward_appear_time, float per_reward_delay, AudioSource reward_audio, Transform scale_layout, System.Action on_finished, float initial_delay = 0f, int startIdx = 0 )
    {
        // Reuses the container picked by Initialise, and selects one only when none is set. With a
        // size of 0, the first key in ascending order that is 0 or more wins, so any key of 0 or
        // more picks the smallest key.
        if (ActiveContainer == null)
        {
            EnsureActiveContainer(0);
        }

        //find all the children of the active container
        RectTransform containerRT = ActiveContainer.Layout.transform as RectTransform;

        //cache all active children
        List<RectTransform> activeChildren = new List<RectTransform>();
        for (int i = 0; i < containerRT.childCount; i++)
        {
            RectTransform rt = containerRT.GetChild(i) as RectTransform;
            if( rt.gameObject && rt.gameObject.activeSelf)
            {
                activeChildren.Add(rt);
            }
        }

        if (startIdx >= activeChildren.Count)
            return;

        if (scrollRect != null
            && scrollRect.enabled)
        {
            isScrolling = true;
            RectTransform exampleItem = activeChildren[0];
			float itemWidth = exampleItem.sizeDelta.x;
			float containerWidth = scrollRect.viewport.sizeDelta.x;
			float totalWidth = ((itemWidth + LAYOUT_SPACE) * (float)activeChildren.Count) - LAYOUT_SPACE;
            Vector3 position = containerRT.localPosition;
			// Places the row so that the scroll, one item step per per_reward_delay, brings each
			// item into view. Width 100, gap 15, six items and a viewport of 400 at startIdx 0
			// give 1075 × 0.5 - 100 = 437.5.
			position.x = (totalWidth + containerWidth) * 0.5f - ((itemWidth + LAYOUT_SPACE) * (1f + (float)startIdx) - LAYOUT_SPACE);
            containerRT.localPosition = position;
            scrollSpeed = (itemWidth + LAYOUT_SPACE) / per_reward_delay;
            scrollRect.enabled = false;
            // Lasts one delay for each item after the start. Six items at 0.5 from index 0 give
            // 2.5 seconds, or 575 units at 230 per second, which is five item steps.
            scrollTimer = per_reward_delay * (float)(activeChildren.Count - (startIdx + 1));
            ActiveContainer.Layout.enabled = false;
            // Disabling and re-enabling the LayoutGroup makes it rebuild the children's layout.
            ActiveContainer.Layout.enabled = true;
        }

        for (int i = startIdx; i < activeChildren.Count; i++)
        {
            RectTransform child_rt = activeChildren[i].transform as RectTransform;
            iTweenHelper it_helper = child_rt.GetComponent<iTweenHelper>();
            if( it_helper == null )
            {
                it_helper = child_rt.gameObject.AddComponent<iTweenHelper>();
            }
			// The ease-out-back tween grows each item from zero, with a small overshoot, over
			// reward_appear_time. It calls OnComplete on the item's GameObject, where the
			// iTweenHelper runs its onComplete.
			iTween.ScaleFrom(child_rt.gameObject, iTween.Hash("scale", Vector3.zero, "time", reward_appear_time, "delay", (per_reward_delay * (i - startIdx)) + initial_delay, "oncomplete", "OnComplete", "oncompletetarget", child_rt.gameObject, "easetype", iTween.EaseType.easeOutBack));
            bool last = i == activeChildren.Count - 1;
            it_helper.onComplete = () =>
            {
                if (SingletonConfig<Globals>.Instance.rewardEarnedPrefab)
                {
                    if (reward_audio)
                    {
                        // The pitch is multiplied by 1.05 on each reward and never reset here, so
                        // three rewards play at about 1.05, 1.10 and 1.16 times the starting
                        // pitch.
                        reward_audio.pitch *= 1.05f;
                        reward_audio.Play();
                    }

                    GameObject particle = Instantiate(SingletonConfig<Globals>.Instance.rewardEarnedPrefab);
                    ParticleSystemScale particleScale = particle.GetComponent<ParticleSystemScale>();
                    if (particleScale == null)
                    {
                        particleScale = particle.AddComponent<ParticleSystemScale>();
                    }

                    if (particleScale)
                    {
                        particleScale.TwoDee = true;
                        particleScale.AddInfluencer(child_rt);
                        if (scale_layout != null)
                        {
                            particleScale.AddInfluencer(scale_layout);
                        }
                    }

                    // Passing false keeps the particle prefab's local transform relative to the
                    // item, so the effect plays on the item.
                    particle.transform.SetParent( it_helper.gameObject.transform, false );
                }

                // Runs whether or not the particle prefab is set, and only for the last active
                // child, so on_finished fires once.
                if (last && on_finished != null)
                {
                    on_finished();
                }
            };
        }
    }
}
