/// <summary>
/// Something a perk activator can perk up.
/// </summary>
public interface IPerkable
{
	bool CanPerk();
}
