/*
 * Keeps the registry of ConfigResource components and on-demand resource entries, and answers
 * lookups by id or by type. Only onDemandResources is marked for JSON. LoadConfig applies a config
 * string at most once per instance. An inspector button searches resources for the id in searchId
 * and logs the match.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class ConfigResourceManager : SingletonConfig<ConfigResourceManager>
{
	[ReadOnly]
	public List<ConfigResource> resources;

	[ReadOnly]
	[JsonProperty]
	public List<OnDemandConfigResource> onDemandResources;

	[Inspect]
	string searchId;
	[Inspect]
	private void FindConfigItem() {
		foreach (var item in this.resources) {
			if (item.Id == this.searchId) {
				Debug.Log("Found Item: "+item.name, item.gameObject);
				return;
			}
		}
		Debug.Log("Item not found");
	}

	private bool patched;

	// CONFIGURATION - override this function so you only do it once.
	public override void LoadConfig(string s)
	{
		// Every call after the first is ignored, even if it passes different text.
		if (this.patched)
		{
			return;
		}
		this.patched = true;
		base.LoadConfig(s);
	}

    public T GetResource<T>(string id) where T : class
	{
		if (id == null || id == string.Empty)
		{
			return null;
		}

		// Null entries are skipped. If several entries share an id, the first one in list order
		// wins.
		ConfigResource resource = this.resources.Find(x => x != null ? x.Id == id : false);
		if (resource == null)
		{
			return null;
		}

        T result = resource as T;
        // A resource of the wrong type is reported as an error and yields null.
        if (result == null)
        {
            Debug.LogError("The resource with id " + id + " is of not of the type supplied");
        }

        return result;
	}

	public List<T> GetResources<T> () where T : class
	{
		// Matching uses "as", so resources whose type derives from T are included too.
		List<ConfigResource> resources = this.resources.FindAll (x => x != null ? x as T != null : false);
		List<T> result = new List<T> ();
		resources.ForEach (x => result.Add (x as T));

		List<OnDemandConfigResource> onDemandResources = this.GetOnDemandResources<T> ();
		// An on-demand entry contributes only when GetReference returns an object. GetComponent<T>
		// on that object adds null to the result if the object has no T.
		var onDemandResourcesRefs = onDemandResources.FindAll (x => x.GetReference () != null);

		foreach (var onDemandResource in onDemandResourcesRefs) {
			result.Add(onDemandResource.GetReference ().GetComponent<T>());
		}

		return result;
	}

	public OnDemandConfigResource GetOnDemandResource<T>(string id) where T : class
	{
		if (id == null || id == string.Empty)
		{
			return null;
		}

		// Unlike GetResource, an unknown id here also logs an error.
		OnDemandConfigResource resource = this.onDemandResources.Find(x => x != null ? x.Id == id : false);
		if (resource == null)
		{
			Debug.LogError("No on demand resource found with id "+id);
			return null;
		}

		// The entry's Type must be T or a subclass of it. For example, asking for ConfigResource
		// accepts an entry of any ConfigResource subclass.
		if (!(resource.Type == typeof(T) || resource.Type.IsSubclassOf(typeof(T))))
		{
			Debug.LogError("The on demand resource with id " + id + " is of not of the type supplied (expected: "+typeof(T)+", actual: "+resource.Type+")");
			return null;
		}

		return resource;
	}

	public List<OnDemandConfigResource> GetOnDemandResources<T>() where T : class
	{
		// This applies the same type rule as GetOnDemandResource and skips null entries.
		return this.onDemandResources.FindAll (x => x != null ? x.Type == typeof(T) || x.Type.IsSubclassOf (typeof(T)) : false);
	}
}
