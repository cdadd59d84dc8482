/*
 * Singleton config holding the archetype list, the starting archetype, costs, deck and hand sizes,
 * and per-class names and images. Every field except classImages is JSON-serialised. Availability
 * is decided by cloning an archetype prefab and asking the clone whether it is available at the
 * shop's server time.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class ArchetypeManager : SingletonConfig<ArchetypeManager>
{
    [JsonProperty]
    public int classUnlockCost;

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<Archetype> archetypes;

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Archetype initialArchetype;

    [JsonProperty]
    public int numberOfCardsInDeck;

    [JsonProperty]
    public int numberOfCardsInHand;

    [JsonProperty]
    [Collection(typeof(Archetype.Class))]
    public List<string> classNames;

    /// <summary>
    /// Unlike classNames, this list has no JsonProperty, so it is not part of the JSON data. Both
    /// lists are laid out by the Archetype.Class enum in the inspector.
    /// </summary>
    [Collection(typeof(Archetype.Class))]
    public List<Sprite> classImages;

    [JsonProperty]
    public LevelUpDataWithBaseIntValue archetypeTrainCost;

    [JsonProperty]
    public LevelUpDataWithBaseIntValue archetypeHireCost;

    [JsonProperty]
    public List<int> archetypeHireFameLevelRequirements;

    public bool IsArchetypeAvailable(string archetype_id)
    {
        bool is_in_season = false;
        
        // Check if archetype with this ID exists.
        Archetype archetype = archetypes.Find(x => x.Id == archetype_id);
        // An unknown id or a missing Shop instance gives false.
        if (archetype != null && Shop.Instance != null)
        {
            // A clone is created and destroyed on every call, and IsAvailable is asked of the
            // clone rather than of the prefab.
            GameObject archetype_object = GameObject.Instantiate(archetype.gameObject);
            is_in_season = archetype_object.GetComponent<Archetype>().IsAvailable(Shop.Instance.ServerTimeSeconds);
            GameObject.Destroy(archetype_object);
        }

        return is_in_season;
    }

    public List<Archetype> GetAvailableArchetypes()
    {
        // Each archetype is looked up again by id, so archetypes that share an id all get the
        // result of the first match, and each check clones a prefab.
        return archetypes.FindAll(x => { return IsArchetypeAvailable(x.Id); });
    }
}
