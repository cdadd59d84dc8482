using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using AdvancedInspector;

/// <summary>
/// Main class for supporting config resources. Inherit from this class for any components that
/// you wish to be represented by a configuration in the big configuration file.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public abstract class ConfigResource : MonoBehaviour
{
    [SerializeField]
    [JsonProperty("id")]
    [JsonConverter(typeof(ConfigIdConverter))]
    private ConfigId configId;
	public string Id { get { return this.configId == null ? null: this.configId.Value; } }

	[JsonProperty("resourceType")]
	private string ResourceType { get { return this.GetType ().AssemblyQualifiedName; } }

	/// <summary>
	/// When true, the resource asks for its patch on Awake. That patch is applied only if the patch
	/// manager is Ready.
	/// </summary>
	protected bool patchOnAwake = true;

	protected void ApplyConfigPatches() {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.DoApplyConfigPatches (this);
		}
	}

	/// <summary>
	/// This resource should be removed from the ConfigResourceManager at runtime.
	/// </summary>
	/// <value>True to exclude from config resource manager.</value>
	public virtual bool ExcludeFromConfigResourceManager {get{return false;}}

	public void ResetId()
	{
		this.Reset ();
	}

	/// <summary>
	/// Unity calls this when the component is added or reset in the editor, which gives it a new
	/// id.
	/// </summary>
	protected virtual void Reset() {
		this.configId = new ConfigId ();
		this.configId.ResetValue ();
	}

	protected virtual void Awake() {
		if (this.patchOnAwake) {
			this.ApplyConfigPatches ();
		}
	}

	//CONFIG - Type string (do not need to extend).
	[JsonProperty]
	protected virtual string configType
	{
		get
		{
			return GetType().Name + "Config";
		}
	}

	//CONFIG - Callback before exporting the config.
	public virtual void OnBeforeExportConfig() {
	}

	//CONFIG - Populate into this object from a JSON file.
	public virtual void LoadConfig(string s)
	{
		// Replace makes collections from the JSON take the place of the existing ones instead of
		// being appended to them. ExportOnly fields are left alone.
		JsonConvert.PopulateObject(s, this, new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
				ContractResolver = new ExportOnlyContractResolver()
			});
	}

	//CONFIG - Turn object into config JSON.
	public string GetConfig()
	{
		return JsonConvert.SerializeObject(this, new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
				Formatting = Newtonsoft.Json.Formatting.Indented,
				ContractResolver = new ExportOnlyContractResolver()
			});
	}

	//CONFIG - Testing export.
	private void TestExportConfig()
	{
		OnBeforeExportConfig ();
		Debug.Log(GetConfig());
	}

	//CONFIG - Testing import.
	private void TestImportConfig()
	{
		TestImportConfig (true);
	}

	/// <summary>
	/// Round-trip check: exports, reads the export back in, and exports again. Any difference
	/// between the two exports is logged as an error.
	/// </summary>
	public void TestImportConfig(bool log)
	{
		OnBeforeExportConfig ();

		//Get the original configuration state.
		var s = GetConfig();
		if (log) {
			Debug.Log ("CONFIG BEFORE IMPORTING");
			Debug.Log (s);
		}

		//Reload the config.
		JsonConvert.PopulateObject(s, this, new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
				ContractResolver = new ExportOnlyContractResolver()
			});

		OnBeforeExportConfig ();
		var s2 = GetConfig();
		if (log) {
			Debug.Log ("CONFIG AFTER IMPORTING");
			Debug.Log (s2);
		}

		// Compares indented text, so differences in order or formatting also count as a failure.
		if (s != s2) {
			Debug.LogError("Config import test fail for "+this, this);
		}
		else {
			if (log) {
				Debug.Log("Config import test successful for "+this, this);
			}
		}
	}
}
