// What a loot table entry gives.
public enum LootItemType
{
	Card,
	Wildcard
}
