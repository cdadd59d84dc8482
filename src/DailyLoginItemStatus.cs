// Where a day of the login calendar stands against today.
public enum DailyLoginItemStatus
{
	Past,
	Current,
	Future
}
