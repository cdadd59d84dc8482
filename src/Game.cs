/*
 * Runs one battle in the scene. It builds the two factions, their slots and their combatants from
 * the DungeonFlow teams or the current room, and takes over the scene's arena and camera. Each
 * frame it works out when a round may start, turns dead combatants into rewards, resurrections,
 * replacements or destruction, and hands a win or a loss to the DungeonFlow state machine.
 * CreateStuff creates the Factions list and the allies, and SetUpCombatant parents every combatant
 * into Factions[faction], so CreateStuff has to run before any combatant is placed. StartGame then
 * adds the enemies and calls InitialiseRound, which registers the combatants with the
 * SynchronizedGame on the same object and asks it for the turn order. The state these methods
 * share is the combatant list, where allies sit at their slot index, the ally and enemy slot
 * lists, and the static Instance.
 */
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using System.Linq;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class Game : MonoBehaviour
{
	public Canvas MainCanvas;
	/// <summary>
	/// Must be a RectTransform, because WorldPosToUI casts it to one for the projection. Every
	/// combatant's HUD is also parented here.
	/// </summary>
	public Transform GameUILayer;
	public Transform CardUILayer;
	public Transform OverlayUILayer;
	public Transform OnboardingUILayer;
	public Camera UICamera;
	public Camera MainCamera;
	public Animator CameraAnimator;
	public GameObject RunInCamPrefab;
	public GameObject LimitBreakCamPrefab;
	public GameObject IntroCamPrefab;
	public InfoPanel InfoPanel;
	/// <summary>
	/// One prefab per FloatyTextType, with the Collection attribute keying the inspector entries by
	/// that enum, so the list order must follow the enum values.
	/// </summary>
	[Collection(typeof(FloatyTextType))]	public List<GameObject> FloatyTextPrefabs;
	public GameObject FloatyTextAnchor;
	public GameObject ActionDebuggerPrefab;
	public GameObject TargetingLinePrefab;
	/// <summary>
	/// One prefab per Card.ECardType, in enum order, as with the group list below.
	/// </summary>
	[Collection(typeof(Card.ECardType))]	public List<GameObject> TargetIndividualPrefabs;
	[Collection(typeof(Card.ECardType))]	public List<GameObject> TargetGroupPrefabs;
	public bool ClearGroupTargetWhenIndividualTargeted;
	public float TargetingPreviewDelay;
	/// <summary>
	/// Reset to TargetingPreviewDelay each time ShowTargetingForCombatant runs.
	/// </summary>
	private float CurrentTargetingPreviewDelay;
	private int CurrentPreviewTargetingCombatant = 0;

	/// <summary>
	/// The values are explicit, so they can be used as list indices, as FloatyTextPrefabs does.
	/// </summary>
	public enum FloatyTextType
	{
		Generic = 0,
		Gold = 1,
		Damage = 2,
		Heal = 3,
		Weakness = 4,
		ShieldDamage = 5,
		FlurryMiss = 6
	};

	/// <summary>
	/// Assigned in Awake, so it holds whichever Game awoke last. WorldPosToUI and several other
	/// methods reach the battle through it.
	/// </summary>
	public static Game Instance;
	/// <summary>
	/// These faction numbers are used throughout: 0 is the player side and 1 the opposition. They
	/// also index Factions, where 0 is AllyTeam and 1 is EnemyTeam.
	/// </summary>
	public const int FactionAllies = 0;
	public const int FactionEnemies = 1;

	/// <summary>
	/// Projects a world position through the main camera onto the game UI layer. False when there
	/// is no battle camera or the point is behind it.
	/// </summary>
	public static bool WorldPosToUI(Vector3 world_pos, ref Vector3 ui_pos)
	{
		// Returns false without writing ui_pos, so callers keep whatever value they passed in.
		if (Instance == null || !Instance.MainCamera || !Instance.GameUILayer)
		{
			return false;
		}
		// The z of the screen point is the distance in front of the camera, so a negative z means
		// the point is behind it and has no valid projection.
		Vector3 screen = Instance.MainCamera.WorldToScreenPoint(world_pos);
		Vector2 local;
		if (screen.z < 0 || !RectTransformUtility.ScreenPointToLocalPointInRectangle(Instance.GameUILayer as RectTransform, screen, Instance.UICamera, out local))
		{
			return false;
		}
		// Only x and y come back; converting the Vector2 to a Vector3 sets z to 0.
		ui_pos = local;
		return true;
	}
	/// <summary>
	/// Looked up by name in ConnectToScene when it isn't assigned.
	/// </summary>
	public BattleArena Arena;

	public Transform AlliesMarker;
	public Transform EnemiesMarker;
	/// <summary>
	/// Awake always replaces this with a new object placed halfway between the ally and enemy
	/// markers.
	/// </summary>
	public Transform CentreMarker;

	/// <summary>
	/// Both lists are emptied and refilled when a battle's content is rebuilt: CreateEnemies
	/// recreates EnemyPositions, CreateStuff appends to AllyPositions, and DestroyStuff replaces
	/// both with empty lists. The index in each list is also the left-to-right placement that
	/// UpdateSlotPositions uses.
	/// </summary>
	public List<CombatantSlot> EnemyPositions;
	public List<CombatantSlot> AllyPositions;

	public GameObject PlayerCardUI;
	public GameObject CharacterHUD;
	public GameObject CameraPrefab;

	public Material FlashWhiteMaterial;


	public GameObject quitButton;
	public GameObject debugButtons;

	public DungeonCompletionUI completionUI;
	public BattleIntroUI IntroUI;
	public CoinTossSequence CoinTossSequence;
	public TimeLine TimeLineUI;

	public GameObject GoldenMonsterImpact;
	public GameObject SummonEffect;
	public GameObject gauntletProgressUI;
	public TextMeshProUGUI gauntletFloorText;
	public TextMeshProUGUI gauntletRoomText;
	public TextMeshProUGUI gauntletWaveText;

	public GameObject  BattleProgressUI;
	public TextMeshProUGUI  BattleProgressText;
	public TextMeshProUGUI CurrentTurnText;

	public GameObject BattleCrescendoUI;
	public GameObject BattleCrescendoTurns;
	public CardUI CardUI;

	public CanvasGroup TurnPointer;
	public GameObject TurnGodRayPrefab;
	public float MaxLightingTint = 0.5f;

	/// <summary>
	/// Created on first use by UpdateTurnGodRay and kept for reuse rather than destroyed.
	/// </summary>
	private ParticleSystemAutoDestroy TurnGodRay;
	/// <summary>
	/// The SynchronizedGame on the same object, fetched in Awake. It owns round state, registration
	/// and turn order.
	/// </summary>
	[HideInInspector]	public SynchronizedGame GameManager;
	/// <summary>
	/// Every combatant in the battle. Allies are inserted at their slot index and enemies are
	/// appended, so several lookups that take the first match follow this order.
	/// </summary>
	private List<Combatant> _Combatants;
	public List<Combatant> Combatants
	{
		get
		{
			return _Combatants;
		}
	}
	/// <summary>
	/// Combatants created since the last InitialiseRound. There they may get a run-in animation
	/// before the list is cleared.
	/// </summary>
	private List<Combatant> _NewCombatants;

	public List<Light> SceneLights;

	/// <summary>
	/// The numeric value becomes GameSpeed directly, so X1 gives 1, X2 gives 2 and X4 gives 3.
	/// </summary>
	private enum EGameSpeed
	{
		X1 = 1,
		X2 = 2,
		X4 = 3
	}
	private EGameSpeed GameSpeedMultiplier = EGameSpeed.X1;


	public GameObject TurnRemainingUI;
	public Image TurnsFill;
	public Image TurnsFillOutline;

	public GameObject SpeedButton;
	public GameObject WinStreakUI;
	public GameObject PitTimerUI;

	public GameObject tapToExit;
	public LetterBox LetterBox;

	public LimitBreakAnnounceUI LimitBreakAnnounce;
	/// <summary>
	/// Written by UpdateGameSpeed from GameSpeedMultiplier.
	/// </summary>
	public float GameSpeed
	{
		get;
		set;
	}
	public float DebugGameSpeed
	{
		get;
		set;
	}

	public GameObject coinTossSpeedBoostPrefab;

	public float BaseGameSpeed;
	/// <summary>
	/// World units between neighbouring slots, used by both slot builders and by
	/// UpdateSlotPositions.
	/// </summary>
	public float CombatantSpacing;

	/// <summary>
	/// PlayerPrefs key for the speed setting. It is built once in Awake, so each game mode and
	/// auto-play combination keeps its own saved speed.
	/// </summary>
	private string SpeedKey
	{
		get;
		set;
	}


	/// <summary>
	/// Sets up the lists, Instance and CentreMarker before anything else runs. AlliesMarker and
	/// EnemiesMarker must be assigned in the inspector, because the midpoint is read from them.
	/// </summary>
	void Awake()
	{
		GameManager = GetComponent<SynchronizedGame>();
		_Combatants = new List<Combatant>();
		_NewCombatants = new List<Combatant>();

		Instance = this;
		SceneLights = new List<Light>();

		GameObject centre = new GameObject();
		CentreMarker = centre.transform;

		CentreMarker.position = Vector3.Lerp(AlliesMarker.position, EnemiesMarker.position, 0.5f);

		GameSpeed = 1.0f;
		DebugGameSpeed = 1.0f;
		GameSpeedMultiplier = EGameSpeed.X1;
		// For example, a mode named Arena with two auto-play members gives "Arena" + "AutoPlay" +
		// "AutoPlay" + "Speed", because the suffix is appended once per auto-playing member.
		SpeedKey = Singleton<DungeonFlow>.Instance.GameMode.ToString ();
		List<CombatTeamMember>  members = Singleton<DungeonFlow>.Instance.PlayerTeam.Members;
		foreach(CombatTeamMember member in members)
		{
			if(member.AutoPlay)
			{
				SpeedKey += "AutoPlay";
			}
		}


		SpeedKey += "Speed";
		// A saved multiplier overrides the default X1. UpdateGameSpeed then applies it to
		// GameSpeed and to the button's bars.
		if (PlayerPrefs.HasKey (SpeedKey))
		{
			GameSpeedMultiplier = (EGameSpeed)PlayerPrefs.GetInt (SpeedKey);
		}
		UpdateGameSpeed ();

		// The auto-battle button stays hidden until that onboarding step is complete.
		// UpdateUIActivation keeps this rule each frame.
		if(!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ToggleAutoBattle"))
		{
			AutoBattleButtonContainer.SetActive(false);
		}

		// The button's label and sprite start in step with whether any hero is on auto-play;
		// ToggleAIControl changes them later.
		bool autoplay = Singleton<DungeonFlow>.Instance.PlayerTeam.HasAutoPlayHeroes();
		AutoBattleButtonText.text = (autoplay)? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
		AutoBattleButtonImage.sprite = (autoplay)? AutoBattleOnSprite : AutoBattleOffSprite;
	}

	// Use this for initialization
	private void Start()
	{
		Debug.Log("Game Start");
		bool debugMode = false;
		debugMode = true;

		// Picks the coin-toss winner once per scene. SetUpCombatant, GetTurnOrder and
		// ShowCoinTossResult all read that result.
		DoCoinToss();

		if (debugMode)
		{
			quitButton.SetActive(false);
			debugButtons.SetActive(false);

		}
		Light[] objects = GameObject.FindObjectsOfType(typeof(Light)) as Light[];
		// Lights are added to SceneLights through ConnectToScene and RegisterLights.
		SceneLights.Clear();
	}

	/// <summary>
	/// Adds the enemies and then initialises the round, so the enemies are registered and given a
	/// place in the turn order together with the allies that already exist.
	/// </summary>
	public void StartGame()
	{
		CreateEnemies();
		InitialiseRound();

		if(ActionDebugger.IsActive())
		{
			ActionDebugger.Instance.CollectCards();
		}

		if (completionUI)
		{
			completionUI.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Tears down everything a battle built: faction roots, each combatant with its performer root
	/// (the performer's parent), HUD and card UI, and all slots. Unity's Destroy takes effect at
	/// the end of the frame, so the loops can still read the objects. Factions is cleared but not
	/// recreated; CreateStuff builds a new list.
	/// </summary>
	public void DestroyStuff()
	{
		foreach (Faction faction in Factions)
		{
			Destroy(faction.gameObject);
		}

		Factions.Clear();

		foreach (Combatant combatant in _Combatants)
		{
			if (combatant.Performer)
			{
				Destroy(combatant.Performer.transform.parent.gameObject);
			}
			if (combatant.UI)
			{
				Destroy(combatant.UI.gameObject);
			}
			if (combatant.CardUI)
			{
				Destroy(combatant.CardUI.gameObject);
			}
			Destroy(combatant.gameObject);
		}
		_Combatants.Clear();

		foreach (CombatantSlot slot in AllyPositions)
		{
			Destroy(slot.gameObject);
		}

		foreach (CombatantSlot slot in EnemyPositions)
		{
			Destroy(slot.gameObject);
		}

		AllyPositions = new List<CombatantSlot>();
		EnemyPositions = new List<CombatantSlot>();
	}

	public List<Faction> Factions;

	/// <summary>
	/// Builds the faction roots and the player's side. It returns straight after pooling cameras
	/// when there is no DungeonFlow, and then Factions is left as it was.
	/// </summary>
	public void CreateStuff()
	{
		AddAllCamerasToPool ();
		if (Singleton<DungeonFlow>.Instance == null)
		{
			return;
		}

		Factions = new List<Faction>();
		// Index 0 becomes AllyTeam and index 1 EnemyTeam. SetUpCombatant relies on
		// Factions[faction] matching the faction number.
		for (int i = 0; i < 2; i++)
		{
			GameObject factionObject = new GameObject();
			Faction faction = factionObject.AddComponent<Faction>();
			Factions.Add(faction);
			// Each new faction is moved to the top of the root hierarchy, so EnemyTeam ends up
			// listed above AllyTeam.
			faction.transform.SetAsFirstSibling();
			if (i == 0)
			{
				faction.name = "AllyTeam";
			}
			else
			{
				faction.name = "EnemyTeam";
			}
		}

		int numAllies = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberToCreate ();
		for (int i = 0; i < numAllies; i++)
		{
			float pos = 0.0f;
			if (numAllies > 0)
			{
				// Centres the row on the marker. With 3 allies pos is -1, 0 and 1, and with a
				// spacing of 2 the local x values become 2, 0 and -2. The negation lays slot 0 out
				// on the positive x side.
				pos = i - (numAllies - 1) * 0.5f;
			}

			GameObject marker = new GameObject("AllySlot" + i);
			CombatantSlot comb = marker.AddComponent<CombatantSlot>();
			// Each ally slot is given totem slots, here with an argument of 2.
			comb.InitialiseTotemSlots(2);
			marker.transform.SetParent(AlliesMarker, false);
			marker.transform.localPosition = new Vector3(pos * -CombatantSpacing, 0, 0);

			marker.transform.rotation = Quaternion.identity;
			AllyPositions.Add(comb);
		}

		for (int i = 0; i < numAllies; i++)
		{
			float pos = 0.0f;
			if (numAllies > 0)
			{
				pos = i - (numAllies - 1) * 0.5f;
			}

			// Members come off the queue in order, so the i-th member goes into AllyPositions[i].
			CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
			if (member != null)
			{
				GameObject combatant = member.Archetype.combatantPrefab.Instantiate();
				Combatant comb_cmp = combatant.GetComponent<Combatant>();
				CombatantSlot slot = AllyPositions[i];
				Vector3 slot_pos = new Vector3(pos * -CombatantSpacing, 0, 0);
				// Level and reward level are 0 because they are only read on the path with no
				// archetype.
				SetUpCombatant(comb_cmp, 0, 0, 0, member.Archetype, slot);
				Singleton<DungeonFlow>.Instance.PlayerTeam.InitialiseMember(member.Archetype, comb_cmp, comb_cmp.Performer, slot);
			}
			else
			{
				Debug.LogError("No ally found in queue to create...");
			}
		}

		// The sort has to happen before the UI refresh, because SetUpAllyDirectionAndRefreshUI
		// gives AllyDir 0 only to the first slot in this order. Indexing _Combatants[0] below
		// requires at least one ally to have been created.
		SortAllyMarkers();
		SetUpPlayerTeamControl();
		_Combatants[0].TargetCombatant = null;


		// With debug actions on, the first combatant's card UI is removed.
		if( Singleton<GameFlow>.Instance.DebugActions)
		{

			Destroy(_Combatants[0].CardUI.gameObject);
		}

		SetUpAllyDirectionAndRefreshUI();
	}

	/// <summary>
	/// Orders ally slots by the y of each occupant's text position. A pair where either slot lacks
	/// an occupant or performer compares as equal. List.Sort is not stable, so the order among
	/// equal pairs is not guaranteed.
	/// </summary>
	private void SortAllyMarkers()
	{
		AllyPositions.Sort(delegate(CombatantSlot x, CombatantSlot y)
			{
				if(x.Occupant && x.Occupant.Performer && y.Occupant && y.Occupant.Performer)
					return x.Occupant.Performer.textPosition.y.CompareTo(y.Occupant.Performer.textPosition.y);
				return 0;
			});
	}

	/// <summary>
	/// Sets animator values on each living ally. AllyAlive is 1, HasAlly is true only when more
	/// than one ally has a performer, and AllyDir is 0 for the first slot and 1 for all others. idx
	/// counts empty slots too, so an empty first slot gives every living ally 1. The card UI is
	/// then rebuilt from the faction-0 combatants.
	/// </summary>
	private void SetUpAllyDirectionAndRefreshUI()
	{
		int idx = 0;

		int numAlive=0;
		foreach(CombatantSlot slot in AllyPositions)
		{
			if(slot.Occupant && slot.Occupant.Performer)
				numAlive++;
		}
		foreach(CombatantSlot slot in AllyPositions)
		{
			if(slot.Occupant && slot.Occupant.Performer)
			{
				Performer perf = slot.Occupant.Performer;
				perf.SetFloat("AllyAlive", 1.0f);

				bool hasAlly = (numAlive>1);
				perf.SetBool("HasAlly", hasAlly);

				float which = (idx==0)? 0.0f : 1.0f;
				perf.SetFloat("AllyDir", which);
			}
			idx++;
		}



		CardUI.Initialise(GetAllies(0));
	}
		
	/// <summary>
	/// The first member's flag decides the new state, and every member is set to it, so a mixed
	/// team becomes uniform. The choice is saved per game mode under an "AutoBattle" key. The AI
	/// components are then adjusted to match.
	/// </summary>
	public void ToggleAIControl()
	{
		List<CombatTeamMember> members = Singleton<DungeonFlow>.Instance.PlayerTeam.Members;
		if(members.Count>0)
		{
			bool ai = !members[0].AutoPlay;

			for(int i=0; i<members.Count; i++)
			{
				members[i].AutoPlay = ai;
			}
			AutoBattleButtonText.text = (ai)? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
			AutoBattleButtonImage.sprite = (ai)? AutoBattleOnSprite : AutoBattleOffSprite;
			int toggle = (ai)? 1 : 0;
			PlayerPrefs.SetInt ("AutoBattle" + Singleton<DungeonFlow>.Instance.GameMode.ToString(), toggle);
			PlayerPrefs.Save ();
		}

		SetUpPlayerTeamControl();
	}

	/// <summary>
	/// Gives each active member a card UI the first time one is missing, and hands it control of
	/// the cards. It removes CombatantAI from members the player controls and adds it to the rest,
	/// so calling it again after a control change only corrects the components.
	/// </summary>
	private void SetUpPlayerTeamControl()
	{
		List<CombatTeamMember> playerTeam = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();

		foreach (CombatTeamMember member in playerTeam)
		{
			if (member.Combatant.CardUI == null)
			{
				GameObject cardUI = Instantiate(PlayerCardUI);
				cardUI.transform.SetParent(CardUI.BoardContainer.transform, false);
				{
					CombatantCardUI cardUIComponent = cardUI.GetComponent<CombatantCardUI>();
					if (cardUIComponent)
					{
						cardUIComponent.Combatant = member.Combatant;
						member.Combatant.CardUI = cardUIComponent;
						cardUIComponent.SetUpUI(member);
						cardUIComponent.TakeControlOfCards();
					}
				}
			}

			if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsPlayerControlled(member))
			{
				CombatantAI behaviour = (member.Combatant).gameObject.GetComponent<CombatantAI>();
				if (behaviour)
				{
					Destroy(behaviour);
				}
			}
			else
			{
				CombatantAI behaviour = (member.Combatant).gameObject.GetComponent<CombatantAI>();

				if (behaviour == null)
				{
					(member.Combatant).gameObject.AddComponent<CombatantAI>();
				}
			}
		}
	}

	/// <summary>
	/// Turns an instantiated combatant into a battle participant. It adds health, builds the deck
	/// or NPC level, sets slot, faction and archetype, parents it under its faction, creates the
	/// HUD and performer, and adds it to the combatant lists. Combatants with an archetype take
	/// their health and deck from it. Those without one take level-based health and are treated as
	/// NPCs.
	/// </summary>
	public void SetUpCombatant(Combatant combatant, int faction, int level, int reward_level, Archetype  archetype, GenericSlot slot, Archetype.DeckType deckType = Archetype.DeckType.Attack)
	{
		// A new HealthComponent is added on every call, so each combatant must go through here
		// only once.
		HealthComponent health = combatant.gameObject.AddComponent<HealthComponent>();

		if (archetype)
		{
			combatant.CardPrefabs = new List<GameObject>();
			// Attack decks are used by default. Enemies and arena opponents pass Defence. Null
			// cards are logged and skipped, so a deck with null entries still loads.
			List<Card> deck = (deckType == Archetype.DeckType.Attack) ? archetype.AttackDeck : archetype.DefenceDeck;
			if (deck != null)
			{
				foreach (Card card in deck)
				{
					if (card)
					{ 
						combatant.CardPrefabs.Add(card.gameObject);
					}
					else
					{
						Debug.LogError("Found a null card in deck for " + archetype);
					}
				}
			}
			else
			{
				Debug.LogError("No deck found for " + archetype + " - means he will probs just twitch out and lock the game :(");
			}
			// Hand size is one more than the configured number of cards in hand.
			combatant.CardsInHand = SingletonConfig<ArchetypeManager>.Instance.numberOfCardsInHand + 1;
		}
		else
		{
			// Only the NPC path records level and reward level. The Update reward code reads
			// RewardLevel from here. Health falls back to 100 when there is no HealthData.
			NPCLevel npc = combatant.gameObject.AddComponent<NPCLevel>();
			npc.Level = level;
			npc.RewardLevel = reward_level;
			if (combatant.GetComponent<HealthData>() != null)
			{
				health.MaxHealth = combatant.gameObject.GetComponent<HealthData>().GetHealth(level);
			}
			else
			{
				health.MaxHealth = 100;
			}

			// For enemies these checks only log errors; setup carries on even when the monster
			// data is incomplete.
			if(faction == 1)
			{
				MonsterInfo monster = combatant.GetComponent<MonsterInfo>();
				if(monster==null)
				{
					Debug.LogError("Monster has no MonsterInfo - won't work correctly with missions etc - " + combatant.gameObject);
				}
				else
				{
					if(!monster.Data.IsFamilySet())
					{
						Debug.LogError("Monster family not set - won't work correctly with missions etc - " + combatant.gameObject);
					}
					if(!monster.Data.IsTypeSet())
					{
						Debug.LogError("Monster type not set - won't work correctly with missions etc - " + combatant.gameObject);
					}

				}
			}
		}

		slot.Occupant = combatant;
		combatant.Faction = faction;
		combatant.Archetype = archetype;

		// The archetype's health overrides the value set above. In Gauntlet, allies then take
		// their health from the Gauntlet config, so damage carries over between waves.
		if (archetype != null)
		{
			health.MaxHealth = combatant.Archetype.Health;
			// gauntlet - need to check max health first
			if(faction == 0 && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet)
			{
				if(Gauntlet.DO_DEBUG)
				{
					Debug.Log(Gauntlet.LOG_PREFIX + "SetHealth for[" + archetype + "] to [" + SingletonConfig<Gauntlet>.Instance.GetHealth(archetype)  + "]");
				}
				health.SetHealth(SingletonConfig<Gauntlet>.Instance.GetHealth(archetype), true);
			}
		}

		// Factions must already exist, as created by CreateStuff, and faction must be 0 or 1.
		combatant.transform.SetParent(Factions[faction].transform);
		combatant.ParentEffectTarget = Factions[faction];

		// Enemies always get AI here. For allies, AI is added or removed later by
		// SetUpPlayerTeamControl.
		if (faction == 1)
		{
			combatant.gameObject.AddComponent<CombatantAI>();
		}
		GameObject ui = Instantiate(CharacterHUD);
		combatant.UI = ui.GetComponent<CombatantUI>();
		combatant.UI.Combatant = combatant;
		ui.transform.SetParent(GameUILayer,false);
		GameObject characterPrefab;
		// The performer is spawned from performerParent when it has a reference, and otherwise
		// from a copy of the prefab's existing performer root. Either way it is placed at the
		// slot's position and rotation.
		if (combatant.performerParent.GetReference() != null)
		{
			characterPrefab = Instantiate(combatant.performerParent.GetReference(), slot.transform.position, slot.transform.rotation);
		}
		else
		{
			characterPrefab = Instantiate(combatant.Performer.transform.parent.gameObject, slot.transform.position, slot.transform.rotation);

		}

		// From here on Performer points at the new instance, not at the performer on the prefab.
		combatant.Performer = characterPrefab.GetComponentInChildren<Performer>();
		combatant.Performer.Combatant = combatant;
		combatant.Performer.Slot = slot.gameObject;
		combatant.Performer.ApplyCustomisation();
		combatant.Performer.SetUpBigHead();

		// In PVP the faction that lost the coin toss gets the speed-boost effect on each of its
		// combatants.
		if( ShouldUseCoinTossResult() && CoinTossWinner != faction)
		{
			combatant.InstantiateEffect(coinTossSpeedBoostPrefab, 0);
		}



		// Parenting to the slot and zeroing the local position keeps the performer on its slot
		// when UpdateSlotPositions moves the slot.
		characterPrefab.transform.SetParent(slot.transform, true);
		characterPrefab.transform.localPosition = Vector3.zero;
		// Queued so that InitialiseRound can decide whether it runs into place.
		_NewCombatants.Add(combatant);
		// Allies go in at their slot's index, so the front of the list follows AllyPositions. The
		// very first combatant, and every enemy, is appended instead.
		if(faction == 0 && _Combatants.Count>0)
		{
			int allySlot = -1;
			for(int i=0; i<AllyPositions.Count; i++)
			{
				if(AllyPositions[i]==slot)
				{
					allySlot = i;
				}
			}
			if(allySlot!=-1)
			{
				_Combatants.Insert(allySlot, combatant);	
			}
		}
		else
		{
			_Combatants.Add(combatant);
		}
	}

	void CreateAllies()
	{
	}

	/// <summary>
	/// For faction 0 this returns null. For other factions it returns a random free enemy slot, or
	/// null when none is free.
	/// </summary>
	public CombatantSlot GetFreeSlot(int faction)
	{
		if (faction == 0)
		{
		}
		else
		{
			List<CombatantSlot> freeSlots = new List<CombatantSlot>();
			foreach (CombatantSlot slot in EnemyPositions)
			{
				if (slot.IsFree())
				{
					freeSlots.Add(slot);
				}
			}

			if (freeSlots.Count > 0)
			{
				return freeSlots[UnityEngine.Random.Range(0, freeSlots.Count)];
			}
		}

		return null;
	}

	public void CreateEnemies()
	{

		if (BattleProgressText)
		{
			// Room numbers are shown 1-based, so room index 0 appears as 1 against the total rooms
			// text.
			BattleProgressText.text = string.Format("HUD_BATTLE".Localise(), (Singleton<DungeonFlow>.Instance.CurrentRoomNumber + 1).ToString(),
				Singleton<DungeonFlow>.Instance.NumRoomsText);
			// The battle progress bar is hidden until its onboarding step is done, and always in
			// Gauntlet, which uses its own floor, room and wave texts below.
			if ((BattleProgressUI && !SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowBattleProgress"))
			   || (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet))
			{
				BattleProgressUI.SetActive(false);
			}
			else
				BattleProgressUI.SetActive(true);
		}
		// gauntlet
		if(gauntletProgressUI!=null)
		{
			if(Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.Gauntlet)
			{
				gauntletProgressUI.SetActive(false);
			}
			else
			{
				gauntletProgressUI.SetActive(true);
				AttemptData attempt = SingletonConfig<Gauntlet>.Instance.CurrentAttempt;
				GauntletFloor floorData = SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor;
				gauntletFloorText.text = floorData.name.Localise();
				// Shows the Gauntlet room as a 1-based index over the floor's room count, for
				// example "3/5" for roomIdx 2 on a five-room floor.
				gauntletRoomText.text = string.Format("GAUNTLET_MILESTONE_TITLE".Localise(), 
					(attempt.roomIdx+1).ToString() + "/" + floorData.rooms.Count.ToString());
				gauntletWaveText.text = string.Format("HUD_BATTLE".Localise(), 
					(Singleton<DungeonFlow>.Instance.CurrentRoomNumber + 1).ToString(),
					Singleton<DungeonFlow>.Instance.NumRoomsText);
			}
		}

		List<DungeonBase.CombatantData> dungeonCombatants = Singleton<DungeonFlow>.Instance.CurrentRoom.combatants;

		// The action debugger gets the room's combatants only when it has no enemy list yet, so a
		// list it already holds is kept.
		if (ActionDebugger.IsActive())
		{
            if (ActionDebugger.Instance.Enemies == null || ActionDebugger.Instance.Enemies.Count == 0)
            {
                ActionDebugger.Instance.Enemies = Singleton<DungeonFlow>.Instance.CurrentRoom.combatants;
            }
		}

		// Arena battles draw enemies from the opponent team's queue. Every other mode uses the
		// room's combatant list.
		int numEnemies = (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena) ?
			Singleton<DungeonFlow>.Instance.OpponentTeam.GetNumberToCreate() :
			dungeonCombatants.Count;

		int summonsFound = 0;
		int maxSlots = 3;
		bool hasSummonEnemies = false;

		// Scans every room combatant's cards and limit break card for a SummonCombatant component,
		// including inactive children. Any hit means the row needs all three slots.
		foreach (DungeonBase.CombatantData data in dungeonCombatants)
		{
            foreach (GameObject cardPrefab in data.combatant.CardPrefabs)
            {
                if (cardPrefab)
                {
                    var summonCmps = cardPrefab.GetComponentsInChildren<SummonCombatant>(true);
                    if (summonCmps.Length > 0)
                    {
                        hasSummonEnemies = true;
                    }
                }
            }
            if (data.combatant.LimitBreakCardPrefab)
            {
                var card = data.combatant.LimitBreakCardPrefab.GetComponent<Card>();
                if (card)
                {
                    var summonCmps = card.GetComponentsInChildren<SummonCombatant>(true);
                    if (summonCmps.Length > 0)
                    {
                        hasSummonEnemies = true;
                    }
                }
            }
		}

		// Can only have 2 summoners for now, but need 3 positions for this
		if(EnemyPositions != null)
		{
			foreach (CombatantSlot slot in EnemyPositions)
			{
				Destroy(slot.gameObject);
			}
		}

		System.GC.Collect();

		EnemyPositions = new List<CombatantSlot>();
		// Without summoners there is one slot per enemy. With summoners there are always three,
		// leaving room for summoned combatants.
		int numSlots = numEnemies;
		if (hasSummonEnemies)
		{
			numSlots = maxSlots;
		}
		for (int i = 0; i < numSlots; i++)
		{
			float pos = 0.0f;
			if (numSlots > 0)
			{
				// Same centring as the ally row. Three slots give pos -1, 0 and 1, so slot 1 sits
				// on the marker.
				pos = i - (numSlots - 1) * 0.5f;
			}

			GameObject marker = new GameObject("EnemySlot" + i);
			CombatantSlot comb = marker.AddComponent<CombatantSlot>();
			marker.transform.SetParent(EnemiesMarker, false);
			marker.transform.localPosition = new Vector3(pos * -CombatantSpacing, 0, 0);
			// Enemy slots are turned 180 degrees about the vertical axis so they face the allies.
			marker.transform.rotation = Quaternion.AngleAxis(180, Vector3.up);
			EnemyPositions.Add(comb);
		}
		// A lone summoner starts at slot index 1, the centre of three, leaving a free slot on each
		// side. Otherwise filling starts at slot 0.
		if ((numSlots==3)&&(numEnemies==1))
		{
			summonsFound = 1;
		}

		// spawn arena enemies?
		if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
		{
			// Arena opponents use their archetype's Defence deck, and the team then records the
			// combatant, performer and slot.
			for (int i = 0; i < numEnemies; i++)
			{
				CombatTeamMember member = Singleton<DungeonFlow>.Instance.OpponentTeam.GetNextInQueue();
				if (member != null)
				{
					GameObject combatant = member.Archetype.combatantPrefab.Instantiate();
					Combatant comb_cmp = combatant.GetComponent<Combatant>();
					CombatantSlot slot = EnemyPositions[i];
					SetUpCombatant(comb_cmp, 1, 0, 0, member.Archetype, slot, Archetype.DeckType.Defence);
					Singleton<DungeonFlow>.Instance.OpponentTeam.InitialiseMember(member.Archetype, comb_cmp, comb_cmp.Performer, slot);
				}
				else
				{
					Debug.LogError("No enemy found in queue to create...");
				}
			}
		}
		else
		{
			foreach (DungeonBase.CombatantData data in dungeonCombatants)
			{
				CombatantSlot slot = EnemyPositions[summonsFound];
				summonsFound++;
				Archetype archetype = data.archetype;
				// Both levels are the room's per-combatant offset added to the dungeon's
				// difficulty and reward levels for the current difficulty. For example, an offset
				// of 2 on difficulty level 10 gives level 12.
				CreateEnemyCombatant(data.combatant.gameObject, data.levelOffset + Singleton<DungeonFlow>.Instance.Dungeon.GetDifficultyLevel(Singleton<DungeonFlow>.Instance.Difficulty), data.levelOffset + Singleton<DungeonFlow>.Instance.Dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty), archetype, slot);
			}
		}

		if (CardUI)
		{
			// Moving the card UI to the last sibling draws it above the elements created before it
			// under the same parent.
			CardUI.transform.SetAsLastSibling();
		}
	}
	/// <summary>
	/// Creates an enemy from a prefab that carries a Combatant, with a Defence deck. Returns null
	/// when either the prefab or the slot is missing.
	/// </summary>
	public Combatant CreateEnemyCombatant(GameObject combatant_prefab, int level, int reward_level, Archetype archetype, CombatantSlot slot)
	{
		if (combatant_prefab && slot)
		{
			GameObject combatant = combatant_prefab.GetComponent<Combatant>().Instantiate();
			Combatant comb_cmp = combatant.GetComponent<Combatant>();
			SetUpCombatant(comb_cmp, 1, level, reward_level, archetype, slot, Archetype.DeckType.Defence);
			return comb_cmp;
		}
		return null;
	}
	/// <summary>
	/// Prepares a round. It shows the card UIs of player-controlled heroes, registers every
	/// combatant that isn't resurrecting, shows their HUDs and asks for the turn order. Newly
	/// created combatants may then run into place. It also runs again after death replacements
	/// through OnPerformerDied.
	/// </summary>
	public void InitialiseRound()
	{
		List<CombatTeamMember> autoHeroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();

		foreach (CombatTeamMember ally in autoHeroes)
		{
			if (ally.Combatant.CardUI != null)
			{
				ally.Combatant.CardUI.gameObject.SetActive(true);
			}
		}

		GameManager.InitialiseRound();
		for (int i = 0; i < Combatants.Count; i++)
		{
			HealthComponent health = Combatants[i].GetComponent<HealthComponent>();
			// A combatant being resurrected stays out of the turn order until it is back.
			if (!health.Resurrecting)
			{
				GameManager.RegisterCombatant(Combatants[i]);
			}
			if (Combatants[i].UI)
			{
				Combatants[i].UI.gameObject.SetActive(true);
			}
		}
		// Turn order is worked out only after all registrations, so it covers every registered
		// combatant.
		GameManager.CalculateTurnOrder();

		if (!ActionDebugger.IsActive())
		{
			if(!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowBattleIntroUI"))
			{
				IntroUI.gameObject.SetActive(false);
			}

			foreach (Combatant combatant in _NewCombatants)
			{
				if (combatant.Performer)
				{
					// Allies run in only on the first wave with nobody dead. Enemies run in only
					// on later waves, so on the first wave they are already in place.
					if ((combatant.Faction == 0 && Singleton<DungeonFlow>.Instance.IsInitialWave && Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count == 0)
							|| (combatant.Faction == 1 && !Singleton<DungeonFlow>.Instance.IsInitialWave))
					{
						combatant.Performer.RunIntoPlace();
					}
				}
			}

			// When the action debugger is active the queue isn't cleared, so those combatants
			// remain for the next call.
			_NewCombatants.Clear();
		}

		SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("InitialiseRound");
	}

	/// <summary>
	/// Attack order and card-play order come from team lists. For example, with 2 enemies, 1
	/// auto-play ally, 2 player-controlled allies and allies first: the auto-play ally gets card 2
	/// and attack 2, the second player ally gets card 4 and attack 1, and enemy index 1 gets card 1
	/// and attack 3 + 1 = 4. A combatant found in no list leaves both refs unchanged.
	/// </summary>
	public void GetTurnOrder(Combatant combatant, ref int attack_order, 
		ref int card_play_order)
	{
		// order is enemies, AI controlled allies, allies (least alive first)
		// on initial, order is allies, AI controlled allies, enemies
		// Or with new coin toss mode, just switch... Coin toss mode applies to both PVE and PVP, whatever has
		// no first mover will get the speed boost.

		List<Combatant> enemies = GetEnemies(0);
		List<Combatant> allies = GetAllies(0);

		// The dungeon's attack order chooses which side attacks first, but in PVP the coin toss
		// overrides it and winner 0 puts the allies first.
		bool alliesFirst = (Singleton<DungeonFlow>.Instance.Dungeon.attackOrder == DungeonBase.AttackOrder.Default) ? true : false;

		if (ShouldUseCoinTossResult())
		{
			alliesFirst = (CoinTossWinner == 0) ?  true : false;
		}

		if (combatant.Faction == 0)
		{
			List<CombatTeamMember> UserControlled = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
			List<CombatTeamMember> CPUControlled = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes();
			for (int i = 0; i < CPUControlled.Count; i++)
			{
				if (CPUControlled[i].Combatant == combatant)
				{
					card_play_order = i + enemies.Count;
					if (alliesFirst)
					{
						attack_order = i + UserControlled.Count;
					}
					else
					{
						attack_order = enemies.Count + i + UserControlled.Count;
					}
				}
			}

			for (int i = 0; i < UserControlled.Count; i++)
			{
				if (UserControlled[i].Combatant == combatant)
				{
					card_play_order = (int)(i + CPUControlled.Count + enemies.Count);
					if (alliesFirst)
					{
						attack_order = i;
					}
					else
					{
						attack_order = enemies.Count + i;
					}
				}
			}
		}
		else
		{
			int idx = -1;
			for (int i = 0; i < enemies.Count; i++)
			{
				if (enemies[i] == combatant)
				{
					idx = i;
					break;
				}
			}
			// An enemy not in the list gets -1 for card order, and that -1 also feeds
			// attack_order.
			card_play_order = idx;

			if (alliesFirst)
			{
				attack_order = allies.Count + idx;
			}
			else
			{
				attack_order = idx;
			}
		}
	}

	/// <summary>
	/// Celebrate when the player side has lost or this is the last battle. Calling
	/// HasFactionLost(0) only checks turns and team state.
	/// </summary>
	public bool ShouldDoCelebration()
	{
		if (HasFactionLost(0))
		{
			return true;
		}

		return Singleton<DungeonFlow>.Instance.IsLastBattle();
	}

	public void RegisterLights(GameObject ob)
	{
		Light[] lights = ob.GetComponentsInChildren<Light>();
		SceneLights.AddRange(lights);
	}

	/// <summary>
	/// Registers the run-in, limit-break and intro camera prefabs with GameCamera before any battle
	/// content is created.
	/// </summary>
	private void AddAllCamerasToPool()
	{
		GameCamera.CreateCamera(RunInCamPrefab, 1, true);
		GameCamera.CreateCamera(LimitBreakCamPrefab, 3, false);
		GameCamera.CreateCamera(IntroCamPrefab, 3, false);

	}

	/// <summary>
	/// Attaches to the loaded scene. It adopts the object named "Arena" and its lights, and
	/// replaces the object named "Main Camera" with an instance of CameraPrefab. Each step is
	/// skipped when the field is already set, so repeated calls do nothing.
	/// </summary>
	public void ConnectToScene()
	{
		if (Arena == null)
		{
			GameObject arena = GameObject.Find("Arena"); 
			if (arena)
			{
				Arena = arena.GetComponent<BattleArena>();
				// A dungeon's environment theme replaces the arena default only when the override
				// flag is on and a theme is set.
				if (Singleton<DungeonFlow>.Instance.Dungeon.overrideEnvironmentTheme && Singleton<DungeonFlow>.Instance.Dungeon.environmentTheme)
				{
					Arena.DefaultTheme = Singleton<DungeonFlow>.Instance.Dungeon.environmentTheme;
				}
				// The light list is rebuilt with just the arena's directional and point lights.
				SceneLights = new List<Light>();
				SceneLights.Add(Arena.DirectionalLight);
				SceneLights.Add(Arena.PointLight);
			}
		}
		if (MainCamera == null)
		{
			GameObject camera = GameObject.Find("Main Camera");
			if (camera)
			{
				GameObject mainCamera = Instantiate(CameraPrefab);
				MainCamera = mainCamera.GetComponent<Camera>();
				if (MainCamera)
				{
					CameraAnimator = mainCamera.GetComponent<Animator>();
					// Copy settings over from the existing camera (or rather, use this camera instead of the scene camera).
					Camera cam = camera.GetComponent<Camera>();
					if (cam)
					{
						// The new camera takes the scene camera's background colour and clear
						// flags, so the scene's backdrop looks the same.
						MainCamera.backgroundColor = cam.backgroundColor;
						MainCamera.clearFlags = cam.clearFlags;
					}
				}

				// Copy over fog settings (don't like relying on ConnectToScene ordering so doing here)
				GlobalFog sceneFog = camera.GetComponent<GlobalFog>();
				GlobalFog gameFog = mainCamera.GetComponent<GlobalFog>();
				if (sceneFog && gameFog)
				{
					SynchronizeCameraSettings.CopyFogValues(sceneFog, gameFog);

					// If the scene camera has no FastFog, one is added with a 20 to 60 range in
					// the GlobalFog colour. Otherwise the scene's FastFog values are copied onto a
					// new one.
					FastFog fastFog = camera.gameObject.GetComponent<FastFog>();
					if (fastFog == null)
					{
						fastFog = MainCamera.gameObject.AddComponent<FastFog>();
						fastFog.startDist = 20;
						fastFog.endDist = 60;
						fastFog.fogColor = gameFog.globalFogColor;
					}
					else
					{
						// Copy fast fog - scene is actually using fog
						FastFog sourceFog = fastFog;
						fastFog = MainCamera.gameObject.AddComponent<FastFog>();
						SynchronizeCameraSettings.CopyFogValues(sourceFog, fastFog);
					}

					// Only one fog stays on. Without screen-space effects, GlobalFog and any
					// MobileBloom are turned off and FastFog is kept. With them, FastFog is turned
					// off.
					if (!Settings.AllowScreenSpaceEffects())
					{
						gameFog.enabled = false;
						MobileBloom bloom = MainCamera.gameObject.GetComponent<MobileBloom>();
						if (bloom)
						{
							bloom.enabled = false;
						}
					}
					else
					{
						fastFog.enabled = false;
					}
				}

				// The scene camera is destroyed after its settings are copied, leaving the
				// instantiated camera as the only main camera.
				Destroy(camera);
			}
		}
	}
	/// <summary>
	/// The per-frame battle loop: light cleanup and UI visibility, slot layout, round start gating,
	/// death processing, celebration and round end, and the turn or event timeout. Everything after
	/// the UI update is skipped while there are no combatants.
	/// </summary>
	private void Update()
	{
		// Lights on objects destroyed elsewhere are dropped from the list.
		SceneLights.RemoveAll((x) => x == null);

		UpdateUIActivation();

		if (_Combatants == null || _Combatants.Count == 0)
			return;

		// Slots are laid out again every frame, so a slot added or removed moves the rest back to
		// a centred row.
		UpdateSlotPositions();

		// A waiting round starts only when the PVP coin toss has finished, the intro UI is hidden
		// and no performer is still running into place.
		if (GameManager.IsWaitingToStart())
		{
			if (ShouldUseCoinTossResult() && CoinTossSequence.IsPlaying())
			{
				// Hold back until toss is finished
			}
			else
			{
				if (!IntroUI.gameObject.activeSelf)
				{
					bool canStartRound = true;
					// One running performer is enough to delay the start by another frame.
					foreach (Combatant combatant in _Combatants)
					{
						if (combatant.Performer && combatant.Performer.IsRunning())
						{
							canStartRound = false;
						}
					}

					if (canStartRound)
					{
						foreach (Combatant combatant in _Combatants)
						{
							if (combatant)
							{
								if (combatant.UI)
								{
									combatant.UI.OnBeginRound();
								}
							}
						}
						// The round begins at once after the first wave, or when allies have
						// already died, or in Arena when opponents have died. Otherwise the intro
						// is shown first.
						if(!Singleton<DungeonFlow>.Instance.IsInitialWave
						   || Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count>0 	// added for gauntlet to support any dead allies
						   || (Singleton<DungeonFlow>.Instance.GameMode==DungeonFlow.EGameMode.Arena && Singleton<DungeonFlow>.Instance.OpponentTeam.GetDeadMembers().Count>0))
						{
							Instance.GameManager.BeginRound();
						}
						else
						{
							// The intro UI appears only when there is no onboarding card
							// controller or it allows cards to be shown. Its active state also
							// stops this block from running again next frame.
							SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("ReadyToBeginFight");
							if ((GameManager.OnboardingCardController == null)
								|| (GameManager.OnboardingCardController.CanShowCards()))
							{
								IntroUI.gameObject.SetActive(true);
								IntroUI.Show();
							}

						}
					}
				}
			}
		}

		// Check for destroyed combatants
		List<Combatant> destroyList = _Combatants.FindAll(x => !x.GetComponent<HealthComponent>().IsAliveOrResurrecting());
		// Every dead combatant gets its death trigger. Enemies pay rewards, and allied deaths
		// clear AllyAlive on their side.
		foreach (Combatant loser in destroyList)
		{
			if (loser.Performer)
			{
				loser.Performer.SetTriggerDeath(true);
			}
			if (loser.Faction == 1)
			{
				NPCLevel npc = loser.GetComponent<NPCLevel>();
				if (npc)
				{
					int rewardLevel = npc.RewardLevel;

					// Ids of the rewards given are collected for the server command. In Gauntlet
					// and during the intro dungeon step the list stays empty, but the kill is
					// still counted and reported.
					List<string> rewards = new List<string>();

					// gauntlet - no rewards for individual waves
					if (Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.Gauntlet)
					{
						// only when not doing active training
						if(SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BHH_IntroDungeon>()==null)
						{
							// Rewards are given at the enemy's reward level, in the order
							// GetSortedRewards returns them.
							foreach (Reward reward in Reward.GetSortedRewards(loser))
							{
								reward.GiveReward("monster",rewardLevel);
								rewards.Add(reward.Id);
							}
							foreach(FeederCardReward feed_reward in loser.GetComponents<FeederCardReward>())
							{
								feed_reward.GiveReward("monster");
							}
						}
					}



					// The loot factor is the product of every non-absolute ModifyLootValue effect
					// on the player's side. Effects of 1.5 and 2 give 3.0, and with none the
					// factor stays 1.
					float factor = 1.0f;
					List<Combatant> allies = Instance.GetAllies(0);
					foreach (Combatant ally in allies)
					{
						List<ModifyLootValue> effects = ally.GetActiveEffectsOfType<ModifyLootValue>();
						foreach (ModifyLootValue effect in effects)
						{
							if (!effect.UseAbsoluteValue)
							{
								factor *= effect.Factor;
							}
						}
					}

					// Counts the kill locally and queues a "kill_enemy" command carrying reward
					// ids, loot factor, reward level and the active team's archetype ids.
					Singleton<DungeonCompletion>.Instance.kills++;
					CommandManager.Command command = new CommandManager.Command();
					command.cmd = "kill_enemy";
					command.args.Add("rewards", rewards);
					command.args.Add("factor", factor);
					command.args.Add("level", rewardLevel);

					List<string> archetypes = new List<string>();
					List<CombatTeamMember> teamMembers = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
					teamMembers.ForEach(x => { archetypes.Add(x.Archetype.Id); });
					command.args.Add("archetypes", archetypes);

					CommandManager.Packet packet = new CommandManager.Packet();
					packet.commands.Add(command);
					// The response handler only logs and always accepts.
					packet.validate = response =>
					{
						Debug.Log("Server  response: " + response);
						return true;
					};
					Singleton<CommandManager>.Instance.AddPacket(packet);



				}
			}
			else
			{
				// Clears AllyAlive on everyone in the loser's faction, including the loser, which
				// is still in the list.
				List<Combatant> allies = GetAllies(loser.Faction);
				foreach (Combatant ally in allies)
				{
					if (ally.Performer)
					{
						ally.Performer.SetFloat("AllyAlive", 0.0f);
					}
				}
			}
		}

		// Before each dead combatant is destroyed, living teammates' on-ally-dead cards may claim
		// it. A card with Resurrect takes the body as its target, and the body is kept and marked
		// resurrecting.
		foreach (Combatant loser in destroyList)
		{
			bool bDestroy = true;

            List<Combatant> alliesToCheck = GetAllies(loser.Faction);
			foreach (Combatant ally in alliesToCheck)
			{
				HealthComponent allyHealth = ally.GetComponent<HealthComponent>();
				if (allyHealth && allyHealth.IsAlive())
				{
					ArchetypeAbilityPlayCard[] playCards = ally.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
					foreach (ArchetypeAbilityPlayCard playCard in playCards)
					{
						// Only cards that are unlocked (level 0 or above), fire on ally death and
						// have no target yet take part. Once a target is set the card is skipped
						// on later deaths.
						if(playCard && playCard.Ability.Level>=0 && playCard.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead && 
							playCard.target == null)
						{
							
							// A resurrecting combatant leaves the turn order and its teammate's
							// AllyAlive goes back to 1, but it stays in the combatant list, so
							// IsAliveOrResurrecting keeps it out of later destroy lists.
							Resurrect resurrect = playCard.Card.GetComponentInChildren<Resurrect>(true);
							if(resurrect)
							{
								playCard.target = loser;
								GameManager.RemoveCombatant(loser);
								HealthComponent health = loser.GetComponent<HealthComponent>();
								if(health)
								{
									health.Resurrecting = true;
								}
								ally.Performer.SetFloat("AllyAlive", 1.0f);
								bDestroy = false;
							}
							else
							{
								// Other on-ally-dead cards just pick a random target from their
								// targeting script's candidates.
								CombatantTargeting targetScript = playCard.Card.GetComponentInChildren<CombatantTargeting>(true);
								if(targetScript && playCard.target == null)
								{
									List<Combatant> targets = targetScript.GetPotentialCombatantTargets(ally);
									playCard.target = targets[UnityEngine.Random.Range(0, targets.Count)];
								}
							}
						}
					}
				}
			}
			// Unclaimed dead combatants are destroyed, which may also start a replacement in
			// team-based modes.
			if (bDestroy)
			{
				DestroyCombatant(loser);
			}
		}

		// If a death ended the battle for either side, the game waits for death animations.
		// HasFactionLost can itself destroy combatants left only in a resurrecting state.
		if (destroyList.Count > 0)
		{
			if (HasFactionLost(0) || HasFactionLost(1))
			{
				GameManager.WaitForDeathAnimations();
			}
		}

		// While waiting for celebrations, the exit prompt appears on the last battle or a player
		// loss. The round is reported once every relevant performer is ready and no card is still
		// performing or waiting to finish.
		if (GameManager.IsWaitingForCelebrationAnimations())
		{
			if (Singleton<DungeonFlow>.Instance.IsLastBattle() || HasFactionLost(0))
			{
				Instance.tapToExit.gameObject.SetActive(true);
			}

			bool bFinishRound = true;
			List<Combatant> monsters = _Combatants.FindAll(x => x.Faction == 1);
			foreach (Combatant combatant in _Combatants)
			{
				// While any monster remains, allies are left out of the readiness check, so only
				// the enemy side has to be ready.
				if (monsters.Count > 0 && combatant.Faction == 0)
				{
					continue;
				}
				if (combatant.Performer && !combatant.Performer.IsReadyToFinishRound())
				{
					bFinishRound = false;
				}
				if (combatant.CardInPlay)
				{
					if (combatant.CardInPlay.CurrentState == Card.ECardState.PerformingAction || combatant.CardInPlay.CurrentState == Card.ECardState.WaitingToFinish)
					{
						bFinishRound = false;
					}
				}
			}

			// On the last battle the results are not reported from here.
			if (bFinishRound && !Singleton<DungeonFlow>.Instance.IsLastBattle())
			{
				ReportRoundResults();
			}
		}

		// A Pit battle ends when the current Pit event's time reaches zero.
		bool pitEventEnd = false;
		if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			if (SingletonConfig<Pit>.Instance && (SingletonConfig<Pit>.Instance.SecondsToCurrentEventEnd <= 0))
			{
				pitEventEnd = true;
			}
		}

		if (GameManager.IsPlayingRound())
		{
			// Fix for the case where the time runs out
			if (GameManager.HasRunOutOfTurns() || pitEventEnd)
			{
				// Running out of turns, or the Pit event ending, kills the whole player side:
				// health is set to 0 and the death animation plays. The normal death handling
				// takes over on the next frame.
				List<Combatant> playerTeam = GetAllies(0);
				foreach (Combatant ally in playerTeam)
				{
					if (ally)
					{
						HealthComponent health = ally.GetComponent<HealthComponent>();
						if (health)
						{
							health.SetHealth(0, true);
						}

						if (ally.Performer)
						{
							ally.Performer.PlayDeathAnimation();
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Shows or hides the HUD pieces each frame from game mode, onboarding progress, whether an
	/// info box is open and whether a round is being played.
	/// </summary>
	void UpdateUIActivation()
	{
		if (BattleProgressUI)
		{
			if(SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowBattleProgress")
				&& InfoBoxUI.Instance == null
				&& (Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.Gauntlet))
			{
				BattleProgressUI.SetActive(true);
				if(SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ToggleAutoBattle"))
				{
					AutoBattleButtonContainer.SetActive(true);
				}
			}
			else
			{
				BattleProgressUI.SetActive(false);
				AutoBattleButtonContainer.SetActive(false);
			}
		}
		if(gauntletProgressUI != null)
		{
			gauntletProgressUI.SetActive(Singleton<DungeonFlow>.Instance.GameMode==DungeonFlow.EGameMode.Gauntlet);
		}

		// Round-time HUD elements appear only while a round is playing and no info box is open.
		bool show = GameManager.IsPlayingRound() && InfoBoxUI.Instance == null;

		if (Singleton<DungeonFlow>.Instance)
		{
			// In game modes that support the crescendo, its UI and turn counter follow show. In
			// other modes both are hidden.
			if (SingletonConfig<BattleCrescendoManager>.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
			{
				if(SingletonConfig<BattleCrescendoManager>.Instance.ShouldEnableUI())
				{
					BattleCrescendoUI.SetActive(true);
				}
				BattleCrescendoUI.SetActive(show);
				BattleCrescendoTurns.SetActive(show);
			}
			else
			{
				BattleCrescendoUI.SetActive(false);
				BattleCrescendoTurns.SetActive(false);
			}

			UpdateBragUI();

			if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
			{
				WinStreakUI.SetActive(true);
				// The Pit timer appears when less than 300 seconds are left in the event. Pit mode
				// also hides the other progress displays, and the win streak follows show.
				if (SingletonConfig<Pit>.Instance && (SingletonConfig<Pit>.Instance.SecondsToCurrentEventEnd < 300))
				{
					PitTimerUI.SetActive(true);
				}
				else
				{
					PitTimerUI.SetActive(false);
				}
				// hide other progress artifacts
				BattleProgressUI.SetActive(false);
				if(gauntletProgressUI!=null)
				{
					gauntletProgressUI.SetActive(false);
				}
				WinStreakUI.SetActive(show);
			}
			else
			{
				WinStreakUI.SetActive(false);
				PitTimerUI.SetActive(false);
			}
		}

		// The speed button needs the round HUD to be visible and the onboarding step that allows
		// auto battle to be complete.
		SpeedButton.gameObject.SetActive(show && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"));
	}

	/// <summary>
	/// Runs after every Update, so the god ray follows the positions set during the frame.
	/// </summary>
	void LateUpdate()
	{
		//  Turn God Rays
		UpdateTurnGodRay();
	}

	/// <summary>
	/// Creates the god ray on first use and marks it to be kept rather than destroyed when it
	/// stops, then places it on the combatant whose turn it is. When several combatants qualify,
	/// the last one in list order wins.
	/// </summary>
	public void UpdateTurnGodRay()
	{
		if (TurnGodRay == null)
		{
			GameObject godRay = Instantiate(TurnGodRayPrefab);
			TurnGodRay = godRay.GetComponent<ParticleSystemAutoDestroy>();
			TurnGodRay.DontActuallyDestroy = true;
			TurnGodRay.ShutDown();
		}

		if (TurnGodRay)
		{
			bool enableGodRay = false;

			foreach (Combatant combatant in _Combatants)
			{
				if (combatant && combatant.Performer)
				{

					// With the action debugger active, the debugger's selected combatant qualifies
					// in place of the one ready to play.
					if (ActionDebugger.IsActive())
					{
						if ((ActionDebugger.Instance.SelectedCombatant == combatant) ||
						    (GameManager.IsCombatantPerformingAction(combatant) && !combatant.PerformingCardAction && combatant.CardInPlay != null))
						{
							enableGodRay = true;
							Transform rootBone = combatant.Performer.GetAttachment(AttachmentPoint.Root);
							TurnGodRay.transform.position = rootBone.position;

						}
					}
					else if (GameManager.IsCombatantReadyToPlayCard(combatant) ||
						(GameManager.IsCombatantPerformingAction(combatant) && !combatant.PerformingCardAction && combatant.CardInPlay != null))
					{
						enableGodRay = true;
						Transform rootBone = combatant.Performer.GetAttachment(AttachmentPoint.Root);
						TurnGodRay.transform.position = rootBone.position;

					}
				}
			}

			// Playing or stopping every frame keeps the effect in step with whether anyone
			// qualified this frame.
			if (!enableGodRay)
			{
				TurnGodRay.Stop();
			}
			else
			{
				TurnGodRay.Play();
			}
		}
	}

	/// <summary>
	/// Moves the turn pointer above the acting combatant in UI space with a vertical wobble, and
	/// fades it in or out. The combatant is picked in the same way as for the god ray.
	/// </summary>
	public void UpdateTurnPointer()
	{
		if (TurnPointer)
		{
			bool enablePointer = false;
			bool bHide = false;
			float wobbleSpeed = 10.0f;
			float wobbleDist = 5.0f;

			float hoverDist = 0.0f;

			// The wobble offset is Cos(t × 5) × 10, so the pointer bobs between -10 and +10 units.
			Vector3 wobble = new Vector3(0, hoverDist + Mathf.Cos(Time.timeSinceLevelLoad * wobbleDist) * wobbleSpeed, 0);

			// A pointer that is nearly invisible (alpha 0.05 or less) snaps to its target instead
			// of sliding there from a stale position.
			bool firstTime = (TurnPointer.alpha <= 0.05f) ? true : false;

			foreach (Combatant combatant in _Combatants)
			{
				if (combatant && combatant.Performer)
				{

					if (ActionDebugger.IsActive())
					{
						if ((ActionDebugger.Instance.SelectedCombatant == combatant) ||
						    (GameManager.IsCombatantPerformingAction(combatant) && !combatant.PerformingCardAction && combatant.CardInPlay != null))
						{
							enablePointer = true;
							Vector3 localPosition = TurnPointer.transform.localPosition;
							Transform textRoot = combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
							if (textRoot && WorldPosToUI(textRoot.position, ref localPosition))
							{
								if (firstTime)
								{
									TurnPointer.transform.localPosition = localPosition + wobble;
								}
								else
								{
									// Eases toward the target at a rate of 10 per second, scaled
									// by frame time.
									TurnPointer.transform.localPosition = Vector3.Lerp(
									TurnPointer.transform.localPosition,
									localPosition + wobble,
									Time.deltaTime * 10);
								}
							}
							else
							{
								bHide = true;
							}
						}
					}
					else if (GameManager.IsCombatantReadyToPlayCard(combatant) ||
						(GameManager.IsCombatantPerformingAction(combatant) && !combatant.PerformingCardAction && combatant.CardInPlay != null))
					{
						enablePointer = true;
						Vector3 localPosition = TurnPointer.transform.localPosition;
						Transform textRoot = combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
						if (textRoot && WorldPosToUI(textRoot.position, ref localPosition))
						{
							if (firstTime)
							{
								TurnPointer.transform.localPosition = localPosition + wobble;
							}
							else
							{
								TurnPointer.transform.localPosition = Vector3.Lerp(
								TurnPointer.transform.localPosition,
								localPosition + wobble,
								Time.deltaTime * 10);
							}
						}
						else
						{
							bHide = true;
						}
					}
				}
			}

			// A failed projection, for example a combatant behind the camera, hides the pointer at
			// once. Otherwise alpha eases toward 1 or 0.
			if (bHide)
			{
				TurnPointer.alpha = 0;
			}
			else
			{
				float desiredAlpha = (enablePointer) ? 1.0f : 0.0f;
				TurnPointer.alpha = Mathf.Lerp(TurnPointer.alpha, desiredAlpha, Time.deltaTime * 10);
			}
		}
	}

	/// <summary>
	/// Removes a combatant from the battle. In team-based modes it marks the team member as dying
	/// and may start a replacement. It hides the card UI, shows the final health change, removes
	/// the combatant from both lists, destroys it and tells the surviving teammates.
	/// </summary>
	public void DestroyCombatant(Combatant combatant)
	{
		if (combatant)
		{
			CombatTeamMember dyingMember = null;
			CombatTeamMember nextInQueue = null;

			// In Arena either team may own the combatant. In other modes only player team members
			// are tracked, so enemies get no dying member and no replacement.
			if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
			{
				if (Singleton<DungeonFlow>.Instance.OpponentTeam.GetMember(combatant) != null)
				{
					dyingMember = Singleton<DungeonFlow>.Instance.OpponentTeam.GetMember(combatant);
					nextInQueue = Singleton<DungeonFlow>.Instance.OpponentTeam.GetNextInQueue();
				}
				else if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(combatant) != null)
				{
					dyingMember = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(combatant);
					nextInQueue = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
				}
			}
			else
			{
				if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(combatant) != null)
				{
					dyingMember = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(combatant);
					nextInQueue = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
				}
			}

			if (dyingMember != null)
			{
				dyingMember.SetDying();
			}
			// With a replacement coming, any body this combatant had claimed for an on-ally-dead
			// card is destroyed first and reported as dead. The game then waits for the
			// replacement.
			if (nextInQueue != null)
			{
				ArchetypeAbilityPlayCard[] playCards = combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
				foreach(ArchetypeAbilityPlayCard playCard in playCards)
				{
					if(playCard && playCard.Ability.Level>=0 && playCard.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead && 
						playCard.target != null)
					{
						DestroyCombatant(playCard.target);
						OnPerformerDied(playCard.target.Performer);
					}
				}

				if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet)
				{
					SingletonConfig<Gauntlet>.Instance.OnArchetypeDeath(combatant);
				}
				GameManager.WaitForReplacement();
			}

			if (combatant.CardUI)
			{
				combatant.CardUI.SetTrigger("Hide");

			}

			HealthComponent health = combatant.GetComponent<HealthComponent>();

			if (health)
			{
				health.DisplayHealthChange();
			}

		    // Unity destroys the object at the end of the frame, so Faction can still be read
		    // after Destroy for the ally notification.
		    _Combatants.Remove(combatant);
			GameManager.RemoveCombatant(combatant);
			Destroy(combatant.gameObject);

			List<Combatant> allies = GetAllies(combatant.Faction);
			for (int i = 0; i < allies.Count; i++)
			{
				allies[i].SendMessageToActiveEffects("OnAllyDied");
			}
		}
	}

	/// <summary>
	/// Called when a performer's death animation ends. If a team was waiting on this performer, it
	/// marks the member dead and spawns the next queued member into the same slot. Surviving
	/// members' passive buffs are then applied again, and the round is re-initialised once no death
	/// animations remain. The round-finish check runs in every case.
	/// </summary>
	public void OnPerformerDied(Performer performer)
	{
		if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsWaitingForDeathAnimation(performer)
		    || (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena
		    && Singleton<DungeonFlow>.Instance.OpponentTeam.IsWaitingForDeathAnimation(performer)))
		{
			int faction = -1;
			CombatTeamMember dyingMember = null;
			CombatTeamMember nextInQueue = null;


			List<CombatTeamMember> aliveMembers = null;

			// The owning team decides the faction, the replacement source and the members whose
			// buffs are applied again. A performer found in neither team leaves faction at -1 and
			// nothing to replace.
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(performer) != null)
			{
				faction = 0;
				dyingMember = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(performer);
				nextInQueue = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
				aliveMembers = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
			}
			else if (Singleton<DungeonFlow>.Instance.OpponentTeam.GetMember(performer) != null)
			{
				faction = 1;
				dyingMember = Singleton<DungeonFlow>.Instance.OpponentTeam.GetMember(performer);
				nextInQueue = Singleton<DungeonFlow>.Instance.OpponentTeam.GetNextInQueue();
				aliveMembers = Singleton<DungeonFlow>.Instance.OpponentTeam.GetActiveMembers();
			}

			if (dyingMember != null)
			{
				dyingMember.SetDead();
			}

			// The old performer root is destroyed and the replacement goes into the dying member's
			// slot. Opponents use a Defence deck and allies an Attack deck.
			if (nextInQueue != null)
			{
				Destroy(performer.transform.parent.gameObject);
				GameObject combatant = nextInQueue.Archetype.combatantPrefab.Instantiate();
				Combatant comb_cmp = combatant.GetComponent<Combatant>();
				Archetype.DeckType deckType = (faction == 1) ? Archetype.DeckType.Defence : Archetype.DeckType.Attack;

				SetUpCombatant(comb_cmp, faction, 0, 0, nextInQueue.Archetype, dyingMember.Slot, deckType);
				if (faction == 0)
				{
					Singleton<DungeonFlow>.Instance.PlayerTeam.InitialiseMember(nextInQueue.Archetype, comb_cmp, comb_cmp.Performer, dyingMember.Slot);
				}
				else
				{
					Singleton<DungeonFlow>.Instance.OpponentTeam.InitialiseMember(nextInQueue.Archetype, comb_cmp, comb_cmp.Performer, dyingMember.Slot);
				}


				// Buffs are applied in reverse component order. Buffs marked to skip the first
				// round are applied only outside the initial wave.
				foreach (CombatTeamMember member in aliveMembers)
				{
					ArchetypeAbilityPassiveBuff[] buffs = member.Combatant.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();
					for (int i = buffs.Length - 1; i >= 0; --i)
					{
						if (!buffs[i].skipFirstRound || !Singleton<DungeonFlow>.Instance.IsInitialWave)
						{
							buffs[i].ApplyToTargets();
						}
					}
				}
				SetUpPlayerTeamControl();
				SetUpAllyDirectionAndRefreshUI();

				comb_cmp.Performer.RunIntoPlace();
			}
			else
			{
				SetUpPlayerTeamControl();
			}

			// The round starts again only when no team is still waiting on a death animation. In
			// Arena both teams are checked.
			bool waitingAnimations = Singleton<DungeonFlow>.Instance.PlayerTeam.IsWaitingForDeathAnimation();
			if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
			{
				waitingAnimations = waitingAnimations || Singleton<DungeonFlow>.Instance.OpponentTeam.IsWaitingForDeathAnimation();
			}

			if (!waitingAnimations)
			{
				Instance.InitialiseRound();
			}
		}

		CheckForRoundFinish();
	}

	/// <summary>
	/// With no enemies left, it waits for celebrations and, when a celebration is due, cuts short
	/// any action still being prepared. If the player team is dead, it only waits for celebrations.
	/// </summary>
	public void CheckForRoundFinish()
	{
		List<Combatant> enemies = _Combatants.FindAll(x => x.Faction == 1);
		if (enemies.Count <= 0)
		{
			GameManager.WaitForCelebrationAnimations();
			bool bDoCelebration = ShouldDoCelebration();
			foreach (Combatant combatant in _Combatants)
			{
				if (bDoCelebration && combatant.Performer.IsPreparingToPerformAction())
				{
					combatant.Performer.SheatheAllWeapons();
					combatant.Performer.TerminateAction(0.0f);
				}
			}
		}
		else if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead())
		{
			GameManager.WaitForCelebrationAnimations();
		}
	}

	/// <summary>
	/// Reports the result once: the completion check keeps it from running while the completion is
	/// showing. A dead player team or running out of turns is a loss, and no enemies left is a win.
	/// </summary>
	public void ReportRoundResults()
	{
		if (!GameManager.IsShowingCompletion())
		{
			GameManager.FinishRound();
			List<Combatant> enemies = _Combatants.FindAll(x => x.Faction == 1);
			if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead() || GameManager.HasRunOutOfTurns())
			{
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Lose");
			}
			else if (enemies.Count <= 0)
			{
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Win");
			}
			else
			{
				UnityEngine.Debug.LogError("Not a win or a loss?!?! probably bad...");
			}

			// Wave finished early - destroy all chars
			if (!Singleton<DungeonFlow>.Instance.IsLastBattle())
			{
				// Performers no longer tied to a combatant have their status effects shut down and
				// their roots destroyed, so they don't carry into the next wave.
				Performer[] performers = GameObject.FindObjectsOfType<Performer>();
				foreach (Performer performer in performers)
				{
					if (performer.Combatant == null)
					{
						performer.ShutdownStatusEffects();
						Destroy(performer.transform.parent.gameObject);
					}
				}
			}

		}
	}

	/// <summary>
	/// Same centring formula as slot creation. Two slots get pos -0.5 and 0.5, giving local x of
	/// 0.5 × spacing and -0.5 × spacing.
	/// </summary>
	private void UpdateSlotPositions()
	{
		for (int i = 0; i < AllyPositions.Count; i++)
		{
			float pos = 0.0f;
			if (AllyPositions.Count > 0)
			{
				pos = i - (AllyPositions.Count - 1) * 0.5f;
			}

			AllyPositions[i].transform.localPosition = new Vector3(pos * -CombatantSpacing, 0, 0);
		}

		for (int i = 0; i < EnemyPositions.Count; i++)
		{
			float pos = 0.0f;
			if (EnemyPositions.Count > 0)
			{
				pos = i - (EnemyPositions.Count - 1) * 0.5f;
			}

			EnemyPositions[i].transform.localPosition = new Vector3(pos * -CombatantSpacing, 0, 0);
		}
	}

	public void SetGameSpeed(float f)
	{
	}

	/// <summary>
	/// Cycles X1, X2, X4 and back to X1. It then applies the new speed and saves it under SpeedKey.
	/// </summary>
	public void ToggleGameSpeed()
	{
		switch (GameSpeedMultiplier)
		{
			case EGameSpeed.X1:
				GameSpeedMultiplier = EGameSpeed.X2;
				break;
			case EGameSpeed.X2:
				GameSpeedMultiplier = EGameSpeed.X4;
				break;
			case EGameSpeed.X4:
				GameSpeedMultiplier = EGameSpeed.X1;
				break;
		}

		UpdateGameSpeed ();

		PlayerPrefs.SetInt (SpeedKey, (int)GameSpeedMultiplier);
		PlayerPrefs.Save ();
	}

	/// <summary>
	/// Sets GameSpeed from the multiplier. When the button's first child holds exactly four images,
	/// it lights two, three or four of them for X1, X2 or X4; any other count leaves the bars as
	/// they are.
	/// </summary>
	private void UpdateGameSpeed()
	{
		GameSpeed = (int)GameSpeedMultiplier;
		Image[] speedBars = SpeedButton.transform.GetChild(0).GetComponentsInChildren<Image>(true);
		if (speedBars.Length == 4)
		{
			switch(GameSpeedMultiplier)
			{
				case EGameSpeed.X1:
					speedBars [0].gameObject.SetActive (true);
					speedBars [1].gameObject.SetActive (true);
					speedBars [2].gameObject.SetActive (false);
					speedBars [3].gameObject.SetActive (false);
					break;
				case EGameSpeed.X2:
					speedBars [0].gameObject.SetActive (true);
					speedBars [1].gameObject.SetActive (true);
					speedBars [2].gameObject.SetActive (true);
					speedBars [3].gameObject.SetActive (false);
					break;
				case EGameSpeed.X4:
					speedBars [0].gameObject.SetActive (true);
					speedBars [1].gameObject.SetActive (true);
					speedBars [2].gameObject.SetActive (true);
					speedBars [3].gameObject.SetActive (true);
					break;
			}
		}
	}

	public void DiscardHero()
	{
	}

	public void DiscardAlly()
	{
	}

	public void KillHero()
	{
	}

	public void KillAlly()
	{
	}

	public void KillAllAllies()
	{
	}

	public void KillAllEnemies()
	{
	}

	/// <summary>
	/// The first combatant in list order whose faction differs from the one given, or null.
	/// </summary>
	public Combatant GetEnemy(int faction)
	{
		return _Combatants.Find(x => x.Faction != faction);		// required for replacement characters in arena
	}

	public List<Combatant> GetEnemies(int faction = FactionAllies)
	{
		return _Combatants.FindAll(x => x.Faction != faction);		// required for replacement characters in arena
	}
	public Combatant GetAlly(int faction)
	{
		return _Combatants.Find(x => x.Faction == faction);		// required for replacement characters in arena
	}

	/// <summary>
	/// Every combatant of the given faction, in list order. With no argument that is the player
	/// side.
	/// </summary>
	public List<Combatant> GetAllies(int faction = FactionAllies)
	{
		return _Combatants.FindAll(x => x.Faction == faction);		// required for replacement characters in arena
	}

	/// <summary>
	/// Returns the occupants of the slots directly before and after the combatant's slot in its
	/// faction's slot list, skipping empty slots.
	/// </summary>
	public List<Combatant> GetNeighbours(Combatant c)
	{
		List<CombatantSlot> faction = (c.Faction == 0) ? AllyPositions : EnemyPositions;

		int idx = -1;
		for(int i=0; i<faction.Count; i++)
		{
			if(faction[i].Occupant==c) idx = i;
		}
		List<Combatant> neighbours = new List<Combatant>();
		if((idx-1>=0) && faction[idx-1].Occupant)
		{
			neighbours.Add(faction[idx-1].Occupant);
		}
		if((idx+1<faction.Count) && faction[idx+1].Occupant)
		{
			neighbours.Add(faction[idx+1].Occupant);
		}
		return neighbours;
	}

	/// <summary>
	/// The first combatant in list order playing a limit-break card that has finished charging, or
	/// null.
	/// </summary>
	public Combatant GetCombatantPerformingLimitBreak()
	{
		for (int i = 0; i < Combatants.Count; i++)
		{
			Combatant combatant = Combatants[i];
			if (combatant && combatant.CardInPlay
				&& combatant.CardInPlay.LimitBreak 
				&& combatant.CardInPlay.CurrentState != Card.ECardState.Charging )
			{
				return combatant;
			}
		}

		return null;
	}

	/// <summary>
	/// Prefers a random living combatant of another faction whose IsTaunting flag is set. Failing
	/// that, it picks any combatant of another faction, with no health check.
	/// </summary>
	public Combatant GetRandomEnemyWhoCanBeTargeted(Combatant caster)
	{
		List<Combatant> tauntingEnemies = new List<Combatant>();
		List<Combatant> enemies = Instance.GetEnemies(caster.Faction);

		for (int i = 0; i < Combatants.Count; i++)
		{
			if (Combatants[i].Faction == caster.Faction)
			{
				continue;
			}
			Combatant enemyCombatant = Combatants[i];
			if (enemyCombatant.IsTaunting)
			{
				HealthComponent health = enemyCombatant.GetComponent<HealthComponent>();
				if (health && health.IsAlive())
				{
					tauntingEnemies.Add(enemyCombatant);
				}
			}
		}

		// There are taunting enemies to pick from, pick amongst them if required
		if (tauntingEnemies.Count > 0)
		{
			return tauntingEnemies[UnityEngine.Random.Range(0, tauntingEnemies.Count)];
		}
		// No taunting enemy, pick randomly amongst enemies
		if (enemies.Count > 0)
		{
			return enemies[UnityEngine.Random.Range(0, enemies.Count)];
		}
		return null;
	}


	/// <summary>
	/// While any living enemy of the caster has an active Taunt effect, only those taunters are
	/// valid targets. A target being resurrected is never valid. The target's faction is not
	/// checked here.
	/// </summary>
	public bool CanEnemyBeTargeted(Combatant caster, Combatant target)
	{
		List<Combatant> tauntingEnemies = new List<Combatant>();
		List<Combatant> enemies = Instance.GetEnemies(caster.Faction);
	
		foreach(Combatant combatant in enemies)
		{
			List<Taunt> taunts = combatant.GetActiveEffectsOfType<Taunt>();
			if(taunts.Count>0)
			{
				HealthComponent healthComponent = combatant.GetComponent<HealthComponent>();
				if(healthComponent != null && healthComponent.IsAlive())
				{
						tauntingEnemies.Add(combatant);
				}
			}
		}

		if(tauntingEnemies.Count>0)
		{
			if(!tauntingEnemies.Contains(target))
			{
				return false;
			}
		}

		HealthComponent health = target.GetComponent<HealthComponent>();

		if (health && health.Resurrecting)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// These wrappers pass the call to GameManager and return false when there is none.
	/// </summary>
	public bool IsCombatantReadyToPlayCard(Combatant c)
	{
		if (GameManager)
		{
			return GameManager.IsCombatantReadyToPlayCard(c);
		}

		return false;
	}

	public bool CanCombatantCharge(Combatant c)
	{
		if (GameManager)
		{
			return GameManager.CanCombatantCharge(c);
		}
		return false;
	}

	public bool IsCombatantPerformingAction(Combatant c)
	{
		if (GameManager)
		{
			return GameManager.IsCombatantPerformingAction(c);
		}
		return false;
	}

	/// <summary>
	/// Looks for an ICombatantActivityManager on this object and returns 0 when none is found.
	/// </summary>
	public int GetActiveCombatants()
	{
		ICombatantActivityManager icam = GetComponent(typeof(ICombatantActivityManager)) as ICombatantActivityManager;

		if (icam == null)
			return 0;

		return icam.GetActiveCombatants();
	}

	public Combatant GetCombatantPerformingCardAction()
	{
		return _Combatants.Find(x => x.PerformingCardAction);
	}

	/// <summary>
	/// Turns a position in canvas units into viewport coordinates by dividing by the canvas size,
	/// then into a world point at zero depth from the main camera. For example, 960 on a 1920-wide
	/// canvas maps to viewport x 0.5.
	/// </summary>
	public Vector3 UIPosToWorld(Vector3 ui_pos)
	{
		RectTransform canvasRect = MainCanvas.transform as RectTransform;
		Vector3 viewport_pos = new Vector3(ui_pos.x / canvasRect.rect.width,
			ui_pos.y / canvasRect.rect.height, 0);
		Vector3 worldPos = (MainCamera.GetComponent<Camera>()).ViewportToWorldPoint(viewport_pos);
		return worldPos;
	}

	/// <summary>
	/// Starts the preview delay again each time targeting is shown.
	/// </summary>
	public void ShowTargetingForCombatant (Combatant combatant, bool forever = false, Card preview_card = null)
	{
		CurrentTargetingPreviewDelay = TargetingPreviewDelay;
		combatant.IndicateWhoYouAreTargeting (forever, preview_card);
	}

	public void ClearTargetingForCombatant (Combatant combatant)
	{
		combatant.ClearTargeting ();
	}

	/// <summary>
	/// Faction 0 has lost when turns have run out or the player team is dead. In Arena, the
	/// opposing side loses when the opponent team is dead. Otherwise a faction with no combatants
	/// has lost, and so has one whose remaining combatants are all resurrecting or have no health
	/// component. Those remaining combatants are then destroyed, so the call has side effects.
	/// </summary>
	public bool HasFactionLost(int faction)
	{
		if (faction == 0)
		{
			if (GameManager.HasRunOutOfTurns())
			{
				return true;
			}

			if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead())
			{
				return true;
			}

			return false;
		}

		List<Combatant> alliesToCheck = GetAllies(faction);

		if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
		{
			return Singleton<DungeonFlow>.Instance.OpponentTeam.IsDead();
		}


		if(alliesToCheck.Count==0)
		{
			return true;
		}

		foreach(Combatant local in alliesToCheck)
		{
			HealthComponent localHealth = local.GetComponent<HealthComponent>();
			if (localHealth && !localHealth.Resurrecting)
			{
				return false;
			}
		}

		// Reached only when no remaining combatant counts as alive, so all of them are removed.
		foreach (Combatant ally in alliesToCheck)
		{
			DestroyCombatant(ally);
		}
		return true;
	}

	/// <summary>
	/// Hides the info panel and every HUD, and shuts down status effects on every performer,
	/// without removing combatants.
	/// </summary>
	public void EndOfRoundCleanup()
	{
		if (InfoPanel)
		{
			InfoPanel.gameObject.SetActive(false);
		}
		foreach (Combatant combatant in Combatants)
		{
			if (combatant.UI)
			{
				combatant.UI.gameObject.SetActive(false);
			}

			if (combatant.Performer)
			{
				combatant.Performer.ShutdownStatusEffects();
			}
		}

	}

	/// <summary>
	/// 0 means the player side won the toss and 1 the opponents. It is read only when
	/// ShouldUseCoinTossResult is true.
	/// </summary>
	int CoinTossWinner;

	private void DoCoinToss()
	{
		// Random.Range with int arguments excludes the upper bound, so the result is 0 or 1.
		CoinTossWinner = UnityEngine.Random.Range(0, 2);
	}

	public bool ShouldUseCoinTossResult()
	{
		return Singleton<DungeonFlow>.Instance.IsPVP();
	}

	/// <summary>
	/// In PVP it plays the toss sequence and then runs the action; a call made while the sequence
	/// is already playing does nothing. In other modes the action runs at once.
	/// </summary>
	public void ShowCoinTossResult(System.Action action)
	{

		if (ShouldUseCoinTossResult())
		{
			if (CoinTossSequence)
			{
				if (!CoinTossSequence.IsPlaying())
				{
					CoinTossSequence.Play(CoinTossWinner == 0, action);
					CoinTossSequence.resultText.text = (CoinTossWinner == 0) ? "HUD_TOSS_START_FIRST".Localise() : "HUD_TOSS_BONUS_SPEED".Localise();
				}
			}
		}
		else
		{
			action();
		}
	}

	public TextMeshProUGUI bragObjectiveText;
	public GameObject bragObjectiveContainer;
	public GameObject bragFailedContainer;

	/// <summary>
	/// The brag objective is shown only in guild war battles before the completion screen. It shows
	/// the active event's brag text and whether that brag has failed.
	/// </summary>
	public void UpdateBragUI()
	{
		if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle && !GameManager.IsShowingCompletion())
		{
			bragObjectiveContainer.SetActive(true);
			if (SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null)
			{
				BragBase brag = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.eventBrag;
				bragObjectiveText.text = brag.Description;
				bragFailedContainer.SetActive(Singleton<BragManager>.Instance.IsBragFailed(brag.Id));
			}
		}
		else
		{
			bragObjectiveContainer.SetActive(false);
		}
	}

	/// <summary>
	/// Auto-battle button parts. Awake, ToggleAIControl and UpdateUIActivation keep their text,
	/// sprite and visibility in step.
	/// </summary>
	public GameObject AutoBattleButtonContainer;
	public TextMeshProUGUI AutoBattleButtonText;
	public Image AutoBattleButtonImage;
	public Sprite AutoBattleOnSprite;
	public Sprite AutoBattleOffSprite;

	public void OnGUI()
	{
	}
}
