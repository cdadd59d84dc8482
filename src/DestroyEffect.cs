/*
 * Destroys its parent object as soon as this component is enabled.
 */
using UnityEngine;

public class DestroyEffect : MonoBehaviour
{
	private void OnEnable()
	{
		Object.Destroy(base.transform.parent.gameObject);
	}
}
