/*
 * Holds one challenge loaded as a config resource and manages the scene objects it adds.
 * InstantiateDungeonSequence clones the dungeonSequence prefab under the challenge, and the
 * DungeonSequence property then finds that clone among the children. InstantiateBuilding hides the
 * Gauntlet map location's own mesh and first child and places the building prefab there.
 * DestroyBuilding reverses both steps and finds the clone by the prefab's name.
 */
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;

public class Challenge : ConfigResource
{
	public DungeonSequence DungeonSequence
	{
		get
		{
			// Searches the children, so this returns null until InstantiateDungeonSequence has
			// placed a copy here.
			return this.GetComponentInChildren<DungeonSequence>();
		}
	}
	
    [JsonProperty]
    public string onboardingEvent;

	/// <summary>
	/// Prefab source for InstantiateDungeonSequence; the DungeonSequence property returns the
	/// clone, not this field.
	/// </summary>
	public DungeonSequence dungeonSequence;

    public GameObject uiPrefab;
    public GameObject buildingPrefab;

    [JsonProperty]
    public bool alwaysNightTime;

    public override void OnBeforeExportConfig()
    {
        base.OnBeforeExportConfig();
    }

    public void InstantiateDungeonSequence()
    {        
        GameObject duo = GameObject.Instantiate(this.dungeonSequence.gameObject);        
        duo.transform.SetParent(this.transform);
    }

    public void InstantiateBuilding()
    {        
        // Each guard returns silently, so nothing is added without a building prefab, a world map
        // or a Gauntlet location.
        if (this.buildingPrefab != null)
        {
            if (WorldMap.Instance)
            {
                MapLocation location = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
                if (location != null)
                {
                    MeshRenderer mr = location.GetComponent<MeshRenderer>();
                    if (mr != null)
                    {
                        mr.enabled = false;
                    }

                    if (location.transform.childCount > 0)
                    {
                        Transform t = location.transform.GetChild(0);
                        if (t != null)
                        {
                            t.gameObject.SetActive(false);
                        }
                    }

                    GameObject building = GameObject.Instantiate(this.buildingPrefab);
                    // Renaming removes the clone suffix Unity adds, so DestroyBuilding can find
                    // this object by the prefab's name.
                    building.name = this.buildingPrefab.name;
                    // Passing false keeps the prefab's local position, rotation and scale relative
                    // to the location.
                    building.transform.SetParent(location.transform, false);
                }
            }
        }
    }

    public void DestroyBuilding()
    {
        if (this.buildingPrefab != null)
        {
            if (WorldMap.Instance)
            {
                MapLocation location = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
                if (location != null)
                {                
                    MeshRenderer mr = location.GetComponent<MeshRenderer>();
                    if (mr != null)
                    {
                        mr.enabled = true;
                    }

                    if (location.transform.childCount > 0)
                    {
                        Transform t = location.transform.GetChild(0);
                        if (t != null)
                        {
                            t.gameObject.SetActive(true);
                        }
                    }

                    GameObject building = null;                    
                    // Only the first child with the prefab's name is destroyed, and Destroy takes
                    // effect at the end of the frame.
                    foreach (Transform t in location.transform)
                    {
                        if (t.name == this.buildingPrefab.name)
                        {
                            building = t.gameObject;
                            break;
                        }
                    }
                    if (building != null)
                    {
                        GameObject.Destroy(building);
                    }
                }
            }
        }
    }
}
