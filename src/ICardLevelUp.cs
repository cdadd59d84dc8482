/// <summary>
/// A card effect or charge whose values depend on evolution and level.
/// </summary>
public interface ICardLevelUp
{
	void ComputeLevelValues(int evoLevel, int level);
	string GetLevelValueDescription(int evoLevel, int level);
}
