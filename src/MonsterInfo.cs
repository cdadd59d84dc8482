/*
 * Describes a monster filter by family, type, size and boss flag, where DontCare enum values and
 * empty or "Any" strings act as wildcards. Match tests another description against this filter.
 * The description methods build localised objective text, picking keys by boss and size and naming
 * the monster by type, else family, else a generic key. Data round-trips through Json.NET, and a
 * separate config class copies part of it.
 */
using UnityEngine;
using System;
using UnityEngine.Serialization;
using Newtonsoft.Json;
using AdvancedInspector;

public class MonsterInfo : ConfigResource 
{
	[JsonProperty("data")]
	public MonsterInfoData Data;

	public enum MonsterSize
	{
		Normal,
		Giant,
		DontCare
	}

	public enum MonsterBoss
	{
		No,
		Yes,
		DontCare
	}

	[System.Serializable]
	[JsonObject(MemberSerialization.OptIn)]
	public class MonsterInfoData : IDataChanged
	{
		[FormerlySerializedAs("MonsterFamily")]
		[Inspect]
		[JsonProperty("family")]
		public string Family;

		[FormerlySerializedAs("MonsterType")]
		[Inspect]
		public string Type;

		[Inspect]
		[JsonProperty("size")]
		public MonsterSize Size;

		[Inspect]
		[JsonProperty("boss")]
		public MonsterBoss Boss;

		public event GenericEventHandler OnDataChanged;

		public void DataChanged()
		{
			if (Family == "Any")
			{
			}
		}

		public bool IsTypeSet()
		{
			return !string.IsNullOrEmpty(Type) && Type != "Any";
		}

		public bool IsFamilySet()
		{
			return !string.IsNullOrEmpty(Family) && Family != "Any";
		}

		/// <summary>
		/// Returns false on the first mismatch. Enum checks pass if either side is DontCare, but
		/// string checks use only this object's values: with this Type unset any other Type passes,
		/// while a set Type must equal other.Type exactly, so an other Type of "Any" fails against
		/// a set Type.
		/// </summary>
		public bool Match(MonsterInfoData other)
		{
			if (other.Boss != MonsterBoss.DontCare && Boss != MonsterBoss.DontCare && Boss != other.Boss)
			{
				return false;
			}

			if (other.Size != MonsterSize.DontCare && Size != MonsterSize.DontCare && Size != other.Size)
			{
				return false;
			}

			if (IsTypeSet() && Type != other.Type)
			{
				return false;
			}

			if (IsFamilySet() && Family != other.Family)
			{
				return false;
			}

			return true;
		}

		public string Serialize()
		{
			return JsonConvert.SerializeObject(this);
		}

		public static MonsterInfoData Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<MonsterInfoData>(json);
		}

		/// <summary>
		/// Type wins over Family; a Type of "Orc" gives the key MISSION_MONSTERTYPE_ORC before
		/// localisation.
		/// </summary>
		public string GetMonsterTypeName()
		{
			if (IsTypeSet())
			{
				return ("MISSION_MONSTERTYPE_" + Type.ToUpper()).Localise();
			}
			
			if (IsFamilySet())
			{
				return ("MISSION_MONSTERFAMILY_" + Family.ToUpper()).Localise();
			}
			
			return "MISSION_MONSTER_GENERIC".Localise();
		}

		public string GetMonsterFamilyName(string family_name)
		{
			return family_name;
		}

		public string GetMonsterDescription()
		{
			return GetMonsterTypeName();
		}

		/// <summary>
		/// Handles only ObjectiveKill and ObjectiveDealDamage; any other type logs an error and
		/// returns an empty string. Boss plus Giant picks the combined key, and each localised
		/// format gets quantity and the monster name as arguments 0 and 1.
		/// </summary>
		public string GetObjectiveDescription(int quantity, System.Type objective_type)
		{
			if (objective_type == typeof(ObjectiveKill))
			{
				if (Boss == MonsterBoss.Yes)
				{
					if (Size == MonsterSize.Giant)
					{
						return string.Format("MISSION_KILL_GIANT_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
					}

					return string.Format("MISSION_KILL_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
				}

				if (Size == MonsterSize.Giant)
				{
					return string.Format("MISSION_KILL_GIANT_MONSTERS".Localise(), quantity, GetMonsterTypeName());
				}

				return string.Format("MISSION_KILL_MONSTERS".Localise(), quantity, GetMonsterTypeName());
			}
			else if (objective_type == typeof(ObjectiveDealDamage))
			{
				if (Boss == MonsterBoss.Yes)
				{
					if (Size == MonsterSize.Giant)
					{
						return string.Format("MISSION_DAMAGE_GIANT_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
					}
					
					return string.Format("MISSION_DAMAGE_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
				}

				if (Size == MonsterSize.Giant)
				{
					return string.Format("MISSION_DAMAGE_GIANT_MONSTERS".Localise(), quantity, GetMonsterTypeName());
				}

				return string.Format("MISSION_DAMAGE_MONSTERS".Localise(), quantity, GetMonsterTypeName());
			}

			Debug.LogError("Trying to get monster info description on a non-compatible objective type " + objective_type);
			return string.Empty;
		}
	}

	/// <summary>
	/// Copies family, size and boss from the data, but not Type.
	/// </summary>
	public class MonsterInfoDataConfig
	{
		public string family;
		public MonsterSize size;
		public MonsterBoss boss;

		public MonsterInfoDataConfig(MonsterInfoData data)
		{
			family = data.Family;
			size = data.Size;
			boss = data.Boss;
		}
	}
}
