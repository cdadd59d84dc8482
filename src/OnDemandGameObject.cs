using UnityEngine;

/// <summary>
/// On-demand reference to a prefab.
/// </summary>
[System.Serializable]
public class OnDemandGameObject : OnDemandReference<GameObject, GameObject> { }
