/*
 * Brag that holds while the player team's health percentage is at least PercentHealth.
 */
using Newtonsoft.Json;

public class PercentHealthBrag : BragBase
{
    public int PercentHealth;

    public override string Description
    {
        get
        {
            return string.Format("BRAG_OBJECTIVE_HEALTH".Localise(), PercentHealth);
        }
    }

    public override string BattleLogText
    {
        get
        {
            // {0} and {1} are passed as literal text, so the result still contains them, and
            // PercentHealth fills {2}.
            return string.Format("BRAG_HEALTH".Localise(), "{0}", "{1}", PercentHealth);
        }
    }

    public override void OnCheckArchetypeHealth()
    {
        // Re-evaluated on every check, so the brag can recover: with a threshold of 50, a team at
        // 40 fails and a team back at 60 passes again.
        Failed = Singleton<DungeonFlow>.Instance.PlayerTeam.GetTeamHealthPercent() < PercentHealth;
    }
}
