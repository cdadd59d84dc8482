/// <summary>
/// Where a day of the login calendar stands against today.
/// </summary>
public enum DailyLoginItemStatus
{
	Past,
	Current,
	Future
}
