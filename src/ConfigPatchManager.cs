/*
 * Holds JSON config patches keyed by config resource id and applies them to ConfigResource
 * components once patching is marked ready. Patches come from AddPatch or from PullServerPatches,
 * which replaces the whole set with the server's patches for Session.version and then calls
 * on_pulled. The first time Ready is set, ApplyConfigPatches is broadcast to live objects. Before
 * that, DoApplyConfigPatches does nothing, so resources that wake early are patched only by that
 * broadcast.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;

public class ConfigPatchManager : Singleton<ConfigPatchManager>
{
	private bool ready;
	private Dictionary<string, string> patches = new Dictionary<string, string>();

	public Dictionary<string, string> Tests { get; set; }

	public bool Ready
	{
		get
		{
			return this.ready;
		}
		set
		{
			// Ready can only change from false to true. Any later assignment, including false, is
			// ignored, so the broadcast runs at most once.
			if (!this.ready) {
				this.ready = true;
				this.ApplyConfigPatchesToLiveObjects ();
			}
		}
	}

	protected override void Awake()
	{
		base.Awake ();
		this.Tests = null;
	}

	public void AddPatch(string id, string patch)
	{
		this.patches[id] = patch;
	}

	public void PullServerPatches(Action on_pulled)
	{
		HTTPRequest httpRequest = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(string.Format("v1/config/patch?version={0}", Session.version))), HTTPMethods.Get, (request, response) => {
			Debug.Log (response.DataAsText);
			this.patches = new Dictionary<string, string> ();
			Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			foreach (string key in result.Keys) {
				// Each value is stored as its ToString text. For a nested JSON object, that text
				// is the object's JSON, ready to pass to LoadConfig.
				this.patches[key] = result[key].ToString ();
			}
			on_pulled ();
		});
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest (httpRequest, true);
	}

	private void ApplyConfigPatchesToLiveObjects()
	{
		MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour> ();
		List<GameObject> visited = new List<GameObject> ();
		foreach (MonoBehaviour behaviour in behaviours) {
			// SendMessage reaches every component on a GameObject, so each object is messaged once
			// no matter how many behaviours it has.
			if (!visited.Contains (behaviour.gameObject)) {
				visited.Add (behaviour.gameObject);
				behaviour.SendMessage ("ApplyConfigPatches", SendMessageOptions.DontRequireReceiver);
			}
		}
	}

	public void DoApplyConfigPatches(ConfigResource cr)
	{
		if (!this.ready) {
			return;
		}
		if (cr.Id == null) {
			return;
		}
		if (this.patches.ContainsKey (cr.Id)) {
			Debug.Log ("Applying patch: " + cr);
			Debug.Log (this.patches[cr.Id]);
			cr.LoadConfig (this.patches[cr.Id]);
		}
	}
}
