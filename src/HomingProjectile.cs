using UnityEngine;

/// <summary>
/// Empty component with no behaviour yet; attaching it changes nothing.
/// </summary>
public class HomingProjectile : MonoBehaviour {

	// Use this for initialization
	void Start () {	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
