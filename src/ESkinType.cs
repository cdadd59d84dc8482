// Keys of a performer's customisation entries.
public enum ESkinType
{
	Default
}
