/// <summary>
/// Keys of a performer's customisation entries.
/// </summary>
public enum ESkinType
{
	Default
}
