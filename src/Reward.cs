/*
 * Defines one configurable reward and how it is granted. GetReward takes the amount from a server
 * quantity or a fixed offset, and can add a named base value and scale the sum by level.
 * GiveReward then applies that amount to the player session, quest manager, analytics or server
 * command queue according to the reward type, and records it in ReceivedRewardsManager under the
 * giver. VIP time is stored in baseAmountOffset as seconds across serialization. GetSortedRewards
 * returns a game object's rewards with fame first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class Reward : ConfigResource, ISerializationCallbackReceiver
{
	public enum RewardType
	{
		Gold,
		Gems,
		ArchetypeExperience,
		CardExperience,
		Fame,
		CraftingMaterial,
		PitKey,
		DungeonKey,
		RaidKey,
		Fragments,
		VIPTime,
		ArenaTrophies,
		VIPPoints
	}

	[JsonProperty]
	[JsonConverter(typeof(StringEnumConverter))]
	public RewardType rewardType;

	[JsonProperty]
	public string baseAmountCategory;

	[JsonProperty]
	public int baseAmountOffset;

	[Inspect("IsCraftingMaterialReward")]
	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public CraftingMaterial craftingMaterial;

	[Inspect("IsVIPTimeReward")]
	[FormerlySerializedAs("premiumTimeDuration")]
	public TimeSpan vipTimeDuration;

	[JsonProperty]
	public LevelUpData levelUpData;

	[JsonProperty]
	public bool useDropRate;

	[Inspect("UseDropRate")]
	[JsonProperty]
	public float dropRate;
	
	public bool IsCraftingMaterialReward()
	{
		return rewardType == RewardType.CraftingMaterial;
	}

	public bool IsVIPTimeReward()
	{
		return rewardType == RewardType.VIPTime;
	}

	/// <summary>
	/// Before serialization, the VIP duration is stored in baseAmountOffset as whole seconds. For
	/// example, 1 hour 30 minutes becomes 5400, and fractions of a second are dropped.
	/// </summary>
	public void OnBeforeSerialize()
	{
		if (rewardType == RewardType.VIPTime)
		{
			baseAmountOffset = (int)vipTimeDuration.TotalSeconds;
		}
	}

	public void OnAfterDeserialize()
	{
		if (rewardType == RewardType.VIPTime)
		{
			vipTimeDuration = TimeSpan.FromSeconds(baseAmountOffset);
		}
	}

	public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		// JSON loading calls this callback as well, so VIP rewards loaded from config rebuild
		// vipTimeDuration from the stored seconds.
		OnAfterDeserialize();
	}

	private bool UseDropRate()
	{
		// Raid keys always show dropRate in the inspector, whatever the useDropRate flag is.
		return rewardType == RewardType.RaidKey || useDropRate;
	}

	public override string ToString()
	{
		return String.Format("{0} ({1})", rewardType.ToString(), baseAmountOffset);
	}

	public int GetReward()
	{
		// Uses level 0 and no server quantity.
		return GetReward(0);
	}

	public int GetReward(int level, int quantity_from_server = -1)
	{
		// A server quantity of -1 means none was supplied, so baseAmountOffset is used instead.
		int reward_amount = quantity_from_server != -1 ? quantity_from_server : baseAmountOffset;

		if (baseAmountCategory != null && baseAmountCategory != String.Empty) // this reward references a base amount that may also level up
		{
			int baseAmount = 0;
			SingletonConfig<Globals>.Instance.GetBaseIntValue(baseAmountCategory, ref baseAmount);
			return levelUpData.ComputeLevelValue(level, baseAmount + reward_amount);
		}
		else
		{
			return reward_amount;
		}
	}

	public void GiveReward(string giver, bool is_purchase = false, bool analytics = true)
	{
        GiveReward(giver, 0, is_purchase, analytics);
	}

	public void GiveReward(string giver, int level, bool is_purchase = false, bool analytics = true, int quantity_from_server = -1)
	{
		// Pit and dungeon keys ignore the level and any server quantity and always use the
		// configured level-0 amount.
		switch (rewardType) {
		case Reward.RewardType.PitKey:
		case Reward.RewardType.DungeonKey:
			GiveReward (giver, rewardType, GetReward (0, -1), Id, gameObject, craftingMaterial, is_purchase, analytics);
			break;
		default:
			GiveReward (giver, rewardType, GetReward (level, quantity_from_server), Id, gameObject, craftingMaterial, is_purchase, analytics);
			break;
		}
	}

	/// <summary>
	/// Applies the amount by type, then records it with ReceivedRewardsManager. For gold, the
	/// amount is first changed by loot modifiers, so the record holds what was actually given.
	/// Types without a case here, such as VIPTime and ArenaTrophies, change nothing in the switch
	/// but are still recorded.
	/// </summary>
	public static void GiveReward(string giver, RewardType rewardType, int amount, string rewardId, GameObject giverObject = null, CraftingMaterial craftingMaterial = null, bool is_purchase = false, bool analytics = true)
	{
		switch (rewardType)
		{
		case RewardType.ArchetypeExperience:
			{
				List<Archetype> archetypes = new List<Archetype>();
				// During a game, only the active combat team gains experience. On the front end
				// with the team order window open, the selected team gains it. Otherwise every
				// archetype the player owns does.
				if (Game.Instance)
				{
					List<CombatTeamMember> team = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
					team.ForEach(x => x.Archetype.Experience += amount);
					team.ForEach(x => archetypes.Add(x.Archetype));
				}
				else if (Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
				{
					foreach (TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
					{
						teamMember.Archetype.Experience += amount;
						archetypes.Add(teamMember.Archetype);
					}
				}
				else
				{
					// this awards EXP to all units on the roster, not the player's current team
					foreach(Archetype archetype in Singleton<Session>.Instance.Player.Archetypes)
					{
						archetype.Experience += amount;
						archetypes.Add(archetype);
					}
				}
				
				if (analytics)
				{
					Analytics.OnGiveExperienceReward(archetypes, amount, giver);
				}
			}

			break;

		case RewardType.CardExperience:
			{
				// Experience goes to every card in the attack deck of each active team member.
				List<CombatTeamMember> team = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
				foreach (CombatTeamMember member in team)
				{
					foreach (Card card in member.Archetype.AttackDeck)
					{
						card.Experience += amount;
					}
				}
			}

			break;

		case RewardType.Gems:
			Singleton<Session>.Instance.Player.Gems += amount;
			
			// Purchased gems count toward the bought total and skip analytics. Earned gems count
			// toward the earned total.
			if (is_purchase)
			{
				Singleton<Session>.Instance.Player.TotalGemsBought += amount;
			}
			else
			{
				if (analytics)
				{
					Analytics.OnGiveGemReward(amount, giver);
				}

				Singleton<Session>.Instance.Player.TotalGemsEarned += amount;
			}
			
			break;

		case RewardType.Gold:
			// The coin spray only spawns a visual effect at the giver's projectile target and does
			// not change the amount.
			if (Game.Instance && giverObject != null)
			{
				// this is extra stuff for the coin spray effect
				Combatant combatant = giverObject.GetComponent<Combatant>();
				if (combatant && combatant.Performer)
				{
					Transform projectileTarget = combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
					if (projectileTarget)
					{
						GameObject coinSprayGO = GameObject.Instantiate(SingletonConfig<Globals>.Instance.coinSprayPrefab) as GameObject;
						CoinSpray coinSpray = coinSprayGO.GetComponent<CoinSpray>();
						if (coinSpray)
						{
							coinSpray.Spray(projectileTarget, amount);
						}
					}
				}
			}

			// Relative ModifyLootValue effects on every combatant returned by GetAllies(0) are
			// multiplied together. Absolute ones are skipped here.
			float factor = 1f;
			if (Game.Instance)
			{
				List<Combatant> allCombatants = Game.Instance.GetAllies (0);

				foreach (Combatant combatant in allCombatants)
				{
					List<ModifyLootValue> lootValuesMods = combatant.GetActiveEffectsOfType<ModifyLootValue> (false);

					foreach (ModifyLootValue lootMod in lootValuesMods) {

						if (lootMod.UseAbsoluteValue == false) {

							factor *= lootMod.Factor;

						}
					}	
				}
			}

			// The result is rounded up. For example, amount 10 with factors 1.5 and 1.1 gives
			// 16.5, so 17 gold is added.
			int goldReward = (int)Mathf.Ceil (((float)amount * factor));

			Singleton<Session>.Instance.Player.Gold += goldReward; 
			SingletonConfig<QuestManager>.Instance.OnCollectGold(goldReward);
			if (is_purchase)
			{
				Singleton<Session>.Instance.Player.TotalGoldBought += goldReward;
			}
			else
			{
				Singleton<Session>.Instance.Player.TotalGoldEarned += goldReward;

				if (analytics)
				{
					Analytics.OnGiveGoldReward(goldReward, giver);
				}
			}

			// amount is replaced so that the record below holds the modified gold.
			amount = goldReward;

			break;

		case RewardType.CraftingMaterial:
			Singleton<Session>.Instance.Player.AddCraftingMaterials(craftingMaterial, amount);
			SingletonConfig<QuestManager>.Instance.OnCollectCraftingMaterial(craftingMaterial, amount);
			if (analytics)
			{
				Analytics.OnGiveMaterialReward(craftingMaterial, amount, giver);
			}

			break;

		case RewardType.Fame:
			Singleton<Session>.Instance.Player.Fame += amount;
			
			if (analytics)
			{
				Analytics.OnGiveFameReward(amount, giver);
			}
			
			break;

		case RewardType.PitKey:
			// Pit keys are not added locally. A command naming this reward id is queued for the
			// server, and its validator accepts any response.
			CommandManager.Command pitKeyCommand = new CommandManager.Command();
			pitKeyCommand.cmd = "give_pit_key_reward";
			pitKeyCommand.args.Add("reward", rewardId);
			CommandManager.Packet pitKeyPacket = new CommandManager.Packet();
			pitKeyPacket.commands.Add(pitKeyCommand);
			pitKeyPacket.validate = delegate (object response) { return true; };
			Singleton<CommandManager>.Instance.AddPacket(pitKeyPacket);
                    
			if (analytics)
			{
				Analytics.OnGivePitKeyReward(amount, giver);
			}

			break;

		case RewardType.DungeonKey:
			// Dungeon keys raise stamina locally and also queue a server command.
			Singleton<Session>.Instance.Player.Stamina += amount;

			CommandManager.Command dungeonKeyCommand = new CommandManager.Command();
			dungeonKeyCommand.cmd = "give_dungeon_key_reward";
			dungeonKeyCommand.args.Add("reward", rewardId);
			CommandManager.Packet dungeonKeyPacket = new CommandManager.Packet();
			dungeonKeyPacket.commands.Add(dungeonKeyCommand);
			dungeonKeyPacket.validate = delegate (object response) { return true; };
			Singleton<CommandManager>.Instance.AddPacket(dungeonKeyPacket);
                    
			if (analytics)
			{
				Analytics.OnGiveDungeonKeyReward(amount, giver);
			}

			break;

		case RewardType.RaidKey:
			Singleton<Session>.Instance.Player.RaidKeys += amount;
			Singleton<Session>.Instance.Player.TotalRaidKeysEarned += amount;
			if (analytics)
			{
				Analytics.OnGiveRaidTicketReward(amount, giver);
			}
			break;

		case RewardType.Fragments:
			Singleton<Session>.Instance.Player.Fragments += amount;
			// Fragment analytics fire only for rewards that are not purchases.
			if (!is_purchase && analytics)
			{
				Analytics.OnGiveFragmentReward(amount, giver);
			}
			break;

		case RewardType.VIPPoints:
			SingletonConfig<Shop>.Instance.GetComponent<VIP>().AddPoints(amount);
			break;

		default:
			break;
		}

		// Crafting materials are recorded by material. Every other type, including those without a
		// case above, is recorded by reward type.
		if (rewardType == RewardType.CraftingMaterial)
		{
			ReceivedRewardsManager.Instance.AddCraftingMaterialReward(giver, craftingMaterial, amount);
		}
		else if (rewardType == RewardType.VIPTime)
		{
			// VIP time notifies the quest manager of both bonus and double loot before it is
			// recorded.
			SingletonConfig<QuestManager>.Instance.OnBonusLootActivated();
			SingletonConfig<QuestManager>.Instance.OnDoubleLootActivated();
			ReceivedRewardsManager.Instance.AddReward(giver, rewardType, amount);
		}
		else
		{
			ReceivedRewardsManager.Instance.AddReward(giver, rewardType, amount);
		}
	}

	// pit and dungeon keys are granted locally, without sending a command to the server
	public void GiveRewardWithoutNotifyingServer(string giver, bool is_purchase = false, bool analytics = true, int quantity_from_server = -1)
	{
		// Unlike GiveReward, this uses quantity_from_server for keys as well. Pit keys are only
		// recorded and reported, and dungeon keys also add stamina. Every other type goes through
		// the normal path at level 0.
		int reward_value = GetReward(0, quantity_from_server);

		if (rewardType == RewardType.PitKey)
		{
			ReceivedRewardsManager.Instance.AddReward(giver, rewardType, reward_value);

			if (analytics)
			{
				Analytics.OnGivePitKeyReward(reward_value, giver);
			}
		}
		else if (rewardType == RewardType.DungeonKey)
		{
			Singleton<Session>.Instance.Player.Stamina += reward_value;
			ReceivedRewardsManager.Instance.AddReward(giver, rewardType, reward_value);

			if (analytics)
			{
				Analytics.OnGiveDungeonKeyReward(reward_value, giver);
			}
		}
		else
		{
			GiveReward(giver, 0, is_purchase, analytics, quantity_from_server);
		}
	}

	public static List<Reward> GetSortedRewards(MonoBehaviour m)
	{
		// Uses the behaviour's own game object.
		return GetSortedRewards(m.gameObject);
	}

	public static List<Reward> GetSortedRewards(GameObject go)
	{
		List<Reward> rewards = go.GetComponents<Reward>().ToList();
		// Fame rewards sort ahead of all others, and the rest compare as equal. List.Sort is not
		// stable, so non-fame rewards may not keep their component order.
		rewards.Sort((x, y) =>
		{
			if (x.rewardType == Reward.RewardType.Fame && y.rewardType != Reward.RewardType.Fame)
			{
				return -1;
			}
			else if (x.rewardType != Reward.RewardType.Fame && y.rewardType == Reward.RewardType.Fame)
			{
				return 1;
			}
			return 0;
		
		});

		return rewards;
	}
}
