/// <summary>
/// Every Guild War battle adds one progress, whether won or lost. Go closes an active daily quests
/// screen before showing the guild war battle log.
/// </summary>
public class ObjectiveGuildWarBattles : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return string.Format(StringExtension.Localise("Play {0} Guild War battles", "DM_GUILD_WAR_BATTLES"), quantity);
		}
	}

	public virtual int OnGuildWarBattleWin()
	{
		return AddProgress(1);
	}

	public virtual int OnGuildWarBattleLose()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		if (Singleton<DailyQuestsUI>.Instance != null && Singleton<DailyQuestsUI>.Instance.IsActive())
		{
			Singleton<DailyQuestsUI>.Instance.Deactivate();
		}
		SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
	}
}
