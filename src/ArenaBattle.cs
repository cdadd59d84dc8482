/*
 * Plain record of one arena battle: both participants, the winner string, total score and end
 * timestamp.
 */
using Newtonsoft.Json;


public class ArenaBattle
{
    public ArenaBattleParticipant initiator;
    public ArenaBattleParticipant opponent;
    public string winner;
    public int totalScore;
    public long endOfBattleTimestamp;


}
