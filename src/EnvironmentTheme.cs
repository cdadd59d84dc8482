/*
 * Holds a theme's lighting and fog settings, grouped in the inspector under Point Light,
 * Directional Light and Fog. No field carries a JSON attribute.
 */
using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;

public class EnvironmentTheme : ConfigResource
{
	/// <summary>
	/// `FormerlySerializedAs` makes Unity load values serialized under `ThemeColor` into this
	/// field; `ThemeIntensity` maps the same way below.
	/// </summary>
	[FormerlySerializedAs("ThemeColor")]
	[Inspect]
	[Group("Point Light")]
	public Color PointLightColor;

	[FormerlySerializedAs("ThemeIntensity")]
	[Inspect]
	[Group("Point Light")]
	public float PointLightIntensity;

	/// <summary>
	/// No member of this class reads this flag or the fog flag; they only sit beside the values
	/// they name.
	/// </summary>
	[Inspect]
	[Group("Directional Light")]
	public bool OverrideDirectionalLight = false;

	[Inspect]
	[Group("Directional Light")]
	public Color DirectionalLightColor;

	[Inspect]
	[Group("Directional Light")]
	public float DirectionalLightIntensity;

	[Inspect]
	[Group("Fog")]
	public bool OverrideFog;

	[Inspect]
	[Group("Fog")]
	public Color FastFogColor;

	[Inspect]
	[Group("Fog")]
	public Color FastFogBackgroundColor;

	[Inspect]
	[Group("Fog")]
	public float GlobalFogHeight;

	/// <summary>
	/// By default fast fog runs between distances 20 and 50, with start below end.
	/// </summary>
	[Inspect]
	[Group("Fog")]
	public float FastFogStartDist = 20.0f;

	[Inspect]
	[Group("Fog")]
	public float FastFogEndDist = 50.0f;

	[Inspect]
	[Group("Fog")]
	public float GlobalFogStartDistance = 200.0f;

	[Inspect]
	[Group("Fog")]
	public float GlobalFogDensity = 1.0f;

	[Inspect]
	[Group("Fog")]
	public float GlobalFogHeightScale = 100.0f;

	[Inspect]
	[Group("Fog")]
	public Color GlobalFogColor = Color.grey;

	[Inspect]
	[Group("Fog")]
	public Color GlobalFogBackgroundColor = Color.grey;
}
