// Star bits of a dungeon's standard difficulty, as in DungeonManager.EDungeonStars.
[System.Flags]
public enum DungeonStars
{
	NONE = 0,
	ONE = 0x01,
	TWO = 0x02,
	THREE = 0x04,
}
