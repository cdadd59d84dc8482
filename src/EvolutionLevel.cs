using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class EvolutionLevel
{
	//requirement to evolve to next level
	[Serializable]
	public class MaterialRequirement
	{
		[JsonIgnore]
		public CraftingMaterial material;	//material type

		[HideInInspector]
		public string materialId;

		public int	min;					//minimum amount required to evolve
		/// <summary>
		/// Materials above min, up to max, are used up when evolution is forced.
		/// </summary>
		public int	max;					//maximum amount allowable if player forcing evolution, will not give those materials back

		public override string ToString()
		{
			string str_material = material ? material.materialName.Localise() : "??";
			return string.Format("[{0}:{1}>{2}]", str_material, min, max);
		}
	}

	[Serializable]
	public class TargetData
	{
		//any part of the card that can be evolved/ramped has the target and increase in that target when the card is evolved
		[JsonIgnore]
		public EvolutionTarget target;						//evolution target

		[HideInInspector]
		public string targetId;

		public List<MaterialRequirement> materialRequirements;
		public string evolutionStatIncreaseCategory;

		public override string ToString()
		{
			string str_target = target != null ? target.name : "NULL";
			string str = string.Format("{0}-{1}", str_target, evolutionStatIncreaseCategory);
			if(null != materialRequirements)
			{
				for(int i=0;i<materialRequirements.Count;++i)
				{
					str += " " + materialRequirements[i].ToString();
				}
			}
			return str;
		}

		[JsonIgnore]
		public int MinStatIncrease
		{
			get
			{
				// With no CardManager instance, the stat increases come out as 0.
				if(null != SingletonConfig<CardManager>.Instance)
				{
					return SingletonConfig<CardManager>.Instance.GetEvolutionMinStatIncrease(evolutionStatIncreaseCategory);
				}
				return 0;
			}
		}

		[JsonIgnore]
		public int MaxStatIncrease
		{
			get
			{
				if(null != SingletonConfig<CardManager>.Instance)
				{
					return SingletonConfig<CardManager>.Instance.GetEvolutionMaxStatIncrease(evolutionStatIncreaseCategory);
				}
				return 0;
			}
		}
	}

	//list of materials required, and list of targets that will be upgraded
	public List<TargetData> targets;

	//total cost in gold to use all materials for this level (without requiring any materials already owned).
	[JsonIgnore]
	public int MaxGoldCost
	{
		get
		{
			int cost = 0;
			foreach(var target in targets)
			{
				foreach(var mat in target.materialRequirements)
				{
					// This assumes targets, materialRequirements and every material are set; a
					// null throws. It is the cost at max amounts.
					cost += mat.max * mat.material.goldCostToUse;
				}
			}
			return cost;
		}
	}

	[JsonIgnore]
	public int MinGoldCost
	{
		get
		{
			int cost = 0;
			foreach(var target in targets)
			{
				foreach(var mat in target.materialRequirements)
				{
					// This is the same sum as MaxGoldCost but at the minimum amounts.
					cost += mat.min * mat.material.goldCostToUse;
				}
			}
			return cost;
		}
	}
}
