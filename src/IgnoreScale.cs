/*
 * Declares empty Start and Update callbacks, so it changes nothing at runtime.
 */
using UnityEngine;

public class IgnoreScale : MonoBehaviour
{
    void Start()
    {
	}
	
	void Update()
    {
      
    }
}
