// Reports how many combatants are still taking part in the battle.
public interface ICombatantActivityManager
{
	int GetActiveCombatants();
}
