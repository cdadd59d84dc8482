using UnityEngine;

/// <summary>
/// Pins world height every LateUpdate, overriding any movement earlier in the frame.
/// </summary>
public class FixHeight : MonoBehaviour {

    public float Height;

	void Start ()
    {
        

	}
	
	// Update is called once per frame
	void LateUpdate ()
    {
        Vector3 p = transform.position;
        p.y = Height;
        transform.position = p;
	}
}
