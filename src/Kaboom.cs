using UnityEngine;

public class Kaboom : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	/// <summary>
	/// Nothing in this class calls this, so it is expected to be invoked by name, for example from
	/// an animation event, once the effect ends.
	/// </summary>
	private void OnFinish(){
		Destroy(gameObject);
	}
}
