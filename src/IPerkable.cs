// Something a perk activator can perk up.
public interface IPerkable
{
	bool CanPerk();
}
