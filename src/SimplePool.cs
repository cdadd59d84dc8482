using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple instantiate/destroy player object pooling utility.
/// 
/// Pools prefabs (GameObjects) and provides calling classes with presentation
/// instances they can use as required.
/// </summary>
public class SimplePool 
{
	private GameObject prefab = null;
	private Transform container = null;

	private List<GameObject> instances;
	private List<GameObject> pool;

	/// <summary>
	/// container is where returned objects are parked while inactive.
	/// </summary>
	public SimplePool(Transform container, GameObject prefab)
	{
		// Set our initial properties.
		this.prefab = prefab;
		this.container = container;
		
		// Create a pool for our parent controller.
		this.instances = new List<GameObject>();
		this.pool = new List<GameObject>();
	}

	private GameObject Instantiate()
	{
		// Cache our new GameObject.
		GameObject instance = GameObject.Instantiate(this.prefab) as GameObject;

		// and return the new presentation object instance.
		return instance;
	}

	/// <summary>
	/// Obtains a 'new' GameObject, from either Instantiate or the pool
	/// (if the pool has available objects).
	/// </summary>
	/// <param name="parent">the parent transform for the returned object.</param>
	/// <returns>the new instance.</returns>
	public GameObject Create(Transform parent)
	{
		// Set our default value.
		GameObject instance = null;

		// If our pool is empty;
		if(this.pool.Count == 0)
		{
			// Create a new instance of the object.
			instance = this.Instantiate();
		}
		else
		{
			// Otherwise get the last instance in the list and remove it from our pool.
			instance = this.pool[this.pool.Count-1];
			// Taking from the end of the list avoids shifting the remaining elements.
			this.pool.RemoveAt(this.pool.Count-1);
		}

		// Every object handed out is tracked so Drain can destroy it even if never returned.
		this.instances.Add(instance);
		instance.SetActive(true);
		instance.transform.SetParent(parent, false);
		return instance;
	}

	/// <summary>
	/// Return a GameObject to the pool.
	/// </summary>
	public void ReturnToPool(GameObject instance)
	{
		// Returning an object the pool never created still adds it to the pool and parents it to
		// the container.
		this.instances.Remove(instance);
		this.pool.Add(instance);
		instance.SetActive(false);
		instance.transform.SetParent(this.container, false);
	}

	/// <summary>
	/// Destroys all pooled and active objects, freeing their memory.
	/// </summary>
	public void Drain()
	{
		// Drain destroys every tracked object and empties both lists so the pool can be reused.
		for( int i = 0; i < this.pool.Count; ++i)
		{
			GameObject.Destroy(this.pool[i]);
		}

		for( int i = 0; i < this.instances.Count; ++i)
		{
			GameObject.Destroy(this.instances[i]);
		}

		this.pool.Clear();
		this.instances.Clear();
	}
}
