/*
 * Holds one side of an arena battle: player id and name, score before the battle, power score and
 * archetype list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


public class ArenaBattleParticipant
{
    public string playerId;
    public string playerName;
    public int scoreBeforeBattle;
    public int powerScore;
    public List<ArenaArchetypeData> archetypeData;

}
