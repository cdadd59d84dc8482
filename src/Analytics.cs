/*
 * Turns gameplay, economy, tutorial, navigation and loading moments into named events with
 * string-keyed payloads and passes them to the API from KongregateAPI.GetAPI() through LogEvent. A
 * battle is tracked as a play: a start handler builds the shared currentPlayPayload through
 * OnPlayStarts, reward and card-cast handlers add to it while it is open, and an end handler sends
 * play_ends and loadouts through OnPlayEnds and clears it. The campaign, arena, gauntlet and raid
 * end handlers first copy the play id into lastPlayId, and the matching rewards handler later
 * stamps it on its economy_transactions event and clears it, so rewards must be logged after the
 * play ends to be linked. Economy events are built by BuildEconomyPayloadFromRewards from explicit
 * amounts or from what ReceivedRewardsManager holds per giver. GetCommonProps assembles
 * player-wide properties and keeps them in PlayerPrefs between calls.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public static class Analytics {
	/// <summary>
	/// Payload of the play currently open, or null between plays. OnPlayStarts replaces it,
	/// handlers such as OnHeroCastCard and OnGiveGemReward add keys while it is non-null, and
	/// OnPlayEnds sends it and sets it back to null.
	/// </summary>
	private static Dictionary<string, object> currentPlayPayload = null;
	/// <summary>
	/// Play id of the most recently ended play, held for the next rewards event. End handlers set
	/// it before calling OnPlayEnds; OnCampaignRewards, OnPitRewards, OnGauntletRewards and
	/// OnRaidRewards read it once and reset it to null, so a second rewards event gets a null
	/// play_id.
	/// </summary>
	private static string lastPlayId;

	/// <summary>
	/// Sends one event only when KongregateAPI.GetAPI() returns an instance; otherwise the event is
	/// dropped and nothing is kept for later. The caller's dictionary itself is passed on and may
	/// be changed here.
	/// </summary>
	public static void LogEvent(string name, Dictionary<string, object> payload) {
        if(KongregateAPI.GetAPI() != null)
		{
			// Every economy_transactions event ends up with a play_id key: handlers that do not
			// set one get an explicit null, while the battle rewards handlers set the id from
			// lastPlayId, or null.
			if(name == "economy_transactions" && !payload.ContainsKey("play_id")) {
				payload["play_id"] = null;
			}

			KongregateAPI.GetAPI().Analytics.AddEvent(name, payload);
		}
	}

    /// <summary>
    /// Builds the property set and keeps it in PlayerPrefs under common_props, so each call starts
    /// from the last saved result and overwrites only the keys it can fill now. A value gathered in
    /// the front end therefore stays in results taken later in other states, as long as the save
    /// step ran.
    /// </summary>
    public static Dictionary<string, object> GetCommonProps() {
        Dictionary<string, object> commonProps = new Dictionary<string, object>();
        commonProps["google_play_services_id"] = UnityEngine.Social.localUser.authenticated ? Social.localUser.id : null;
        commonProps["google_play_services_alias"] = UnityEngine.Social.localUser.authenticated ? Social.localUser.userName : null;
        // A saved copy replaces the dictionary built above as a whole, so the two sign-in keys
        // then come from the saved JSON rather than from Social.localUser.
        if(PlayerPrefs.HasKey("common_props"))
        {
            commonProps = JsonConvert.DeserializeObject<Dictionary<string, object>>(PlayerPrefs.GetString("common_props"));;
        }
        // Both A/B keys exist from here on, so the indexer reads below cannot fail on a missing
        // key.
        if(!commonProps.ContainsKey("ab_test"))
        {
			commonProps["ab_test"] = null;
        }
		if(!commonProps.ContainsKey("ab_test_active"))
		{
			commonProps["ab_test_active"] = null;
		}

        // Without a session the method returns the saved or fresh properties as they are and does
        // not save them.
        if(Singleton<Session>.Instance == null)
            return commonProps;
        
        // ab_test_active lists the tests active now; ab_test keeps every test seen so far with the
        // variant recorded when it was first seen. Both use the form name,variant joined by
        // semicolons.
        if(Singleton<ConfigPatchManager>.Instance != null && Singleton<ConfigPatchManager>.Instance.Tests != null)
        {
            // With no active tests only ab_test_active is cleared; the ab_test history is left as
            // it was.
            if(Singleton<ConfigPatchManager>.Instance.Tests.Count == 0)
            {
                commonProps["ab_test_active"] = null;
            } 
            else
            {
                commonProps["ab_test_active"] = string.Empty;
                Dictionary<string, string> _CommonTests = new Dictionary<string, string>();
                // Parses the stored history into _CommonTests so the loop below can tell which
                // tests are already recorded.
                if(commonProps["ab_test"] == null)
                {
                    commonProps["ab_test"] = string.Empty;
                } else
                {
                    string str = commonProps["ab_test"] as string;
                    string[] arr = str.Split(';');
                    foreach(string r in arr) 
                    {
                        string[] r2 = r.Split(',');
                        // Pieces without exactly one comma are skipped here but still remain in
                        // the ab_test string, which is only ever appended to.
                        if(r2.Length == 2)
                        {
                            _CommonTests[r2[0]] = r2[1];
                        }
                    }
                }
                // Example: stored ab_test "t1,a;t2,b" and active Tests {t2: c, t3: d} give
                // ab_test_active "t2,c;t3,d" and ab_test "t1,a;t2,b;t3,d"; t2 keeps its first
                // variant b and the separator is added only after the first entry.
                foreach(string key in Singleton<ConfigPatchManager>.Instance.Tests.Keys) 
                {
                    if((commonProps["ab_test_active"] as string) != string.Empty ) 
                    {
                        commonProps["ab_test_active"] = (string)commonProps["ab_test_active"] + ";";
                    }
                    commonProps["ab_test_active"] = (string)commonProps["ab_test_active"] + string.Format("{0},{1}", key, Singleton<ConfigPatchManager>.Instance.Tests[key]) ;

                    if(!_CommonTests.ContainsKey(key)) {
                        if((commonProps["ab_test"] as string) != string.Empty ) 
                        {
                            commonProps["ab_test"] = (string)commonProps["ab_test"] + ";";
                        }
                        commonProps["ab_test"] = (string)commonProps["ab_test"] + string.Format("{0},{1}", key, Singleton<ConfigPatchManager>.Instance.Tests[key]) ;
                    }
                }
            }
        }

        // server_player_id is written only when known; when PlayerId is null any saved value
        // stays.
        if(Singleton<Session>.Instance.PlayerId != null) {
            commonProps["server_player_id"] = Singleton<Session>.Instance.PlayerId;
        }
		// Balances, counters and event fields are read only while the game flow's state machine is
		// in FrontEnd; in any other state these keys keep whatever the saved copy held.
		if(Singleton<GameFlow>.Instance != null && Singleton<GameFlow>.Instance.GetComponent<StateMachine>().CurrentState == "FrontEnd") {
			if(Singleton<Session>.Instance.Player != null) {
				commonProps["hard_currency_balance"] = Singleton<Session>.Instance.Player.Gems;
				commonProps["soft_currency_balance"] = Singleton<Session>.Instance.Player.Gold;
				commonProps["soft_currency_2_balance"] = Singleton<Session>.Instance.Player.RaidKeys;
				commonProps["current_pve_energy"] = Singleton<Session>.Instance.Player.Stamina;
				commonProps["max_pve_energy"] = Singleton<Session>.Instance.Player.MaxStamina;
				// Levels are reported one higher than the stored values, so a stored FameLevel of
				// 0 is sent as player_level 1; the hero level below uses the same offset.
				commonProps["player_level"] = Singleton<Session>.Instance.Player.FameLevel + 1;
				commonProps["game_username"] = Singleton<Session>.Instance.Player.PlayerName;
				commonProps["current_hero_level_cap"] = Singleton<Session>.Instance.Player.ArchetypeLevelCap;
				// max_hero_level is the highest Level across owned archetypes plus one; with no
				// archetypes it is 1.
				int max_level = 0;
				foreach(Archetype a in Singleton<Session>.Instance.Player.Archetypes)
				{
					if(a.Level > max_level)
					{
						max_level = a.Level;
					}
				}
				commonProps["max_hero_level"] = max_level + 1;
				commonProps["hard_currency_bought"] = Singleton<Session>.Instance.Player.TotalGemsBought;
				commonProps["hard_currency_spent"] = Singleton<Session>.Instance.Player.TotalGemsSpent;
				commonProps["hard_currency_earned"] = Singleton<Session>.Instance.Player.TotalGemsEarned;
				commonProps["soft_currency_bought"] = Singleton<Session>.Instance.Player.TotalGoldBought;
				commonProps["soft_currency_spent"] = Singleton<Session>.Instance.Player.TotalGoldSpent;
				commonProps["soft_currency_earned"] = Singleton<Session>.Instance.Player.TotalGoldEarned;
				commonProps["soft_currency_2_spent"] = Singleton<Session>.Instance.Player.TotalRaidKeysSpent;
				commonProps["soft_currency_2_earned"] = Singleton<Session>.Instance.Player.TotalRaidKeysEarned;
				commonProps["num_pve_played"] = Singleton<Session>.Instance.Player.TotalCampaignDungeonsEntered;
				commonProps["num_pve_won"] = Singleton<Session>.Instance.Player.TotalCampaignDungeonsWon;
				commonProps["guild_points_earned"] = Singleton<Session>.Instance.Player.TotalGuildPointsEarned;
				commonProps["guild_points_balance"] = Singleton<Session>.Instance.Player.GuildPointsBalance;
				// VIP time left is read from the VIP component attached to the Shop config object
				// rather than from the player.
				commonProps["vip_time_remaining"] = SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft;
				commonProps["vip_time_gifted"] = Singleton<Session>.Instance.Player.TotalVIPTimeGifted;
                commonProps["server_version"] = Singleton<Session>.Instance.Player.LastServerVersion;
            }
			// Event and leaderboard fields are reset to defaults on each front-end call and
			// overwritten below only when the matching system is present.
			commonProps["special_event_names"] = null;
			commonProps["special_event_types"] = null;
			commonProps["leaderboard_score"] = 0;
			commonProps["leaderboard_rank"] = null;
			if(SingletonConfig<Arena>.Instance != null) {
				commonProps["current_pvp_energy"] = SingletonConfig<Arena>.Instance.Stamina;
				commonProps["num_pvp_played"] = SingletonConfig<Arena>.Instance.TotalArenaBattles;
				commonProps["num_pvp_won"] = SingletonConfig<Arena>.Instance.TotalArenaWins;
				// Score and rank are reported only when the player's arena event is the current
				// season; otherwise score stays 0 and rank null.
				if(SingletonConfig<Arena>.Instance.PlayerEventId != null && SingletonConfig<Arena>.Instance.CurrentSeasonId != null && SingletonConfig<Arena>.Instance.PlayerEventId == SingletonConfig<Arena>.Instance.CurrentSeasonId) {
					commonProps["leaderboard_score"] = SingletonConfig<Arena>.Instance.PlayerScore;
					commonProps["leaderboard_rank"] = SingletonConfig<Arena>.Instance.PlayerRank;
				}
			}
			if(SingletonConfig<Gauntlet>.Instance != null) {
				commonProps["current_pve_special_energy"] = SingletonConfig<Gauntlet>.Instance.AttemptsLeft;
				commonProps["max_pve_special_energy"] = SingletonConfig<Gauntlet>.Instance.dailyAttempts;
				commonProps["num_pve_special_played"] = SingletonConfig<Gauntlet>.Instance.TotalGauntletRoomsEntered;
				commonProps["num_pve_special_won"] = SingletonConfig<Gauntlet>.Instance.TotalGauntletRoomsWon;
			}
			if(SingletonConfig<Onboarding.OnboardingManager>.Instance != null) {
				commonProps["tutorial_completed"] = SingletonConfig<Onboarding.OnboardingManager>.Instance.OnboardingComplete;
			}
			// guild_id is set to null when the player has no guild, so a guild left since the last
			// save is not carried forward.
			if(SingletonConfig<GuildController>.Instance != null && SingletonConfig<GuildController>.Instance.PlayerGuild != null) {
				commonProps["guild_id"] = SingletonConfig<GuildController>.Instance.PlayerGuild.id;
			} else {
				commonProps["guild_id"] = null;
			}
			
			// pvp_guild_energy is non-null only while a guild war event is active; it then reports
			// the player's BattleKeys.
			commonProps["pvp_guild_energy"] = null;
			if(SingletonConfig<GuildWarController>.Instance != null && SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null && Singleton<Session>.Instance.Player != null) {
				commonProps["pvp_guild_energy"] = Singleton<Session>.Instance.Player.BattleKeys;
			}
		}

		// The result is saved only once the session has a player and the A/B test set is loaded,
		// so early calls do not overwrite the saved copy with partial data.
		if(Singleton<Session>.Instance != null && Singleton<Session>.Instance.Player != null && Singleton<ConfigPatchManager>.Instance != null && Singleton<ConfigPatchManager>.Instance.Tests != null)
		{
			string str = Newtonsoft.Json.JsonConvert.SerializeObject(commonProps);
			PlayerPrefs.SetString("common_props", str);
			PlayerPrefs.Save();
		}

        return commonProps;
    }

    /// <summary>
    /// Opens a new play: builds a fresh payload, which replaces any play still open without ending
    /// it, and logs play_starts with it. The keys set here are the ones OnPlayEnds and the outcome
    /// handlers later read or overwrite.
    /// </summary>
    private static void OnPlayStarts(string mode, int pve_energy_used, int pvp_energy_used, int pve_special_energy_used, string map_name, object map_number, int mission_number, object mastery_number, bool is_pvp, bool auto_battle, int difficulty = 0, string defender_guild_id = null) {
        currentPlayPayload = new Dictionary<string, object>();
        // A new GUID per play is the id that links play_starts, play_ends, loadouts and the later
        // rewards event through lastPlayId.
        currentPlayPayload.Add("play_id", System.Guid.NewGuid().ToString());
        currentPlayPayload.Add("mode", mode);
        currentPlayPayload.Add("pve_energy_used", pve_energy_used);
        currentPlayPayload.Add("pvp_energy_used", pvp_energy_used);
        currentPlayPayload.Add("pve_special_energy_used", pve_special_energy_used);
        currentPlayPayload.Add("map_name", map_name);
        // map_number and mastery_number are objects because callers pass different kinds of value:
        // a sequence index for campaign, a season id for arena, a floor index for gauntlet, or
        // null.
        currentPlayPayload.Add("map_number", map_number);
        currentPlayPayload.Add("mission_number", mission_number);
        currentPlayPayload.Add("mastery_number", mastery_number);
        currentPlayPayload.Add("is_pvp", is_pvp);
        currentPlayPayload.Add("is_auto_battle", auto_battle);
        // Difficulty is stored as its decimal text, so 2 becomes "2".
        currentPlayPayload.Add("difficulty", difficulty.ToString());
        // Keeps the key present in every play; OnPlayEnds fills it only for gauntlet plays.
        currentPlayPayload.Add("gauntlet_attempt_timestamp", null);
        currentPlayPayload.Add("defender_guild_id", defender_guild_id);
		// leaderboard_change holds the rank at the start for now; OnPlayEnds replaces it with the
		// difference to the rank at the end.
		if(SingletonConfig<Arena>.Instance != null && SingletonConfig<Arena>.Instance.CurrentSeasonId != null && SingletonConfig<Arena>.Instance.PlayerEventId != null && SingletonConfig<Arena>.Instance.CurrentSeasonId == SingletonConfig<Arena>.Instance.PlayerEventId) {
			currentPlayPayload.Add("leaderboard_change", SingletonConfig<Arena>.Instance.PlayerRank);
		}
        LogEvent("play_starts", currentPlayPayload);
    }

    /// <summary>
    /// Closes the open play: adds the outcome and derived fields, sends play_ends followed by
    /// loadouts, and clears currentPlayPayload. Callers that need the play id afterward copy it
    /// into lastPlayId before calling this. With no open play it does nothing.
    /// </summary>
    private static void OnPlayEnds(string end_type) {
        if(currentPlayPayload != null) {
            currentPlayPayload.Add("end_type", end_type);
			// Example: rank 50 stored at start and rank 42 now give leaderboard_change -8. Without
			// a current-season match, or without a start rank stored, the change is 0.
			if(SingletonConfig<Arena>.Instance != null && SingletonConfig<Arena>.Instance.CurrentSeasonId != null && SingletonConfig<Arena>.Instance.PlayerEventId != null && SingletonConfig<Arena>.Instance.CurrentSeasonId == SingletonConfig<Arena>.Instance.PlayerEventId) {
				if(currentPlayPayload.ContainsKey("leaderboard_change")) {
					currentPlayPayload["leaderboard_change"] = SingletonConfig<Arena>.Instance.PlayerRank - (int)currentPlayPayload["leaderboard_change"];
				} else {
					currentPlayPayload["leaderboard_change"] = 0;
				}
			} else {
				currentPlayPayload["leaderboard_change"] = 0;
			}
			if(currentPlayPayload.ContainsKey("mode") && (string)currentPlayPayload["mode"] == "pve_gauntlet" && SingletonConfig<Gauntlet>.Instance != null && SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null) {
				// The attempt time stamp is milliseconds since the Unix epoch in UTC; it is turned
				// into a DateTime and sent as text in the current culture's default format.
				System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
				epoch = epoch.AddMilliseconds(SingletonConfig<Gauntlet>.Instance.CurrentAttempt.timeStamp);
				currentPlayPayload["gauntlet_attempt_timestamp"] = epoch.ToString();
			}
			// loadouts shares play_id, mode and end_type with play_ends and adds per-hero keys
			// hero_N, hero_N_type, hero_N_level, hero_N_class and, when casts were recorded,
			// hero_N_cards.
			Dictionary<string, object> loadouts_payload = new Dictionary<string, object>();
			loadouts_payload["play_id"] = currentPlayPayload["play_id"];
			loadouts_payload["mode"] = currentPlayPayload["mode"];
			loadouts_payload["end_type"] = currentPlayPayload["end_type"];
			// Only members with an archetype get a slot number; null members are skipped without
			// using up an index.
			if(Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.PlayerTeam != null && Singleton<DungeonFlow>.Instance.PlayerTeam.Members != null) {
				int idx = 0;
				foreach(CombatTeamMember m	in Singleton<DungeonFlow>.Instance.PlayerTeam.Members) {
					if(m != null && m.Archetype != null) {
						string base_key = string.Format("hero_{0}", idx);
						// Unity appends "(Clone)" to the names of instantiated objects; stripping
						// it gives the asset name. Every name logged in this class is cleaned the
						// same way.
						loadouts_payload[base_key] = m.Archetype.name.Replace("(Clone)", string.Empty);
						// Only the first entry of the archetype's elements is reported as its
						// type.
						loadouts_payload[base_key + "_type"] = (m.Archetype.elements[0]).ToString();
						// Hero level is sent one higher than the stored Level, as in
						// GetCommonProps.
						loadouts_payload[base_key + "_level"] = m.Archetype.Level + 1;
						loadouts_payload[base_key + "_class"] = m.Archetype.archetypeClass.ToString();
						// Card usage is looked up by this team-slot index. OnHeroCastCard files
						// cards by the same team-slot index.
						if(currentPlayPayload.ContainsKey(base_key + "_cards")) {
							// Orders card usage by count, highest first. List.Sort is not stable,
							// so cards with equal counts may come out in any order.
							Comparison<CardUsage> comparison = (CardUsage x, CardUsage y) =>
							{
								if(x.count < y.count) {
									return 1;
								} else if(x.count > y.count) {
									return -1;
								} else {
									return 0;
								}
							};
							List<CardUsage> cs = currentPlayPayload[base_key + "_cards"] as List<CardUsage>;
							cs.Sort(comparison);
							loadouts_payload[base_key + "_cards"] = string.Empty;

							// Example: usages with counts 1, 3 and 2 are sent as the count-3
							// entry, then count 2, then count 1, joined by semicolons, each in
							// CardUsage.ToString form.
							foreach(CardUsage cu in cs) {
								if((string)loadouts_payload[base_key + "_cards"] != string.Empty)
								{
									loadouts_payload[base_key + "_cards"] = (string)loadouts_payload[base_key + "_cards"] + ";";
								}
								loadouts_payload[base_key + "_cards"] = (string)loadouts_payload[base_key + "_cards"] + cu.ToString();
							}
						}
						idx++;
					}
				}
			}

			// Removes each hero_N_cards list before play_ends is sent, after their contents were
			// copied into loadouts. N runs from 0 up to the archetype count, or 0 to 19 when the
			// ArchetypeManager is absent.
			for(int idx = SingletonConfig<ArchetypeManager>.Instance != null ? SingletonConfig<ArchetypeManager>.Instance.archetypes.Count : 20, i = 0; i < idx; i++) {
				currentPlayPayload.Remove(string.Format("hero_{0}_cards", i));
			}
			LogEvent("play_ends", currentPlayPayload);
			LogEvent("loadouts", loadouts_payload);

            // Clearing the payload stops later reward and card-cast calls from writing into a play
            // that has already been sent.
            currentPlayPayload = null;
        }
    }

	// Campaign

	public static void OnCampaignStart(DungeonSequence s, DungeonBase d, bool auto_battle, bool raid = false) {
        // A null sequence or dungeon returns before anything changes, so no play opens and the
        // entered counter is not raised.
        if(s == null) return;
        if(d == null) return;


		int mastery_number = 0;
		// The dungeon's star mask holds three bits per difficulty: bits 0-2 for NORMAL, 3-5 for
		// ELITE, 6-8 for EPIC. Later checks overwrite earlier ones, so the highest set bit of the
		// three wins. Example: mask 3 on NORMAL sets bits 0 and 1, giving mastery_number 2; on
		// ELITE the same mask gives 0.
		switch(Singleton<DungeonFlow>.Instance.Difficulty) {
			case DungeonBase.EDungeonDifficulty.NORMAL:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 0)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 1)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 2)) > 0) {
					mastery_number = 3;
				}
				break;
			case DungeonBase.EDungeonDifficulty.ELITE:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 3)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 4)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 5)) > 0) {
					mastery_number = 3;
				}
				break;
			case DungeonBase.EDungeonDifficulty.EPIC:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 6)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 7)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 8)) > 0) {
					mastery_number = 3;
				}
				break;
		}

		// The entered counter is raised before play_starts is logged, so any properties read
		// during logging already include this dungeon.
		Singleton<Session>.Instance.Player.TotalCampaignDungeonsEntered++;


        // The sequence's cost for the current difficulty is used unless the dungeon sets its own
        // cost.
        int stamina_cost = s.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
		if(d.overrideStaminaCost) {
			stamina_cost = d.staminaCost;
		}
        // Campaign plays use the sequence index as map_number and the dungeon's index within its
        // sequence as mission_number; the difficulty enum is passed as its integer value.
        OnPlayStarts(raid ? "pve_raid" : "pve_campaign", stamina_cost, 0, 0, s.name.Replace("(Clone)", string.Empty), SingletonConfig<DungeonManager>.Instance.GetDungeonSequenceIndex(s), s.GetDungeonIndex(d), mastery_number, false, auto_battle, (int)Singleton<DungeonFlow>.Instance.Difficulty);
    }

	/// <summary>
	/// A raid opens and closes a play in one call, with mode pve_raid, a win result and auto_battle
	/// false.
	/// </summary>
	public static void OnCampaignRaid(DungeonSequence s, DungeonBase d) {
		OnCampaignStart(s, d, false, true);
		if(currentPlayPayload != null) {
			// The id is captured before OnPlayEnds clears the payload; OnRaidRewards then picks it
			// up.
			lastPlayId = currentPlayPayload["play_id"] as string;
		}
		OnPlayEnds("win");
	}

	/// <summary>
	/// Raises the won counter, recomputes mastery from the current stars with the same bit layout
	/// as OnCampaignStart, and ends the play as a win.
	/// </summary>
	public static void OnCampaignWin(DungeonBase d) {
		Singleton<Session>.Instance.Player.TotalCampaignDungeonsWon++;
		if(d == null) return;
		
		int mastery_number = 0;
		switch(Singleton<DungeonFlow>.Instance.Difficulty) {
			case DungeonBase.EDungeonDifficulty.NORMAL:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 0)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 1)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 2)) > 0) {
					mastery_number = 3;
				}
				break;
			case DungeonBase.EDungeonDifficulty.ELITE:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 3)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 4)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 5)) > 0) {
					mastery_number = 3;
				}
				break;
			case DungeonBase.EDungeonDifficulty.EPIC:
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 6)) > 0) {
					mastery_number = 1;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 7)) > 0) {
					mastery_number = 2;
				}
				if((Singleton<Session>.Instance.Player.GetDungeonStars(d) & (1 << 8)) > 0) {
					mastery_number = 3;
				}
				break;
		}

		// The mastery_number recorded at start is overwritten with the value computed now.
		if(currentPlayPayload != null) {
			currentPlayPayload["mastery_number"] = mastery_number;
			lastPlayId = currentPlayPayload["play_id"] as string;
		}

		OnPlayEnds("win");
	}
	/// <summary>
	/// Ends the open play as a loss and keeps its id for the next rewards event.
	/// </summary>
	public static void OnCampaignLose() {
		if(currentPlayPayload != null) {
			lastPlayId = currentPlayPayload["play_id"] as string;
		}
		OnPlayEnds("lose");
    }

	// PvP

	public static void OnPitStart(bool auto_battle) {
		// Arena plays need a loaded arena with a current season and week; otherwise no play opens
		// and the battle counter is unchanged.
		if(SingletonConfig<Arena>.Instance == null || SingletonConfig<Arena>.Instance.CurrentSeasonId == null || SingletonConfig<Arena>.Instance.CurrentWeek == null) {
			return;
		}
		SingletonConfig<Arena>.Instance.TotalArenaBattles++;
		// One unit of PvP energy is recorded; the season id goes in map_number and the week number
		// in mission_number.
		OnPlayStarts("pvp_arena", 0, 1, 0, null, SingletonConfig<Arena>.Instance.CurrentSeasonId, SingletonConfig<Arena>.Instance.CurrentWeekNumber, null, true, auto_battle, 0);
	}

	/// <summary>
	/// Raises the arena win counter, adds defender details to the open play and ends it as a win.
	/// </summary>
	public static void OnPitWin(int opponent_rank, int opponent_score) {
		if(SingletonConfig<Arena>.Instance != null) {
			SingletonConfig<Arena>.Instance.TotalArenaWins++;
		}
		if(currentPlayPayload != null && SingletonConfig<Arena>.Instance != null) {
			// mission_number is refreshed to the week number at the end of the battle.
			currentPlayPayload["mission_number"] = SingletonConfig<Arena>.Instance.CurrentWeekNumber;
			if(SingletonConfig<Arena>.Instance.Opponent != null) {
				currentPlayPayload["defender_id"] = SingletonConfig<Arena>.Instance.Opponent.playerId;
				if(SingletonConfig<Arena>.Instance.Opponent.player != null) {
					// An empty guild id is sent as null, so a defender without a guild looks the
					// same whether the id is empty or missing.
					currentPlayPayload["defender_guild_id"] = string.IsNullOrEmpty(SingletonConfig<Arena>.Instance.Opponent.player.PlayerGuildId) ? null : SingletonConfig<Arena>.Instance.Opponent.player.PlayerGuildId;
				} else {
					currentPlayPayload["defender_guild_id"] = null;
				}
			}
			// Opponent rank and score come from the caller, not from the arena state.
			currentPlayPayload["defender_leaderboard_score"] = opponent_score;
			currentPlayPayload["defender_leaderboard_rank"] = opponent_rank;
			lastPlayId = currentPlayPayload["play_id"] as string;
		}

		OnPlayEnds("win");
	}
	/// <summary>
	/// Same defender fields as OnPitWin, but the win counter is not raised and the play ends as a
	/// loss.
	/// </summary>
	public static void OnPitLose(int opponent_rank, int opponent_score) {
		if(currentPlayPayload != null && SingletonConfig<Arena>.Instance != null) {
			currentPlayPayload["mission_number"] = SingletonConfig<Arena>.Instance.CurrentWeekNumber;
			if(SingletonConfig<Arena>.Instance.Opponent != null) {
				currentPlayPayload["defender_id"] = SingletonConfig<Arena>.Instance.Opponent.playerId;
				if(SingletonConfig<Arena>.Instance.Opponent.player != null) {
					currentPlayPayload["defender_guild_id"] = string.IsNullOrEmpty(SingletonConfig<Arena>.Instance.Opponent.player.PlayerGuildId) ? null : SingletonConfig<Arena>.Instance.Opponent.player.PlayerGuildId;
				} else {
					currentPlayPayload["defender_guild_id"] = null;
				}
			}
			currentPlayPayload["defender_leaderboard_score"] = opponent_score;
			currentPlayPayload["defender_leaderboard_rank"] = opponent_rank;
			lastPlayId = currentPlayPayload["play_id"] as string;
		}

		OnPlayEnds("lose");
	}

	// Special PvE

	public static void OnGauntletEnter(bool auto_battle) {
		// A gauntlet play opens only during an active attempt; otherwise the rooms-entered counter
		// is unchanged.
		if(SingletonConfig<Gauntlet>.Instance.CurrentAttempt == null) {
			return;
		}
		SingletonConfig<Gauntlet>.Instance.TotalGauntletRoomsEntered++;
		
		// One unit of special PvE energy is recorded, with the floor index as map_number and the
		// room index within the attempt as mission_number.
		OnPlayStarts("pve_gauntlet", 0, 0, 1, null, SingletonConfig<Gauntlet>.Instance.CurrFloorIdx, SingletonConfig<Gauntlet>.Instance.CurrentAttemptRoomIndex, null, false, auto_battle, 0);
	}

	/// <summary>
	/// Raises the rooms-won counter and ends the play as a win; the id is kept for
	/// OnGauntletRewards.
	/// </summary>
	public static void OnGauntletBeatRoom() {
		if(SingletonConfig<Gauntlet>.Instance != null) {
			SingletonConfig<Gauntlet>.Instance.TotalGauntletRoomsWon++;
		}

		if(currentPlayPayload != null) {
			lastPlayId = currentPlayPayload["play_id"] as string;
		}

		OnPlayEnds("win");
	}

	public static void OnGauntletBeatFloor() {
	}

	/// <summary>
	/// Ends the gauntlet play as a loss; the id is kept for OnGauntletRewards.
	/// </summary>
	public static void OnGauntletLose() {
		if(currentPlayPayload != null) {
			lastPlayId = currentPlayPayload["play_id"] as string;
		}
		OnPlayEnds("lose");
	}

	public static void OnGauntletCollectRewards() {
		if(SingletonConfig<Gauntlet>.Instance.CurrentAttempt == null) {
			return;
		}
	}

	// New Battle Surrender

	public static void OnQuitBattle() {
		// Ends the open play with end_type surrender; lastPlayId is not updated here.
		OnPlayEnds("surrender");
	}

	// Guild Wars

	public static void OnGuildWarBattleStart() {
		// The defender's guild id is found through the opponent player and stays null when any
		// link in that chain is missing.
		string defender_guild_id = null;
		if(SingletonConfig<GuildController>.Instance != null && SingletonConfig<GuildController>.Instance.opponentPlayer != null && SingletonConfig<GuildController>.Instance.opponentPlayer.player != null) {
			defender_guild_id = SingletonConfig<GuildController>.Instance.opponentPlayer.player.PlayerGuildId;
		}
		// Guild war plays record no energy use and no map or mastery, and are marked as PvP and
		// not auto battle.
		OnPlayStarts("Guild Wars", 0, 0, 0, null, null, 0, null, true, false, 0, defender_guild_id);
		if(currentPlayPayload != null && SingletonConfig<GuildController>.Instance != null && SingletonConfig<GuildController>.Instance.opponentPlayer != null) {
			// defender_id is added after OnPlayStarts has already logged play_starts with this
			// dictionary, and is part of the payload OnPlayEnds sends.
			currentPlayPayload["defender_id"] = SingletonConfig<GuildController>.Instance.opponentPlayer.playerId;
		}
	}

	/// <summary>
	/// Guild war end handlers do not update lastPlayId.
	/// </summary>
	public static void OnGuildWarBattleWin() {
		OnPlayEnds("win");
	}

	public static void OnGuildWarBattleLose() {
		OnPlayEnds("lose");
	}

    // Materials

    public static void OnGiveMaterialReward(CraftingMaterial material, int quantity, string giver) {
    }

    public static void OnPurchaseMaterial(CraftingMaterial material, int quantity) {
    }

    // Material Cards

    public static void OnGiveFeederCardReward(FeederCard card, int quantity, string giver) {
        if(card == null) {
            return;
        }
    }

    public static void OnPurchaseFeederCard(FeederCard card) {
        if(card == null) {
            return;
        }
    }

    /// <summary>
    /// One entry per distinct card name, level and evolution level cast by one hero during a play;
    /// count is how many times it was cast.
    /// </summary>
    private class CardUsage {
		public int count;
		public string card;
		public int level;
		public int evoLevel;

		/// <summary>
		/// Example: a card named Fireball at evolution 1, level 5, cast 3 times gives
		/// "Fireball,1,5,3".
		/// </summary>
		public override string ToString() {
			return string.Format("{0},{1},{2},{3}", this.card, this.evoLevel, this.level, this.count);
		}
	}

	/// <summary>
	/// Records a card cast against the open play under hero_N_cards. Nothing is recorded when there
	/// is no team, no open play, or a null archetype or card.
	/// </summary>
	public static void OnHeroCastCard(Archetype a, Card c) {
		if(Singleton<DungeonFlow>.Instance == null || Singleton<DungeonFlow>.Instance.PlayerTeam == null || Singleton<DungeonFlow>.Instance.PlayerTeam.Members == null) {
			return;
		}
		if(a == null || c == null || currentPlayPayload == null) {
			return;
		}
		// This finds the team member by archetype id. When there is no match, Find returns null
		// and the cast is ignored.
		CombatTeamMember tm = Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Find(x => {
			return x != null && x.Archetype != null && x.Archetype.Id == a.Id;
		});
		if(tm != null && tm.Archetype != null) {
			// The key uses the hero's team-slot index, counting only members with an archetype.
			// OnPlayEnds reads the key back by the same index.
			int idx = 0;
			foreach(CombatTeamMember m in Singleton<DungeonFlow>.Instance.PlayerTeam.Members) {
				if(m == tm) {
					break;
				}
				if(m != null && m.Archetype != null) {
					idx++;
				}
			}
			string key = string.Format("hero_{0}_cards", idx);
			// A hero's list is created on that hero's first cast in the play.
			if(!currentPlayPayload.ContainsKey(key)) {
				currentPlayPayload[key] = new List<CardUsage>();
			}
			var lst = currentPlayPayload[key] as List<CardUsage>;
			string card_name = c.name.Replace("(Clone)", string.Empty);
			// Casts are grouped by name, level and evolution level, so the same card at two levels
			// gives two entries.
			CardUsage cu = lst.Find(x => {
				return x.card == card_name && x.level == c.Level && x.evoLevel == c.EvolutionLevel;
			});
			if(cu == null) {
				cu = new CardUsage();
				cu.card = card_name;
				// A new entry starts at 0 and then goes up below, so a card's first cast is
				// stored as 1.
				cu.count = 0;
				cu.level = c.Level;
				cu.evoLevel = c.EvolutionLevel;
				lst.Add(cu);
			}
			cu.count++;
		}
	}

    public static void OnGiveCardReward(Card card, int quantity, string giver) {
        if(card == null) {
            return;
        }
    }

    public static void OnPurchaseCard(Card card) {
        if(card == null) {
            return;
        }
    }

    // First Match Wildcards

    public static void OnGiveWildcardReward(Wildcard card, int quantity, string giver) {
        if(card == null) {
            return;
        }
    }

    // Keys

    public static void OnGivePitKeyReward(int quantity, string source) {
    }

	// Gems (Hard Currency)

	public static void OnGiveGemReward(int quantity, string source) {
		// Adds gems given during a play to that play's hard_currency_change; outside a play
		// nothing is recorded. Example: rewards of 5 and 10 in one play give 15.
		if(currentPlayPayload != null) {
			if(!currentPlayPayload.ContainsKey("hard_currency_change")) {
				currentPlayPayload["hard_currency_change"] = 0;
			}
			int val = (int)currentPlayPayload["hard_currency_change"];
			val += quantity;
			currentPlayPayload["hard_currency_change"] = val;
		}
	}

	// Gold (Soft Currency)

	public static void OnGiveGoldReward(int quantity, string source) {
		// Same accumulation as for gems, into soft_currency_change.
		if(currentPlayPayload != null) {
			if(!currentPlayPayload.ContainsKey("soft_currency_change")) {
				currentPlayPayload["soft_currency_change"] = 0;
			}
			int val = (int)currentPlayPayload["soft_currency_change"];
			val += quantity;
			currentPlayPayload["soft_currency_change"] = val;
		}
	}

	// Fragments (Soft Currency 3)

	public static void OnGiveFragmentReward(int quantity, string source) {
		// Same accumulation, into soft_currency_3_change.
		if(currentPlayPayload != null) {
			if(!currentPlayPayload.ContainsKey("soft_currency_3_change")) {
				currentPlayPayload["soft_currency_3_change"] = 0;
			}
			int val = (int)currentPlayPayload["soft_currency_3_change"];
			val += quantity;
			currentPlayPayload["soft_currency_3_change"] = val;
		}
	}

	// Raid Tickets (Soft Currency 2)

	public static void OnGiveDungeonKeyReward(int quantity, string source) {
	}
	
	public static void OnGiveRaidTicketReward(int quantity, string source) {
		// Same accumulation, into soft_currency_2_change.
		if(currentPlayPayload != null) {
			if(!currentPlayPayload.ContainsKey("soft_currency_2_change")) {
				currentPlayPayload["soft_currency_2_change"] = 0;
			}
			int val = (int)currentPlayPayload["soft_currency_2_change"];
			val += quantity;
			currentPlayPayload["soft_currency_2_change"] = val;
		}
	}

	// Fame

	public static void OnGiveFameReward(int quantity, string source) {
    }

	public static void OnGiveExperienceReward(List<Archetype> archetypes, int quantity, string source) {
	}

	// Upgrade Cards

	public static void OnUpgradeCard(Card card, Dictionary<string, int> feeder_cards, Dictionary<string, int> cards, int gold, int experience) {
        if(card == null) {
            return;
        }
		Dictionary<FeederCard, int> feeders = new Dictionary<FeederCard, int>();
		Dictionary<Card, int> cs = new Dictionary<Card, int>();
		// The upgraded card is listed with quantity 1 and the gold cost as a negative change.
		cs[card] = 1;
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gold, -gold}}, cs, new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Card Menu";
		payload["type"] = "Upgrade Card";
		LogEvent("economy_transactions", payload);
	}

	// Level Up Cards

	public static void OnLevelUpCard(Card card, int previous_level) {
        if(card == null) {
            return;
        }
	}

	// Archetypes

	public static void OnArchetypeHire(Archetype a, int cost) {
        if(a == null) {
            return;
        }
	}

	public static void OnArchetypeTrain(Archetype a, int cost) {
        if(a == null) {
            return;
        }
		// Training costs gold only, logged as a negative soft currency change.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gold, -cost}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Hero Menu";
		payload["type"] = "Train Hero";
		LogEvent("economy_transactions", payload);
	}

	// Ability Unlocks and Upgrades

	public static void OnArchetypeUnlockAbility(Archetype a, ArchetypeAbility ability, int gold_cost, CraftingMaterial material, int material_cost) {
        if(a == null || ability == null) {
            return;
        }
		// Unlocking logs the gold cost and the material cost as negative amounts, the material
		// under its own entry in resources_summary.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gold, -gold_cost}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(){{material, -material_cost}}, new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Hero Menu";
		payload["type"] = "Upgrade Skill";
		LogEvent("economy_transactions", payload);
	}

	public static void OnArchetypeUpgradeAbility(Archetype a, ArchetypeAbility ability, int gold_cost, CraftingMaterial material, int material_cost) {
        if(a == null || ability == null) {
            return;
        }
	}

	// Evolution Artisan Training

	public static void OnTrainEvolutionArtisan(int cost) {
		// The artisan training cost is logged as negative gold.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gold, -cost}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Apothecary Dialog";
		payload["type"] = "Train Artisan";
		LogEvent("economy_transactions", payload);
	}

	// Card Evolution

	public static void OnEvolveCard(Card card, int cost, Dictionary<EvolutionTarget, Dictionary<string, int>> materials) {
        if(card == null) {
            return;
        }
		Dictionary<CraftingMaterial, int> used_materials = new Dictionary<CraftingMaterial, int>();
		Dictionary<Card, int> cs = new Dictionary<Card, int>();
		cs[card] = 1;
		// The evolved card is listed once with the gold cost as negative; the material dictionary
		// given to the builder is empty.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gold, -cost}}, cs, new Dictionary<FeederCard, int>(), used_materials, new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Apothecary Dialog";
		payload["type"] = "Evolve Card";
		LogEvent("economy_transactions", payload);
	}

	// Merge Legendary Cards
	public static void OnMergeLegendary(Card legendary, Card sr) {
		if(legendary == null || sr == null) {
			return;
		}
		// Both cards are listed with quantity 1; if both arguments are the same card, the second
		// assignment leaves a single entry.
		Dictionary<Card, int> cs = new Dictionary<Card, int>();
		cs[legendary] = 1;
		cs[sr] = 1;
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(), cs, new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Legendary Merge UI";
		payload["type"] = "Merge Card";
		LogEvent("economy_transactions", payload);
	}

	// Buying Special Energy

    public static void OnBuyGauntletKey(int gems) {
		// Buying one gauntlet key logs the gems spent and a special energy gain of 1.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gems, -gems}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["pve_special_energy_change"] = 1;
		payload["context_of_offer"] = "Enter Battle Dialog";
		payload["type"] = "Out of pve_special_energy";
		LogEvent("economy_transactions", payload);
	}

	// Buying PvE Energy

	public static void OnRefillDungeonStamina(int gems, int stamina) {
		// Gems spent are negative and the stamina bought is the PvE energy change.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gems, -gems}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["pve_energy_change"] = stamina;
		payload["context_of_offer"] = "Enter Battle Dialog";
		payload["type"] = "Out of pve_energy";
		LogEvent("economy_transactions", payload);
	}

	// Buying PvP Energy

	public static void OnRefillPitStamina(int gems, int stamina) {
		// Same as the PvE refill, for PvP energy.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gems, -gems}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["pvp_energy_change"] = stamina;
		payload["context_of_offer"] = "Enter Battle Dialog";
		payload["type"] = "Out of pvp_energy";
		LogEvent("economy_transactions", payload);
	}
	
	// Level Ups

	public static void OnArchetypeLevelUp(Archetype a) {
	}

    public static void OnFameLevelUp() {
        // new_level uses the same +1 offset as player_level in GetCommonProps.
        LogEvent("player_level_ups", new Dictionary<string, object>{{"new_level", Singleton<Session>.Instance.Player.FameLevel + 1 }});
    }

    /// <summary>
    /// Single-giver form of the ReceivedRewardsManager lookup.
    /// </summary>
    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(string giver) {
		return BuildEconomyPayloadFromRewards(new List<string>{giver});
    }

    /// <summary>
    /// Turns resource changes into the economy payload: four currency change keys and a
    /// resources_summary string. Positive amounts are gains and negative ones spends, as callers
    /// set them.
    /// </summary>
    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(Dictionary<Reward.RewardType, int> rewards, Dictionary<Card, int> cards, Dictionary<FeederCard, int> feeders, Dictionary<CraftingMaterial, int> materials, Dictionary<Wildcard, int> wildcards) {
        Dictionary<string, object> payload = new Dictionary<string, object>();

        // All four currency keys are present even when zero, so readers such as
        // OnPurchaseStoreItem can unbox them directly.
        payload["hard_currency_change"] = 0;
        payload["soft_currency_change"] = 0;
        payload["soft_currency_2_change"] = 0;
        payload["soft_currency_3_change"] = 0;

        if(rewards.ContainsKey(Reward.RewardType.Gems)) {
            payload["hard_currency_change"] = rewards[Reward.RewardType.Gems];
        }
        if(rewards.ContainsKey(Reward.RewardType.Gold)) {
            payload["soft_currency_change"] = rewards[Reward.RewardType.Gold];
        }
        if(rewards.ContainsKey(Reward.RewardType.RaidKey)) {
            payload["soft_currency_2_change"] = rewards[Reward.RewardType.RaidKey];
        }
		if(rewards.ContainsKey(Reward.RewardType.Fragments)) {
			payload["soft_currency_3_change"] = rewards[Reward.RewardType.Fragments];
		}

		// resources_summary lists cards, feeder cards, wildcards, materials and VIP time in that
		// order, entries joined by semicolons and fields by commas.
		string summary = string.Empty;
		foreach(Card c in cards.Keys) {
			if(summary != string.Empty) {
				summary += ";";
			}
            // Card entry fields: quantity, name, rarity, action_card, evolution level, level.
            // Example: one card at evolution 2, level 5 gives "1,<name>,<rarity>,action_card,2,5".
            summary += string.Format("{0},{1},{2},{3},{4},{5}", cards[c], c.name.Replace("(Clone)", string.Empty), c.CardRarity.ToString(), "action_card", c.EvolutionLevel, c.Level);
		}
		foreach(FeederCard c in feeders.Keys) {
			if(summary != string.Empty) {
				summary += ";";
			}
            // Feeder and material entries end in two empty fields, giving six comma-separated
            // fields like a card entry.
            summary += string.Format("{0},{1},{2},{3},,", feeders[c], c.name.Replace("(Clone)", string.Empty), c.rarity.ToString(), "feeder_card");
		}
		foreach(Wildcard c in wildcards.Keys) {
			if(summary != string.Empty) {
				summary += ";";
			}
			// Wildcard entries have only four fields.
			summary += string.Format("{0},{1},{2},{3}", wildcards[c], c.name.Replace("(Clone)", string.Empty), c.rarity.ToString(), "wildcard");
		}
        foreach(CraftingMaterial m in materials.Keys) {
			if(summary != string.Empty) {
				summary += ";";
			}
			// Material types other than the three handled here leave the type field empty.
			string type = string.Empty;
			if(m.materialType == CraftingMaterial.MaterialType.EvolutionMaterial) {
				type = "evo_material";
			} else if(m.materialType == CraftingMaterial.MaterialType.HeroCrystal) {
				type = "hero_crystal";
			} else if(m.materialType == CraftingMaterial.MaterialType.HeroRune) {
				type = "hero_rune";
			}
            summary += string.Format("{0},{1},{2},{3},,", materials[m], m.name.Replace("(Clone)", string.Empty), m.rarity.ToString(), type);
        }
		// VIP time appears only in the summary, as amount,vipTime; it has no change key of its
		// own.
		if(rewards.ContainsKey(Reward.RewardType.VIPTime)) {
			if(summary != string.Empty) {
				summary += ";";
			}
			summary += string.Format("{0},{1}", rewards[Reward.RewardType.VIPTime], "vipTime");
		}

		payload["resources_summary"] = summary;

        return payload;
    }
    /// <summary>
    /// Collects what each reward category holds for the named givers from ReceivedRewardsManager
    /// and builds the payload from it.
    /// </summary>
    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(List<string> givers) {
        return BuildEconomyPayloadFromRewards(Singleton<ReceivedRewardsManager>.Instance.GetRewards(givers), Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(givers), Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(givers), Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(givers), Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(givers));
    }

    public static void OnQuestComplete(Quest quest) {
        if(quest == null) {
            return;
        }
        // Rewards held under giver quest; the quest name goes into type.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("quest");
		payload["context_of_offer"] = "Quest Complete Dialog";
        payload["type"] = "Reward " + quest.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", payload);
    }

    public static void OnChapterComplete(global::Chapter chapter) {
        if(chapter == null) {
            return;
        }
        // Rewards held under giver chapter; the chapter name goes into type.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("chapter");
		payload["context_of_offer"] = "Chapter Complete Dialog";
        payload["type"] = "Reward " + chapter.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", payload);
    }

    // Dungeons (Singleplayer)

    public static void OnCampaignRewards() {
        // Campaign rewards are those held under giver dungeon; OnRaidRewards also includes
        // monster.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new List<string>{"dungeon"});
		payload["context_of_offer"] = "Battle Complete Dialog";
		payload["type"] = "Reward pve_campaign";
        // Consumes lastPlayId from the last ended play so these rewards link to it; resetting it
        // means the id is used once.
        if(lastPlayId != null) {
            payload["play_id"] = lastPlayId;
            lastPlayId = null;
        } else {
            payload["play_id"] = null;
        }
        LogEvent("economy_transactions", payload);
    }

    // Rewarded Video Ad

    public static void OnCampaignAdStarts() {
		// Ad events carry fixed properties only; nothing about the ad comes from the caller.
		LogEvent("ad_start", new Dictionary<string, object>{{"ad_type", "Rewarded Video"}, {"is_optional", true}, {"context_of_offer", "Dungeon Selection Screen"}});
    }
	
    public static void OnCampaignAdEnds() {
		LogEvent("ad_end", new Dictionary<string, object>{{"reward", string.Format("loot x {0}", 1)}, {"ad_type", "Rewarded Video"}, {"context_of_offer", "Dungeon Selection Screen"}});
    }

    public static void OnBountiesAdStarts() {
		LogEvent("ad_start", new Dictionary<string, object>{{"ad_type", "Rewarded Video"}, {"is_optional", true}, {"context_of_offer", "Bounties Screen"}});
    }
	
    public static void OnBountiesAdEnds() {
		LogEvent("ad_end", new Dictionary<string, object>{{"reward", string.Format("increased bounty loot", 1)}, {"ad_type", "Rewarded Video"}, {"context_of_offer", "Bounties Screen"}});
    }

    // Loading Event

	private static Dictionary<string, object> GetLoadingEndsPayload() {
		// Builds the inventory snapshot for loading_ends. The three keys stay null when there is
		// no session or player; otherwise each holds a summary string.
		Dictionary<string, object> info = new Dictionary<string, object>();

		info["inventory"] = null;
		info["inventory_action"] = null;
		info["apothecary"] = null;

		if(Singleton<Session>.Instance != null && Singleton<Session>.Instance.Player != null) {
			// inventory holds wildcards and feeder cards counted by name, and crafting materials
			// with their held amount, all as name|count joined by commas.
			Dictionary<string, int> wildcards = new Dictionary<string, int>();
			string summary = string.Empty;
			foreach(Wildcard wc in Singleton<Session>.Instance.Player.Wildcards) {
				string name = wc.name.Replace("(Clone)", string.Empty);
				if(wildcards.ContainsKey(name) == false) {
					wildcards[name] = 0;
				}
				wildcards[name]++;
			}
			foreach(string key in wildcards.Keys) {
				if(summary.Length != 0) {
					summary += ",";
				}
				summary += key + "|" + wildcards[key];
			}
			foreach(CraftingMaterial mat in Singleton<Session>.Instance.Player.CraftingMaterials) {
				if(summary.Length != 0) {
					summary += ",";
				}
				summary += mat.name.Replace("(Clone)", string.Empty) + "|" + Singleton<Session>.Instance.Player.GetCraftingMaterial(mat);
			}
			Dictionary<string, int> feeder_cards = new Dictionary<string, int>();
			foreach(FeederCard fc in Singleton<Session>.Instance.Player.FeederCards) {
				string name = fc.name.Replace("(Clone)", string.Empty);
				if(feeder_cards.ContainsKey(name) == false) {
					feeder_cards[name] = 0;
				}
				feeder_cards[name]++;
			}
			foreach(string key in feeder_cards.Keys) {
				if(summary.Length != 0) {
					summary += ",";
				}
				summary += key + "|" + feeder_cards[key];
			}
			info["inventory"] = summary;

			summary = string.Empty;
			// apothecary counts cards ready to evolve per rarity and evolution level: SSR levels
			// 0-4, SR 0-3, R 0-2, U 0-1, and Common across all levels. Ready cards at a higher
			// level than listed are not counted.
			List<int> ssr_count = new List<int>();
			for(int i = 0; i < 5; i++) {
				// FindAll runs at once inside each iteration, so the lambda sees the current value
				// of i.
				ssr_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.SSRare && x.IsReadyToEvolve && x.EvolutionLevel == i;
				}).Count);
			}
			// Example: two SSR cards ready at level 0 and one at level 3 give "SSR: 2|0|0|1|0;".
			summary += string.Format("SSR: {0}|{1}|{2}|{3}|{4};", ssr_count[0], ssr_count[1], ssr_count[2], ssr_count[3], ssr_count[4]);
			ssr_count.Clear();
			for(int i = 0; i < 4; i++) {
				ssr_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.SuperRare && x.IsReadyToEvolve && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format("SR: {0}|{1}|{2}|{3};", ssr_count[0], ssr_count[1], ssr_count[2], ssr_count[3]);
			ssr_count.Clear();
			for(int i = 0; i < 3; i++) {
				ssr_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.Rare && x.IsReadyToEvolve && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format(" R: {0}|{1}|{2};", ssr_count[0], ssr_count[1], ssr_count[2]);
			ssr_count.Clear();
			for(int i = 0; i < 2; i++) {
				ssr_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.Uncommon && x.IsReadyToEvolve && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format(" U: {0}|{1};", ssr_count[0], ssr_count[1]);
			ssr_count.Clear();
			ssr_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
				return x.CardRarity == Card.ECardRarity.Common && x.IsReadyToEvolve;
			}).Count);
			summary += string.Format(" C: {0};", ssr_count[0]);

			info["apothecary"] = summary;

			summary = string.Empty;
			// inventory_action counts all cards, ready or not, per rarity and evolution level: SSR
			// 0-5, SR 0-4, R 0-3, U 0-2, C 0-1.
			List<int> ssr_evo_count = new List<int>();
			for(int i = 0; i < 6; i++) {
				ssr_evo_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.SSRare && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format("SSR: {0}|{1}|{2}|{3}|{4}|{5};", ssr_evo_count[0], ssr_evo_count[1], ssr_evo_count[2], ssr_evo_count[3], ssr_evo_count[4], ssr_evo_count[5]);
			ssr_evo_count.Clear();
			for(int i = 0; i < 5; i++) {
				ssr_evo_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.SuperRare && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format("SR: {0}|{1}|{2}|{3}|{4};", ssr_evo_count[0], ssr_evo_count[1], ssr_evo_count[2], ssr_evo_count[3], ssr_evo_count[4]);
			ssr_evo_count.Clear();
			for(int i = 0; i < 4; i++) {
				ssr_evo_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.Rare && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format(" R: {0}|{1}|{2}|{3};", ssr_evo_count[0], ssr_evo_count[1], ssr_evo_count[2], ssr_evo_count[3]);
			ssr_evo_count.Clear();
			for(int i = 0; i < 3; i++) {
				ssr_evo_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.Uncommon && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format(" U: {0}|{1}|{2};", ssr_evo_count[0], ssr_evo_count[1], ssr_evo_count[2]);
			ssr_evo_count.Clear();
			for(int i = 0; i < 2; i++) {
				ssr_evo_count.Add(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
					return x.CardRarity == Card.ECardRarity.Common && x.EvolutionLevel == i;
				}).Count);
			}
			summary += string.Format(" C: {0}|{1};", ssr_evo_count[0], ssr_evo_count[1]);

			info["inventory_action"] = summary;
		}
		return info;
	}

	public static void OnAppStart() {
        // realtimeSinceStartup is in seconds; a reading of 3.25 becomes 3250 ms.
        OnAppStart((int)(UnityEngine.Time.realtimeSinceStartup * 1000.0f));
	}
	/// <summary>
	/// Takes the load time already in milliseconds.
	/// </summary>
	public static void OnAppStart(int start_time) {
        Dictionary<string, object> payload = GetLoadingEndsPayload();
        payload["loading_type"] = "app_start";
		payload["load_time_ms"] = start_time;
        LogEvent("loading_ends", payload);
	}
	/// <summary>
	/// start_time is a realtimeSinceStartup reading taken when loading began; a start of 10.0 with
	/// the clock now at 12.5 gives 2500 ms.
	/// </summary>
	public static void OnAppReboot(float start_time) {
        Dictionary<string, object> payload = GetLoadingEndsPayload();
        payload["loading_type"] = "app_reboot";
		payload["load_time_ms"] = (int)((UnityEngine.Time.realtimeSinceStartup - start_time) * 1000.0f);
        LogEvent("loading_ends", payload);
	}
	/// <summary>
	/// Same timing as OnAppReboot, with the level name as the loading type.
	/// </summary>
	public static void OnAppLoadLevel(float start_time, string level) {
        Dictionary<string, object> payload = GetLoadingEndsPayload();
        payload["loading_type"] = level;
		payload["load_time_ms"] = (int)((UnityEngine.Time.realtimeSinceStartup - start_time) * 1000.0f);
        LogEvent("loading_ends", payload);
	}

	// Arena (Multiplayer)

	public static void OnPitRewards(string giver) {
        // Arena rewards come from the given giver and take the id saved by OnPitWin or OnPitLose.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(giver);
		payload["context_of_offer"] = "Battle Complete Dialog";
		payload["type"] = "Reward pvp_arena";
        if(lastPlayId != null) {
            payload["play_id"] = lastPlayId;
            lastPlayId = null;
        } else {
            payload["play_id"] = null;
        }
        LogEvent("economy_transactions", payload);
	}

	// Gauntlet (Singleplayer Challenge)

	public static void OnGauntletRewards(string giver) {
		// Gauntlet rewards take the id saved by OnGauntletBeatRoom or OnGauntletLose.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(giver);
		payload["context_of_offer"] = "Battle Complete Dialog";
		payload["type"] = "Reward pve_gauntlet";
		if(lastPlayId != null) {
			payload["play_id"] = lastPlayId;
			lastPlayId = null;
		} else {
			payload["play_id"] = null;
		}
		LogEvent("economy_transactions", payload);
    }

	// Raids

	public static void OnRaidRewards() {
		// Raid rewards combine givers dungeon and monster and take the id saved by OnCampaignRaid.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new List<string>{"dungeon", "monster"});
		payload["context_of_offer"] = "Battle Complete Dialog";
		payload["type"] = "Reward pve_raid";
		if(lastPlayId != null) {
			payload["play_id"] = lastPlayId;
			lastPlayId = null;
		} else {
			payload["play_id"] = null;
		}
		LogEvent("economy_transactions", payload);
	}

	// Shop
	
	public static void OnPurchaseStoreItem(StoreItem item, int gems) {
        // Gems paid are subtracted from the gems the item gave. Example: an item granting 100 gems
        // bought for 300 gives hard_currency_change -200.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new List<string>{"store_item"});
		payload["context_of_offer"] = "Shop Dialog";
		payload["type"] = "Store Item " + item.name.Replace("(Clone)", string.Empty);
		payload["hard_currency_change"] = (int)payload["hard_currency_change"] - gems;
        LogEvent("economy_transactions", payload);
	}

	/// <summary>
	/// Counts duplicate cards. Example: [F, F, G] becomes F:2 and G:1, logged as gains.
	/// </summary>
	public static void OnCollectBoosterCardDonations(List<FeederCard> cards) {
		Dictionary<FeederCard, int> feeder_cards = new Dictionary<FeederCard, int>();
		foreach(FeederCard c in cards) {
			if(!feeder_cards.ContainsKey(c)) {
				feeder_cards[c] = 0;
			}
			feeder_cards[c]++;
		}

        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(), new Dictionary<Card, int>(), feeder_cards, new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Guild Dialog";
		payload["type"] = "Guild booster receive";
		LogEvent("economy_transactions", payload);
	}

	// Guild

	public static void OnCollectGiftBoxGuild() {
        // Rewards held under giver guild.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("guild");
		payload["context_of_offer"] = "Guild Dialog";
		payload["type"] = "Guild gift points box";
		LogEvent("economy_transactions", payload);
	}

	public static void OnDonateBoosterCard(FeederCard c) {
		Dictionary<FeederCard, int> feeder_cards = new Dictionary<FeederCard, int>();
		// One donated feeder card is logged as quantity -1.
		feeder_cards[c] = -1;

		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(), new Dictionary<Card, int>(), feeder_cards, new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Guild Dialog";
		payload["type"] = "Guild booster donate";
		LogEvent("economy_transactions", payload);
	}

	// Daily Login Rewards

    public static void OnDailyLoginReward(string giver) {
        // Rewards held under the caller's giver.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(giver);
			payload["context_of_offer"] = "Daily Login Dialog";
			payload["type"] = "Collect daily login";
        LogEvent("economy_transactions", payload);
    }

	// Bounties

	public static void OnCompleteBounty(string bounty_id) {
		// Looks up the bounty by id; an unknown id logs nothing.
		Bounty bounty = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Bounty>(bounty_id);
		if(bounty != null) {
			Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("bounties");
				payload["context_of_offer"] = "Bounty Guaranteed reward dialog";
				payload["type"] = "Bounty " + bounty.name;
			LogEvent("economy_transactions", payload);
			// The bonus event is logged only if it holds something: a non-zero hard, soft or soft
			// 2 currency change or a non-empty summary.
			Dictionary<string, object> payload_bonus = BuildEconomyPayloadFromRewards("bounties_bonus");
			if((payload_bonus.ContainsKey("hard_currency_change") && (int)payload_bonus["hard_currency_change"] != 0) ||
					(payload_bonus.ContainsKey("soft_currency_change") && (int)payload_bonus["soft_currency_change"] != 0) ||
					(payload_bonus.ContainsKey("soft_currency_2_change") && (int)payload_bonus["soft_currency_2_change"] != 0) ||
					(payload_bonus.ContainsKey("resources_summary") && (string)payload_bonus["resources_summary"] != string.Empty)) {
				payload_bonus["context_of_offer"] = "Bounty Bonus reward dialog";
				payload_bonus["type"] = "Bounty " + bounty.name;
				LogEvent("economy_transactions", payload_bonus);
			}
		}
	}

	// Buying Store Items

	public static void OnBuyMaterialPack(int price, Reward.RewardType currency, Dictionary<CraftingMaterial, int> materials, Dictionary<Reward.RewardType, int> extra_rewards) {
        // The copy of extra_rewards gets the price as a negative amount of the paying currency;
        // the indexer replaces any extra reward in that same currency. Example: price 50 in Gems
        // with extra Gold 200 gives Gems -50 and Gold 200.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(extra_rewards){[currency] = -price}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), materials, new Dictionary<Wildcard, int>());
			payload["context_of_offer"] = "Shop Dialog";
			payload["type"] = "Material Menu";
        LogEvent("economy_transactions", payload);
    }
	public static void OnBuyCardPack(int price, Reward.RewardType currency, List<Card> cards, List<KeyValuePair<FeederCard, int>> feeders, Dictionary<Reward.RewardType, int> extra_rewards) {
		// Duplicate cards are counted. Example: [A, A, B] gives A:2 and B:1.
		Dictionary<Card, int> cs = new Dictionary<Card, int>();
		foreach(Card c in cards) {
			if(!cs.ContainsKey(c)) {
				cs[c] = 0;
			}
			cs[c]++;
		}
		Dictionary<FeederCard, int> fs = new Dictionary<FeederCard, int>();
		// Feeder amounts for the same card are summed across pairs.
		foreach(KeyValuePair<FeederCard, int> kvp in feeders) {
			if(!fs.ContainsKey(kvp.Key)) {
				fs.Add(kvp.Key, 0);
			}
			fs[kvp.Key] += kvp.Value;
		}
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(extra_rewards){[currency] = -price}, cs, fs, new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
			payload["context_of_offer"] = "Shop Dialog";
			payload["type"] = "Cards Menu";
        LogEvent("economy_transactions", payload);
    }

    // Sell Card

    public static void OnSellCards(List<Card> cards) {
        // Combines what the sale gave under giver card_sale with one negative unit per sold card.
        // Example: a sold card not among the rewards ends at -1; one sold twice ends at -2.
        Dictionary<Reward.RewardType, int> rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string>{"card_sale"});
        Dictionary<Card, int> receivedCards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string>{"card_sale"});
        Dictionary<FeederCard, int> feeders = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string>{"card_sale"});
        Dictionary<CraftingMaterial, int> materials = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string>{"card_sale"});
        Dictionary<Wildcard, int> wildcards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(new List<string>{"card_sale"});
        
        foreach(Card c in cards) {
            if(! receivedCards.ContainsKey(c)) {
                receivedCards[c] = 0;
            }
            receivedCards[c]--;
        }

        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(rewards, receivedCards, feeders, materials, wildcards );
			payload["context_of_offer"] = "Card Menu";
			payload["type"] = "Sell Card";
        LogEvent("economy_transactions", payload);
    }

    // Tutorial

    private static Dictionary<string, object> GetOnboardingStepPayload(Onboarding.OnboardingStep s) {
        // step_number counts the player's completed steps flagged analyticsStep with the same
        // tutorial type, stored as a float so sub-steps can add a fraction.
        Dictionary<string, object> payload = new Dictionary<string, object>();
        payload["tutorial_type"] = s.tutorialType;
        payload["description"] = s.tutorialDescription;
        int step_count = 0;
        foreach(string step_id in Singleton<Session>.Instance.Player.CompletedOnboardingSteps) {
            Onboarding.OnboardingStep step = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Onboarding.OnboardingStep>(step_id);
            if(step != null && step.analyticsStep && step.tutorialType == s.tutorialType) {
                step_count++;
            }
        }
        payload["step_number"] = (float)step_count;
        payload["is_final"] = s.isFinal;
        
        return payload;
    }

    /// <summary>
    /// Skipped once the parent step is completed. Example: with 3 counted steps and sub_step_index
    /// 0, step_number is 3.01 and the description gets "_" plus the sub-step text; is_final is
    /// always false.
    /// </summary>
    public static void OnCompleteOnboardingSubStep(Onboarding.OnboardingStep s, int sub_step_index, string sub_step_description) {
        if(Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(s)) {
            return;
        }
        Dictionary<string, object> payload = GetOnboardingStepPayload(s);
        payload["description"] = ((string)payload["description"]) + "_" + sub_step_description;
        payload["step_number"] = ((float)payload["step_number"]) + (((float)(sub_step_index + 1))/100.0f);
        payload["is_final"] = false;
        LogEvent("tutorial_step_ends", payload);
    }

    /// <summary>
    /// Logs the step with its own is_final flag.
    /// </summary>
    public static void OnCompleteOnboardingStep(Onboarding.OnboardingStep s) {
        LogEvent("tutorial_step_ends", GetOnboardingStepPayload(s));
    }

    public static void OnNavAction(string name, string sub_name, string origin, string result) {
        Dictionary<string, object> payload = new Dictionary<string, object>();
        payload["nav_element_name"] = name;
        payload["sub_nav_element_name"] = sub_name;
        payload["origin"] = origin;
        payload["result"] = result;
        LogEvent("nav_actions", payload);
    }

	public static void OnNavAction(string name, string origin, string result) {
		// Short form with no sub element; sub_nav_element_name is sent as null.
		OnNavAction(name, null, origin, result);
	}

    // GC

    public static void OnGoldConversion(string mode, int gold, int gems) {
        // Gems spent are negative and gold received positive; mode single gives single convert and
        // any other mode multi convert.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gems, -gems},{Reward.RewardType.Gold, gold}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["context_of_offer"] = "Gold Conversion Dialog";
		payload["type"] = mode == "single" ? "single convert" : "multi convert";
        LogEvent("economy_transactions", payload);

    }

	// Guild War

	public static void OnGuildWarSpinRewards() {
		// Rewards held under giver guild_war_reward.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("guild_war_reward");
		payload["context_of_offer"] = "Guild";
		payload["type"] = "Guild Wars rewards";
		LogEvent("economy_transactions", payload);
	}

	// Daily Quest

	public static void OnGettingNewDailyQuest(string mission_id, string category) {
		// Built directly rather than through the builder, so this event has no currency or
		// resources_summary keys, and LogEvent adds a null play_id.
		Dictionary<string, object> payload = new Dictionary<string, object>();
		payload["context_of_offer"] = string.Format("Quest category {0}", category);
		payload["type"] = "New daily mission";
		payload["mission_id"] = mission_id;
		payload["completed"] = false;
		LogEvent("economy_transactions", payload);
	}
	public static void OnDailyQuestCompleted(string mission_id, string category) {
        // Completion uses the rewards under giver quest, the same giver as OnQuestComplete.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards("quest");
			payload["context_of_offer"] = string.Format("Quest category {0}", category);
			payload["type"] = "Daily mission rewards";
		payload["mission_id"] = mission_id;
		payload["completed"] = true;
        LogEvent("economy_transactions", payload);
	}

	// Crafting

	public static void OnCraftingWildcard(Wildcard wc, int gold, int gems, List<Card> cards, List<Wildcard> wildcards) {
        // Consumed cards count -1 each from an empty start; wildcards start from what crafting
        // gave and lose one per consumed wildcard, so a wildcard both gained and consumed nets to
        // 0.
        Dictionary<Card, int> received_cards = new Dictionary<Card, int>();
        Dictionary<Wildcard, int> received_wildcards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(new List<string>{"crafting"});
        
        foreach(Card c in cards) {
            if(! received_cards.ContainsKey(c)) {
                received_cards[c] = 0;
            }
            received_cards[c]--;
        }

		foreach(Wildcard c in wildcards) {
			if(! received_wildcards.ContainsKey(c)) {
				received_wildcards[c] = 0;
			}
			received_wildcards[c]--;
		}

		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>{{Reward.RewardType.Gems, -gems},{Reward.RewardType.Gold, -gold}}, received_cards, new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), received_wildcards);
			// The crafted wildcard's rarity is used as the offer context.
			payload["context_of_offer"] = wc.rarity.ToString();
			payload["type"] = "Crafting";
		LogEvent("economy_transactions", payload);
	}

	// Guild Wars Buy Keys

	public static void OnGuildWarBuyKeys(int keys, int gems) {
		// Gems spent are negative and the keys bought go in pvp_guild_energy_change.
		Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(){{Reward.RewardType.Gems, -gems}}, new Dictionary<Card, int>(), new Dictionary<FeederCard, int>(), new Dictionary<CraftingMaterial, int>(), new Dictionary<Wildcard, int>());
		payload["pvp_guild_energy_change"] = keys;
		payload["context_of_offer"] = "Guild";
		payload["type"] = "Guild wars keys";
		LogEvent("economy_transactions", payload);
	}
}
