/*
 * Runs one dungeon visit. StartDungeon resets the room counter and starts this object's state
 * machine, and OnStateMachineStateChange reacts as that machine enters Initialise, Room,
 * FightFinished and Idle, loading scenes, advancing rooms and settling the outcome. When a fight
 * ends, the code either moves to the next room or, on the last room or a loss, reports the result
 * to the handler for the current game mode and sends FinishDungeonCrawl to the completion state
 * machine. Campaign and Challenge runs also queue server commands on entry and exit that charge
 * stamina and compare the charged cost with the local value. The Dungeon property holds a
 * persistent copy of the chosen dungeon, which the room queries read.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

public class DungeonFlow : Singleton<DungeonFlow>
{
	#region Inspector Fields
	private int currentRoom;
	private int entryRoom;
	private bool success = false;
	private DungeonBase dungeonInstance;

	public CombatTeam PlayerTeam;
	public CombatTeam OpponentTeam;

	#endregion


	#region Properties
	public bool IsInitialWave
	{
		get;
		private set;
	}

	public int CurrentTurn
	{
		get;
		set;
	}

	public DungeonSequence DungeonSequence
	{
		get;
		set;
	}

	/// <summary>
	/// The setter stores a copy, not the object it is given. It destroys any previous copy,
	/// instantiates value and marks it DontDestroyOnLoad so it survives the scene loads triggered
	/// below; the getter returns that copy.
	/// </summary>
	public DungeonBase Dungeon
	{
		get
		{
			return dungeonInstance;
		}

		set
		{
			if (dungeonInstance != null)
			{
				Destroy(dungeonInstance.gameObject);
			}

			GameObject instance = Instantiate(value.gameObject);
			DontDestroyOnLoad(instance);

			this.dungeonInstance = instance.GetComponent<DungeonBase>();
		}
	}

	public string SceneName
	{
		get;
		set;
	}

	public bool Success
	{
		get
		{
			return this.success;
		}
	}

	public enum EGameMode
	{
		Campaign,
		Gauntlet,
		Pit,
		Bounties,
		GuildDuel,
		GuildWarBattle,
		Challenge,
		Arena,
		Invalid
	}

	public EGameMode GameMode
	{
		get;
		set;
	} 

	public bool OpenTeamUpgrade
	{
		get;
		set;
	}

	public bool OpenCardUpgrade
	{
		get;
		set;
	}

	public bool OpenGuildWarsGacha
	{
		get;
		set;
	}

	public DungeonBase.EDungeonDifficulty Difficulty
	{
		get;
		set;
	}

	public bool GoToMainMenu
	{
		get;
		set;
	}

	public int NumberOfRuns
	{
		get;
		set;
	}

	/// <summary>
	/// The first active member of the player team, or null if the team is unset or nobody on it is
	/// active.
	/// </summary>
	public CombatTeamMember PlayerCharacter
	{
		get
		{
			if (PlayerTeam != null)
			{
				return PlayerTeam.GetFirstActiveMember();
			}
			return null;
		}
	}
	#endregion

	#region Events

	protected override void Awake()
	{
		base.Awake();

		// Make sure we are in an invalid state on entry
		GameMode = EGameMode.Invalid;
	}

	private void Start()
	{
		// The teams start empty, and their member lists stay null until CombatTeam.Initialise is
		// called on each.
		PlayerTeam = new CombatTeam();
		OpponentTeam = new CombatTeam();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		bool win = false;

		if (change.To == "Initialise")
		{
			if (!win)
			{
				List<string> scenes = new List<string>()
				{
					this.SceneName,
					"gff_hybrid_double_trouble"
				};
				// Loads the dungeon's scene together with a fixed extra scene.
				Singleton<AsyncLevelLoader>.Instance.LoadLevels(scenes);
			}
			else
			{
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Initialised");
			}

		}

		if (change.To == "Room")
		{
			if (!win)
			{
				// currentRoom starts one below the entry room, so this increment makes the first
				// Room entry land on entryRoom and mark it as the initial wave. Each later entry
				// steps on one room.
				++currentRoom;
				IsInitialWave = ((currentRoom == entryRoom));
				Debug.Log("current room " + currentRoom);
				if (change.From == "FightFinished")
				{
					// New enemies are spawned and a round is set up here only when arriving from a
					// finished fight.
					Game.Instance.CreateEnemies();
					Game.Instance.InitialiseRound();
				}
			}
			else
			{
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Win");
			}
		}

		if (change.To == "Idle" && change.From != string.Empty)
		{
			// Goes back to the world map and front-end scenes only if onboarding does not take the
			// DungeonComplete event.
			if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("DungeonComplete"))
			{
				List<string> scenes = new List<string>()
				{
					"WorldMap_01",
					"frontend",
				};

				Singleton<AsyncLevelLoader>.Instance.LoadLevels(scenes);
			}
		}

		if (change.To == "FightFinished")
		{
			// A run is used up only when the last room's fight ends; a loss below sets the count
			// to 0 outright.
			if (IsLastBattle() && NumberOfRuns > 0)
			{
				--NumberOfRuns;
			}

			// The fight counts as won when the Win event triggered this transition.
			bool attacker_won = (change.EventTrigger == "Win" || win);

			//Global brag 
			Singleton<BragManager>.Instance.OnCheckArchetypeHealth();
			Singleton<BragManager>.Instance.OnBattleResolved();

			if (win)
			{
				this.success = true;
				if ((GameMode == EGameMode.Campaign) || (GameMode == EGameMode.Challenge))
				{
					// Stars form a bit field with three bits per difficulty: NORMAL in bits 0 to
					// 2, ELITE shifted by 3 and EPIC by 6. So 7, 56 and 448 are the full
					// three-star masks, matching GetStarRating.
					int stars = 0;

					switch (Difficulty)
					{
						case DungeonBase.EDungeonDifficulty.NORMAL:
							stars = 7;
							break;

						case DungeonBase.EDungeonDifficulty.ELITE:
							stars = 56;
							break;

						case DungeonBase.EDungeonDifficulty.EPIC:
							stars = 448;
							break;
					}

					Singleton<Session>.Instance.Player.AddDungeonStars(dungeonInstance, stars);
					SingletonConfig<QuestManager>.Instance.OnCollectStars(dungeonInstance, Difficulty, stars);
				}

				Singleton<Session>.Instance.Player.OnDungeonComplete(DungeonSequence, dungeonInstance, false);
				SingletonConfig<QuestManager>.Instance.OnDungeonComplete(dungeonInstance, false);

				if (dungeonInstance)
				{
					Onboarding.OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<Onboarding.OnboardingUnlocker>();
					foreach (Onboarding.OnboardingUnlocker unlocker in unlockers)
					{
						if (unlocker.When == Onboarding.OnboardingUnlocker.EWhenUnlocked.DungeonBeaten)
						{
							unlocker.Add();
						}
					}
				}

				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
				
				Singleton<WorldMap>.Instance.OnEnterMap(Singleton<DungeonFlow>.Instance.GameMode, Singleton<DungeonFlow>.Instance.DungeonSequence);

				//Reset the game mode to invalid
				Singleton<DungeonFlow>.Instance.GameMode = EGameMode.Invalid;
			}
			else if (!IsLastBattle() && attacker_won)
			{
				// Not the last room and the fight was won, so the machine advances; Gauntlet also
				// records the beaten wave by room index.
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("NextRoom");

				if(GameMode == EGameMode.Gauntlet)
				{
					SingletonConfig<Gauntlet>.Instance.OnBeatWave(currentRoom);
				}
			}
			else
			{
				// Records whether a mode handler received the FinishDungeonCrawl send as its
				// completion callback, so the event is sent directly below only when none did.
				bool did_run_callback = false;
				if (attacker_won)
				{
					this.success = true;
					if (GameMode == EGameMode.Arena)
					{
						SingletonConfig<Arena>.Instance.OnWin(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if (GameMode == EGameMode.Gauntlet)
					{
						SingletonConfig<Gauntlet>.Instance.OnRoomComplete(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if ((GameMode == EGameMode.Campaign) || (GameMode == EGameMode.Challenge))
					{
						// Campaign and Challenge send the exit command on both win and loss. On a
						// win, the star bits and quest progress follow.
						PayKeysForDungeon();

						int starRating = GetStarRating();
						Singleton<Session>.Instance.Player.AddDungeonStars(dungeonInstance, GetStarRating());
						SingletonConfig<QuestManager>.Instance.OnCollectStars(dungeonInstance, Difficulty, starRating);

						Analytics.OnCampaignWin(dungeonInstance);

						Singleton<Session>.Instance.Player.OnDungeonComplete(DungeonSequence, dungeonInstance, false);
						SingletonConfig<QuestManager>.Instance.OnDungeonComplete(dungeonInstance, false);

						Analytics.OnCampaignRewards();

						if (dungeonInstance)
						{
							Onboarding.OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<Onboarding.OnboardingUnlocker>();
							foreach (Onboarding.OnboardingUnlocker unlocker in unlockers)
							{
								if (unlocker.When == Onboarding.OnboardingUnlocker.EWhenUnlocked.DungeonBeaten)
								{
									unlocker.Add();
								}
							}
						}
					}
					else if (GameMode == EGameMode.GuildDuel)
					{
						SingletonConfig<GuildController>.Instance.OnWin(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if (GameMode == EGameMode.GuildWarBattle)
					{
						// Guild war results carry the player team's health percent and the turn
						// count.
						SingletonConfig<GuildWarController>.Instance.OnWin(PlayerTeam.GetTeamHealthPercent(), CurrentTurn, () =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}

				}
				else
				{
					// A loss ends any remaining repeat runs.
					NumberOfRuns = 0;
					if ((GameMode == EGameMode.Campaign) || (GameMode == EGameMode.Challenge))
					{
						PayKeysForDungeon();

						Analytics.OnCampaignLose();
					}
					else if (GameMode == EGameMode.Gauntlet)
					{
						SingletonConfig<Gauntlet>.Instance.OnLose(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if(GameMode == EGameMode.Arena)
					{
						SingletonConfig<Arena>.Instance.OnLose(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if (GameMode == EGameMode.GuildDuel)
					{
						SingletonConfig<GuildController>.Instance.OnLose(() =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}
					else if (GameMode == EGameMode.GuildWarBattle)
					{
						SingletonConfig<GuildWarController>.Instance.OnLose(PlayerTeam.GetTeamHealthPercent(), CurrentTurn, () =>
						{
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});

						did_run_callback = true;
					}

				}

				if (!did_run_callback)
				{
					Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
				}
			}
		}
	}

	/// <summary>
	/// Bit 0 is always set. Bit 1 is set if the fight ended within the difficulty's turn limit, and
	/// bit 2 only if that holds and team health meets the required percent. The bits are then
	/// shifted into the difficulty's slot, and any difficulty other than ELITE or EPIC stays
	/// unshifted. For example, ELITE within the turn limit but with low health gives 0b011 = 3,
	/// shifted by 3 to 24.
	/// </summary>
	public int GetStarRating()
	{
		int stars = 0;

		stars |= (1 << 0);

		if (CurrentTurn <= Dungeon.GetMaxTurns(Difficulty))
		{
			stars |= (1 << 1);

			if (PlayerTeam.GetTeamHealthPercent() >= Dungeon.GetRequiredHealthPercent(Difficulty))
			{
				stars |= (1 << 2);
			}
		}

		switch (Difficulty)
		{
			case DungeonBase.EDungeonDifficulty.ELITE:
				stars <<= 3;
				break;

			case DungeonBase.EDungeonDifficulty.EPIC:
				stars <<= 6;
				break;
		}

		return stars;
	}

	/// <summary>
	/// Acts only in Campaign and Challenge, where it sends or queues the leave_dungeon_sequence
	/// command; other modes do nothing.
	/// </summary>
	public void PayKeysForDungeon(bool immediate = false)
	{
		if ((GameMode == EGameMode.Campaign) || (GameMode == EGameMode.Challenge))
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "leave_dungeon_sequence";
			cmd.args.Add("dungeon_sequence", DungeonSequence.Id);
			cmd.args.Add("dungeon", Dungeon.Id);
			cmd.args.Add("difficulty", (int)DungeonFlow.Instance.Difficulty);

			CommandManager.Packet pack = new CommandManager.Packet();
			pack.commands.Add(cmd);

			// Immediate sends skip the cost check, because this validator accepts any response.
			if (immediate)
			{
				pack.validate = (response) =>
				{

					return true;
				};

				CommandManager.Instance.SendImmediate(pack);
			}
			else
			{
				// The expected cost is fixed now and captured by the validator. A dungeon's own
				// override replaces the sequence's cost.
				int local_stamina_cost = DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
				if (Dungeon.overrideStaminaCost)
				{
					local_stamina_cost = Dungeon.staminaCost;
				}

				// Expects a JSON array whose first element holds resp with cost, stamina and
				// secondsToMoreStamina. It updates the player's stamina first, then reports
				// whether the server cost matches.
				pack.validate = (response) =>
				{
					Debug.Log("Server  response: " + response);
					JArray json_response = response as JArray;
					var data = json_response[0]["resp"] as JObject;

					int serverCost = (int)data["cost"];
					int staminaLeft = (int)data["stamina"];
					int secondsToMore = (int)data["secondsToMoreStamina"];
					Session.Instance.Player.UpdateStaminaValues(staminaLeft, secondsToMore);

					if(serverCost != local_stamina_cost)
					{
						Debug.Log("Expected: " + local_stamina_cost + ", Server: " + serverCost);
					}

					return serverCost == local_stamina_cost;
				};

				CommandManager.Instance.AddPacket(pack);
			}
		}
	}

	public void StartDungeon(int startingRoom = 0)
	{
		// DungeonBegin unlockers fire before the enter command is queued, on every entry
		// whatever the game mode.
		Onboarding.OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<Onboarding.OnboardingUnlocker>();
		foreach (Onboarding.OnboardingUnlocker unlocker in unlockers)
		{
			if(unlocker.When == Onboarding.OnboardingUnlocker.EWhenUnlocked.DungeonBegin)
			{
				unlocker.Add();
			}
		}

		//Pay keys
		if ((GameMode == EGameMode.Campaign) || (GameMode == EGameMode.Challenge))
		{
			// The entry command for Campaign and Challenge. Unlike the exit command, its validator
			// only checks the charged cost and leaves stamina alone.
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "enter_dungeon_sequence";
			cmd.args.Add("dungeon_sequence", DungeonSequence.Id);
			cmd.args.Add("dungeon", Dungeon.Id);
			cmd.args.Add("difficulty", (int)DungeonFlow.Instance.Difficulty);

			CommandManager.Packet pack = new CommandManager.Packet();
			pack.commands.Add(cmd);
			pack.validate = (response) =>
			{
				Debug.Log("Server  response: " + response);
				JArray json_response = response as JArray;
				var data = json_response[0]["resp"] as JObject;

				int serverCost = (int)data["cost"];
				// Here the expected cost is computed when the response arrives, not when the
				// packet is built.
				int local_cost = DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
				if (Dungeon.overrideStaminaCost)
				{
					local_cost = Dungeon.staminaCost;
				}

				if (serverCost != local_cost)
				{
					Debug.Log("Expected: " + local_cost + ", Server: " + serverCost);
				}

				return serverCost == local_cost;
			};

			CommandManager.Instance.AddPacket(pack);
		}

		// Start the game state controller
		success = false;
		entryRoom = startingRoom;
		// One below the entry so that the Room state's increment lands on startingRoom; for
		// example, a start of 0 gives -1, then 0.
		currentRoom = startingRoom - 1;
		IsInitialWave = true;
		CurrentTurn = 0;
		Debug.Log("current room " + currentRoom);
		// Start is sent only after the counters are reset, because the Room handler reads them.
		GetComponent<StateMachine>().SendEvent("Start");

		DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("StartDungeonCrawl");

		if (MusicManager.Instance)
		{
			MusicManager.Instance.PlayMusic(MusicManager.MusicType.TransitionToBattle);
		}

		Singleton<BragManager>.Instance.OnBattleBegin();
	}

	#endregion

	#region Interface

	public DungeonBase.Room CurrentRoom
	{
		get
		{
			// Reads currentRoom, which stays one below the entry room until the first Room state
			// entry.
			return dungeonInstance.GetRoom(currentRoom);
		}
	}

	/// <summary>
	/// Builds a room from the opponent team, one entry per member in list order, each at level
	/// offset 0.
	/// </summary>
	public DungeonBase.Room CreateArenaRoom()
	{
		DungeonBase.Room room = new DungeonBase.Room();
		room.combatants = new List<DungeonBase.CombatantData>();
		foreach(CombatTeamMember member in OpponentTeam.Members)
		{
			DungeonBase.CombatantData data = new DungeonBase.CombatantData();
			data.combatant = member.Archetype.combatantPrefab;
			data.levelOffset = 0;
			data.archetype = member.Archetype;
			room.combatants.Add(data);
		}

		return room;
	}

	public int CurrentRoomNumber
	{
		get
		{
			return currentRoom;
		}
	}
	
	public string NumRoomsText
	{
		get
		{
			int count = dungeonInstance.GetRoomCount();
			// A room count of zero or less displays as infinity.
			if (count <= 0)
			{
				return "∞";
			}
			return count.ToString();
		}
	}

	public bool IsLastBattle()
	{
		// Compares the zero-based room index with the last index, so with 5 rooms, room 4 is the
		// last.
		return (currentRoom == dungeonInstance.GetRoomCount() - 1);
	}

	public bool IsPVP()
	{
		return (GameMode == EGameMode.Arena || GameMode == EGameMode.GuildDuel || GameMode == EGameMode.GuildWarBattle);
	}

	public DungeonBase.AttackOrder AttackOrder
	{
		get
		{
			return dungeonInstance.attackOrder;
		}
	}
	#endregion
}
