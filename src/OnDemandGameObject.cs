using UnityEngine;

// On-demand reference to a prefab.
[System.Serializable]
public class OnDemandGameObject : OnDemandReference<GameObject, GameObject> { }
