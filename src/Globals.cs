/*
 * Singleton config holding game-wide tuning values, prefab and sprite references, and lookup
 * helpers. JSON export and load go through OnBeforeExportConfig and LoadConfig, which turn
 * baseIntValues to and from a dictionary keyed by category and restore maintenanceDateTime from
 * its stored milliseconds. Unity's own serialization uses the callback pair for the same time
 * value. Static helpers load shared materials from Resources on first use and filter config
 * resources by rarity and element. The offer methods pick a canvas and place the energy offer
 * prefab on it.
 */
using System ;
using AdvancedInspector ;
using UnityEngine;
using System.Collections.Generic ;
using Newtonsoft.Json ;

[ System.Serializable ]
public class Globals : SingletonConfig< Globals >, ISerializationCallbackReceiver
{
	#region serialization callbacks

	/// <summary>
	/// Stores maintenanceDateTime as milliseconds since the Unix epoch, so a time one day after the
	/// epoch becomes 86,400,000. The subtraction ignores the DateTime kind.
	/// </summary>
	public void OnBeforeSerialize( )
	{
		DateTime unixEpoch = new DateTime( 1970, 1, 1, 0, 0, 0, 0 ) ;
		TimeSpan diff = maintenanceDateTime - unixEpoch ;
		maintenanceDateTimeSerialized = diff.TotalMilliseconds ; // unity serialization doesn't like DateTime so we'll convert to double
	}

	/// <summary>
	/// Reverses OnBeforeSerialize by adding the stored milliseconds back onto the epoch, so
	/// 86,400,000 gives one day after it. LoadConfig also calls this after a JSON load.
	/// </summary>
	public void OnAfterDeserialize( )
	{
		DateTime unixEpoch = new DateTime( 1970, 1, 1, 0, 0, 0, 0 ) ;
		TimeSpan diff = TimeSpan.FromMilliseconds( maintenanceDateTimeSerialized ) ;
		maintenanceDateTime = unixEpoch + diff ;
	}

	#endregion
	
	#region serialised

	[ Serializable ] // this seems to be necessary in Unity 5.3.1
	public class GODictionary : UDictionary< GameObject, GameObject > { } //for mapping PlayerCharacter prefabs to visual prefabs
	public GODictionary pcPrefabMappings ;
	
	#region color config
		public Color disabledTextColor ;
	#endregion

	[ JsonProperty ] public float uiTweenTime ;

	public GameObject cardRewardUIPrefab ;
	public GameObject completionScreenCardRewardUIPrefab ;
	public GameObject cardRewardUnknownUIPrefab ;
	public GameObject feederCardRewardUIPrefab ;
	public GameObject completionScreenFeederCardRewardUIPrefab ;
	public GameObject feederCardRewardUnknownUIPrefab ;
	public GameObject wildcardRewardUIPrefab ;
	/// <summary>
	/// FormerlySerializedAs lets assets saved under the earlier field names still fill this field
	/// and the next one.
	/// </summary>
	[ UnityEngine.Serialization.FormerlySerializedAs( "premiumTimeItemRewardUIPrefab" ) ] public GameObject vipTimeItemRewardUIPrefab ;
	[ UnityEngine.Serialization.FormerlySerializedAs( "premiumTimeItemSmallRewardUIPrefab" ) ] public GameObject vipTimeItemSmallRewardUIPrefab ;
	public GameObject largeGenericRewardUIPrefab ;
	public GameObject largeMaterialRewardUIPrefab ;
	public GameObject smallGenericRewardUIPrefab ;
	public GameObject smallGenericRewardAltUIPrefab ;
	public GameObject smallCardRewardUIPrefab ;
	public GameObject smallMaterialRewardUIPrefab ;
	public GameObject rewardCollectionPrefab ;
	public GameObject goToRelevantDungeonUIPrefab ;
	public MessageScroll messageScrollPrefab ;
	public GameObject characterInfoUIPrefab ;
	public GameObject coinSprayPrefab ;
	public GameObject genericMissEffectPrefab ;
	public GameObject genericBlockedEffectPrefab ;
	public AudioClip genericBlockedSound ;
    
	public enum ECurrency
	{
		Gold,
		Gems,
		Fragments
	}

	#region special offer related
		[ Collection(typeof(Reward.RewardType)) ] public List< GameObject > rewardUIPrefabs ;
		[ Collection(typeof(Reward.RewardType)) ] public List< Sprite > rewardUISprites ;
		[ Collection(typeof(Reward.RewardType)) ] public List< Sprite > rewardSmallIcons ;
		[ Collection(typeof(Card.ECardRarity)) ] public List< Sprite > rewardRarityIcons ;
		[ Collection(typeof(Card.ECardRarity)) ] public List< Sprite > cardRewardRarityIcons ;
		[ Collection(typeof(Card.ECardElement)) ] public List< Sprite > feederCardSmallIcons ;
		[ Collection(typeof(Card.ECardRarity)) ] public List< Sprite > unknownCraftSmallIcons ;
		public Sprite feederCardUnknownSmallIcon ;
		public Sprite wildcardSmallIcon ;
        public Sprite catacombsKeySprite;
		public Sprite actionCardSmallIcon ;
	#endregion
	
	#region currency conversion
		[ JsonProperty ] public int gemToGoldConversionRate ;
		public GameObject gemToGoldConversionMessageBox ;
	#endregion

	#region rating prompt
		public GameObject ratingPromptPrefab ;
	#endregion
	
	#region previewable icons
		[ Collection( typeof( Card.ECardElement ) ) ] public List< Sprite > previewableElementSpecificHeroRuneIcons ;
		public Sprite previewableHeroCrystalIcon ;
		[ Collection( typeof( Card.ECardRarity ) ) ] public List< Sprite > previewableEvoMaterialIcons ;
		
		[ Serializable ] // unity need this
		public class ElementalPreviewableEvoMaterialIcons
		{
			[ Collection( typeof( Card.ECardElement ) ) ] public List< Sprite > icons ;
		}
	#endregion
	#region special offers
		public GameObject specialOfferRewardsUIPrefab ;
		[ JsonProperty ] public int raidKeySalePrice ;
	#endregion
	#region cards
		public GameObject cardPrefab ;
		public GameObject feederCardPrefab ;
		public GameObject rewardEarnedPrefab ;
		public GameObject wildcardPrefab ;
		public GameObject cardFlipEffect ;
		public GameObject cardInfoElementPrefab ;
		public HeroCollectionItem heroCollectionItem ;
		public GameObject cardDetailsWindow ;
		public GameObject wildcardDetailsWindow ;
	#endregion

	public GameObject energyOfferPrefab ;
	public GameObject rewardsPopUpPrefab ;
	public float ReportResultsDelay ; // needed to allow battles a final few frames to complete

	#region ui

		#region offer booster
			[ Collection( typeof( Card.ECardElement ) ) ] public List< string > offerBoosterTitles ;
			[ Collection( typeof( Card.ECardRarity ) ) ] public List< string > offerRarities ;
		#endregion
	#endregion

	#region abilities

		[ Collection( typeof( ArchetypeAbility.EAbliityTier ) ) ][ JsonProperty ] public List< int > abilityTierSkillPointRequirements ;

	#endregion

	[ JsonProperty ] public int bigHeadDay ;
	[ JsonProperty ] public int bigHeadMonth ;
	
	public CodeAnimationHelpers codeAnimationHelpers ;

	public string levelUpWorksheetName = "BHH" ;
	
	[ Collection( typeof( Card.ECardRarity ) ) ]
	public List< ElementalPreviewableEvoMaterialIcons > previewableElementSpecificEvoMaterialIcons ;
	[JsonProperty] public List< LevelUpData > levelUpData ;
	public List< LevelUpDataWithBaseIntValueAndEvoModifier > levelUpDataWithBaseIntValueAndEvoModifier ;
	public List< UpgradeSkillLevelCap > upgradeSkillLevelCaps ;
	public List< BaseIntValue > baseIntValues ;

	/// <summary>
	/// Export-only form of baseIntValues under the same JSON key. OnBeforeExportConfig fills it and
	/// LoadConfig reads it back.
	/// </summary>
	[ JsonProperty( "baseIntValues" ) ] Dictionary< string, int > baseIntValuesExported ;
	
	#endregion

	#region not serialised (basically just stuff that only needs to be run-time modifiable, and so won't be saved at edit-time)

	/// <summary>
	/// Runtime only. Both Unity and JSON carry this value through maintenanceDateTimeSerialized.
	/// </summary>
	[NonSerialized][Inspect] public DateTime maintenanceDateTime ;
	[UnityEngine.SerializeField][UnityEngine.HideInInspector][JsonProperty] private double maintenanceDateTimeSerialized ; // serialized stashed version of maintenanceDateTime

	#endregion

	/// <summary>
	/// Category-to-integer pair. The parameterless constructor starts with an empty category and a
	/// value of zero.
	/// </summary>
	[Serializable]
	public class BaseIntValue
	{
		public int value ;
		public string category ;
		public BaseIntValue( ) { category = string.Empty ; value = 0 ; }
		public BaseIntValue( string c, int v ) { category = c ; value = v ; }
		public override string ToString( )
		{
			return $"{category}: base value={value}" ;
		}
	}

	Dictionary< string, LevelUpData > LevelUpDictionary ;
	
	private struct OutputItem
	{
		public int a ;
		public int b ;
		public int base_value ;
	}

	#region materials

		/// <summary>
		/// Localisation keys indexed by the rarity's int value in GetLocalisedCraftingMatName, so
		/// only rarity values 0 to 4 map to a key.
		/// </summary>
		private static readonly string[ ] MATERIAL_RARITY_KEYS = new string[ 5 ]
		{
			"COMMON",
			"UNCOMMON",
			"RARE",
			"SR",
			"SSR"
		} ;
	
		/// <summary>
		/// Each material here is loaded from Resources on first access and kept in a static field
		/// shared by all instances. Unity's null check also counts a destroyed asset as null, which
		/// triggers a reload.
		/// </summary>
		static Material diffuseDesaturationMaterial = null ;
		public static Material DiffuseDesaturationMaterial
		{
			get
			{
				if( diffuseDesaturationMaterial == null )
				{
					diffuseDesaturationMaterial = Resources.Load< Material >( "DesaturationDiffuse" ) ;
				}
				return diffuseDesaturationMaterial ;
			}
		}

		static Material uiDesaturationMaterial = null ;
		public static Material UIDesaturationMaterial
		{
			get
			{
				if( uiDesaturationMaterial == null )
				{
					uiDesaturationMaterial = Resources.Load< Material >( "desaturation-UI" ) ;
				}
				return uiDesaturationMaterial ;
			}
		}

		static Material uiGlintMaterial = null ;
		public static Material UIGlintMaterial
		{
			get
			{
				if( uiGlintMaterial == null )
				{
					uiGlintMaterial = Resources.Load< Material >( "UI-Glint" ) ;
				}
				return uiGlintMaterial ;
			}
		}

		static Material uiETC1Material = null ;
		public static Material UIETC1Material
		{
			get
			{
				if( uiETC1Material == null )
				{
					uiETC1Material = Resources.Load< Material >( "UI-ETC1" ) ;
				}
				return uiETC1Material ;
			}
		}
	#endregion

	/// <summary>
	/// Flattens baseIntValues into a dictionary keyed by category before the base export runs. If
	/// two entries share a category, the later one wins, because the indexer overwrites.
	/// </summary>
	public override void OnBeforeExportConfig( )
	{
		baseIntValuesExported = new Dictionary< string, int >( ) ;
		foreach( BaseIntValue bv in baseIntValues )
		{
			baseIntValuesExported[ bv.category ] = bv.value ;
		}

		base.OnBeforeExportConfig( ) ;
	}

	/// <summary>
	/// After the base load fills the JSON fields, this replaces baseIntValues with entries built
	/// from the exported dictionary, in the order that dictionary enumerates. It then rebuilds
	/// maintenanceDateTime from the loaded milliseconds.
	/// </summary>
	public override void LoadConfig( string s )
	{
		base.LoadConfig( s ) ;
		baseIntValues.Clear( ) ;
		foreach( string k in baseIntValuesExported.Keys )
		{
			baseIntValues.Add( new BaseIntValue( k, baseIntValuesExported[ k ] ) ) ;
		}

		OnAfterDeserialize( ) ;
	}

	public static Globals GetGlobals( )
	{
		return Instance ;
	}

	void Start( )
	{
		// disable multi touch so we don't have issues with dragging
		Input.multiTouchEnabled = false ;
	}

	/// <summary>
	/// Linear search that returns the first entry whose Category matches, or null when none does.
	/// </summary>
	public LevelUpData GetLevelUpData( string category )
	{
		for( int i = 0 ; i < levelUpData.Count ; ++ i )
		{
			if( levelUpData[ i ].Category == category )
			{
				return levelUpData[ i ] ;
			}
		}
		return null ;
	}

	/// <summary>
	/// Same first-match search as GetLevelUpData, but it compares each entry's nested levelUpData
	/// category. Returns null when nothing matches.
	/// </summary>
	public LevelUpDataWithBaseIntValueAndEvoModifier GetLevelUpDataWithBaseIntValueAndEvoModifier( string category )
	{
		for( int i = 0 ; i < levelUpDataWithBaseIntValueAndEvoModifier.Count ; ++ i )
		{
			if( levelUpDataWithBaseIntValueAndEvoModifier[ i ].levelUpData.Category.Equals( category ) )
			{
				return levelUpDataWithBaseIntValueAndEvoModifier[ i ] ;
			}
		}
		return null ;
	}
	/// <summary>
	/// Writes the first matching category's value into base_value. When no entry matches,
	/// base_value is left unchanged, so passing 5 for an unknown category leaves 5 and the caller's
	/// value acts as the default.
	/// </summary>
	public void GetBaseIntValue( string category, ref int base_value )
	{
		for( int i = 0 ; i < baseIntValues.Count ; ++ i )
		{
			if( baseIntValues[ i ].category == category )
			{
				base_value = baseIntValues[ i ].value ;
				break ;
			}
		}
	}

	/// <summary>
	/// First-match search by category over the skill level caps; returns null when the category is
	/// absent.
	/// </summary>
	public UpgradeSkillLevelCap GetUpgradeSkillLevelCap( string category )
	{
		for( int i = 0 ; i < upgradeSkillLevelCaps.Count ; ++ i )
		{
			if( upgradeSkillLevelCaps[ i ].category == category )
			{
				return upgradeSkillLevelCaps[ i ] ;
			}
		}
		return null ;
	}

	public void OutputCSV( )
	{
		Dictionary<string, OutputItem> result = new Dictionary< string, OutputItem >( ) ;
	}

	/// <summary>
	/// Uses the front-end canvas, else the game's main canvas, else any Canvas in the scene. The
	/// offer is only built inside the PullStamina callback, so it reflects the stamina offer after
	/// that pull. Without a canvas nothing is pulled.
	/// </summary>
	public void OpenStaminaOffer( bool from_battle )
	{
		Canvas canvas = null ;
		if( Singleton< FrontEnd >.Instance )
		{
			canvas = Singleton< FrontEnd >.Instance.FrontEndCanvas ;
		}
		else if( Game.Instance )
		{
			canvas = Game.Instance.MainCanvas ;
		}
		else
		{
			canvas = GameObject.FindObjectOfType< Canvas >( ) ;
		}

		if( canvas )
		{
			Session.Instance.Player.PullStamina( ( ) =>
			{
				if( Session.Instance.Player.energyOffers[ (int)EnergyOffer.Context.STAMINA ] != null )
				{
					GameObject offer_go = GameObject.Instantiate( SingletonConfig< Globals >.Instance.energyOfferPrefab ) as GameObject ;
					EnergyOfferUI offer_ui = offer_go.GetComponent< EnergyOfferUI >( ) ;
					if( offer_ui )
					{
						offer_ui.Offer = Session.Instance.Player.energyOffers[ (int)EnergyOffer.Context.STAMINA ] ;
						offer_ui.Initialise( from_battle ) ;
					}

					// Passing false keeps the prefab's local layout under the canvas.
					// SetAsLastSibling draws it above the canvas's other children.
					offer_go.transform.SetParent( canvas.transform, false ) ;
					offer_go.transform.SetAsLastSibling( ) ;
				}
			} ) ;
		}
	}

	/// <summary>
	/// Same canvas choice as OpenStaminaOffer, but the arena keys offer is checked and shown at
	/// once with no pull first. Nothing happens without a canvas or an offer in that slot.
	/// </summary>
	public void OpenArenaKeysOffer( bool from_battle )
	{
		Canvas canvas = null ;
		if( Singleton< FrontEnd >.Instance )
		{
			canvas = Singleton< FrontEnd >.Instance.FrontEndCanvas ;
		}
		else if( Game.Instance )
		{
			canvas = Game.Instance.MainCanvas ;
		}
		else
		{
			canvas = GameObject.FindObjectOfType< Canvas >( ) ;
		}

		if( canvas && Session.Instance.Player.energyOffers[ (int)EnergyOffer.Context.ARENA_KEYS ] != null )
		{
			GameObject offer_go = GameObject.Instantiate( SingletonConfig< Globals >.Instance.energyOfferPrefab ) as GameObject ;
			EnergyOfferUI offer_ui = offer_go.GetComponent< EnergyOfferUI >( ) ;
			if( offer_ui )
			{
				offer_ui.Offer = Session.Instance.Player.energyOffers[ (int)EnergyOffer.Context.ARENA_KEYS ] ;
				offer_ui.Initialise( from_battle ) ;
			}

			offer_go.transform.SetParent( canvas.transform, false ) ;
			offer_go.transform.SetAsLastSibling( ) ;
		}
	}

	/// <summary>
	/// Narrows the configured crafting materials to those matching both rarity and element. Walking
	/// backward lets RemoveAt drop items without shifting the ones still to be checked. A count
	/// other than one logs a warning before the first remaining entry is taken.
	/// </summary>
	public static CraftingMaterial GetCraftingMaterial( Card.ECardRarity rarity, Card.ECardElement element )
	{
		List< CraftingMaterial > craftingMaterials = ConfigResourceManager.Instance.GetResources< CraftingMaterial >( ) ;
		
		for( int i = craftingMaterials.Count - 1 ; i >= 0 ; -- i )
		{
			if( craftingMaterials[ i ].rarity == rarity && craftingMaterials[ i ].element == element )
			{
				continue ;
			}
			craftingMaterials.RemoveAt( i ) ;
		}

		if( craftingMaterials.Count != 1 )
		{
			Debug.LogWarning( "Globals.GetCraftingMaterial had [" + craftingMaterials.Count + "] matches when there should have been only 1! Searched for [" + rarity + "] + [" + element + "]" ) ;
			return craftingMaterials[ 0 ] ;
		}

		return craftingMaterials[ 0 ] ;
	}

	/// <summary>
	/// Same filter as GetCraftingMaterial, applied to feeder cards and matching on rarity and
	/// Element. The element defaults to Neutral.
	/// </summary>
	public static FeederCard GetFeederCard( Card.ECardRarity rarity, Card.ECardElement element = Card.ECardElement.Neutral )
	{
		List< FeederCard > feederCards = ConfigResourceManager.Instance.GetResources< FeederCard >( ) ;
		
		for( int i = feederCards.Count - 1 ; i >= 0 ; -- i )
		{
			if( feederCards[ i ].rarity == rarity && feederCards[ i ].Element == element )
			{
				continue ;
			}
			feederCards.RemoveAt( i ) ;
		}

		if( feederCards.Count != 1 )
		{
			Debug.LogWarning( "Globals.GetFeederCard had [" + feederCards.Count + "] matches when there should have been only 1! Searched for [" + rarity + "] + [" + element + "]" ) ;
			return feederCards[ 0 ] ;
		}

		return feederCards[ 0 ] ;
	}

	/// <summary>
	/// Fills the template with the upper-cased element name and the rarity's key, then localises
	/// it. For example, Fire with a rarity whose int value is 2 gives
	/// INVENTORY_MATERIAL_EVO_MATS_FIRE_RARE before localising.
	/// </summary>
	public static string GetLocalisedCraftingMatName ( Card.ECardRarity rarity, Card.ECardElement element = Card.ECardElement.Neutral )
	{
		return string.Format ( EVO_MAT_LOC_TEMPLATE, element.ToString().ToUpper(), MATERIAL_RARITY_KEYS[ (int)rarity ] ).Localise( ) ;
	}

	private const string EVO_MAT_LOC_TEMPLATE = "INVENTORY_MATERIAL_EVO_MATS_{0}_{1}" ;
}
