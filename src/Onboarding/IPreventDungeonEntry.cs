namespace Onboarding
{
	/// <summary>
	/// An onboarding step that may refuse entry to a dungeon and explain why.
	/// </summary>
	public interface IPreventDungeonEntry
	{
		bool CanEnterDungeon(DungeonBase d);
		void ShowMessage();
	}
}
