/// <summary>
/// Star bits of a dungeon's standard difficulty, as in DungeonManager.EDungeonStars.
/// </summary>
[System.Flags]
public enum DungeonStars
{
	NONE = 0,
	THREE = 0x04,
}
