/*
 * Quest objective that counts collected units of one configured crafting material; Go offers the
 * dungeons that drop it.
 */
using Newtonsoft.Json;

/// <summary>
/// Goal: collect a number of one crafting material.
/// </summary>
public class ObjectiveCraftingMaterial : ObjectiveBase
{
	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public CraftingMaterial craftingMaterial;

	public override string Description
	{
		get { return string.Format(StringExtension.Localise("Collect \"{0}\" x{1}", "QS_COLLECT_CRAFTING_MATERIAL"), craftingMaterial.materialName.Localise(), quantity); }
	}

	public virtual int OnCollectCraftingMaterial(CraftingMaterial material, int amount)
	{
		// Only the configured material counts, compared by Id. Returns AddProgress's result, or 0
		// for any other material.
		if (material.Id == craftingMaterial.Id)
		{
			return AddProgress(amount);
		}
		return 0;
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate { SetUpTeam(); }, craftingMaterial);
	}
}
