/// <summary>
/// Objective to hold a quantity of one crafting material: each collection of that material moves
/// progress to the player's current stock of it, and other materials return 0.
/// </summary>
public class ObjectiveHaveCraftingMaterial : ObjectiveCraftingMaterial
{
    public override string Description
    {
        get { return string.Format(StringExtension.Localise("Have \"{0}\" x{1}", "QS_HAVE_CRAFTING_MATERIAL"), craftingMaterial.materialName, quantity); }
    }

    public override int OnCollectCraftingMaterial(CraftingMaterial material, int amount)
    {
        if (material.Id == craftingMaterial.Id)
        {
            return AddProgress(Session.Instance.Player.GetCraftingMaterial(material) - Progress);
        }

        return 0;
    }
}
