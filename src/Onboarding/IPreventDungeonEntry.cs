namespace Onboarding
{
	// An onboarding step that may refuse entry to a dungeon and explain why.
	public interface IPreventDungeonEntry
	{
		bool CanEnterDungeon(DungeonBase d);
		void ShowMessage();
	}
}
