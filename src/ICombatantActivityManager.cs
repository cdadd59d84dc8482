/// <summary>
/// Reports how many combatants are still taking part in the battle.
/// </summary>
public interface ICombatantActivityManager
{
	int GetActiveCombatants();
}
