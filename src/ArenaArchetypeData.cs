/*
 * Plain data pairing an archetype id with its level, listed per battle participant.
 */
using Newtonsoft.Json;


public class ArenaArchetypeData 
{
    public string archetypeId; 
    public int archetypeLevel;
}
