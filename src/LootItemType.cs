/// <summary>
/// What a loot table entry gives.
/// </summary>
public enum LootItemType
{
	Card,
	Wildcard
}
