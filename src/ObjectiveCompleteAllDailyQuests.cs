/// <summary>
/// Objective that adds one progress per completed daily quest; its Go is empty, so it offers no
/// navigation.
/// </summary>
public class ObjectiveCompleteAllDailyQuests : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return StringExtension.Localise("Complete all quests", "DM_COMPLETE_ALL_QUESTS");
		}
	}

	public virtual int OnDailyQuestCompleted()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
	}
}
