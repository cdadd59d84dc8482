/*
 * Eases the arena's point light, directional light and camera fog toward a default environment
 * theme each frame, or sets them to a blend between that default and an override theme weighted by
 * a 0–1 strength. Other code picks the override and strength through the setters, and Update
 * applies them only while DefaultTheme is assigned. The fog components are looked up on Game's
 * main camera on first use and cached. A separate house-lights setter scales the directional light
 * against the intensity it had at Start.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class BattleArena : Singleton<BattleArena>
{
	[FormerlySerializedAs("HouseLights")]
	public Light DirectionalLight;
	[FormerlySerializedAs("ThemeLight")]
	public Light PointLight;
	public EnvironmentTheme DefaultTheme;
	public EnvironmentTheme OverrideTheme;
	[Range(0, 1)]
	public float OverrideThemeStrength;

	protected override bool Persistent => false;


	// Start is called before the first frame update
	void Start()
	{
		// Captured once, so later calls to SetHouseLightsIntensity scale against the starting
		// intensity and not against a value already scaled.
		DefaultHouseLightsIntensity = DirectionalLight.intensity;
	}

	// Update is called once per frame
	void Update()
	{
		if (DefaultTheme)
		{
			// Mathf.Lerp and Color.Lerp clamp t to 0–1. At 60 fps t is about 0.167, so each frame
			// closes a sixth of the remaining gap, and any frame longer than 0.1 s snaps straight
			// to the target.
			float lerpAmount = Time.deltaTime * 10f;
			if (!Application.isPlaying)
			{
				// Outside play mode the values jump straight to the default theme, so edits in the
				// editor show at once.
				lerpAmount = 1;
			}

			if (PointLight)
			{
				if (OverrideTheme)
				{
					// The override path sets values directly, without easing. For example, default
					// intensity 1, override 3 and strength 0.25 give 1.5, and strength 0 gives the
					// pure default.
					PointLight.intensity = Mathf.Lerp(DefaultTheme.PointLightIntensity, OverrideTheme.PointLightIntensity, OverrideThemeStrength);
					PointLight.color = Color.Lerp(DefaultTheme.PointLightColor, OverrideTheme.PointLightColor, OverrideThemeStrength);
				}
				else
				{
					PointLight.intensity = Mathf.Lerp(PointLight.intensity, DefaultTheme.PointLightIntensity, lerpAmount);
					PointLight.color = Color.Lerp(PointLight.color, DefaultTheme.PointLightColor, lerpAmount);
				}
			}

			if (DirectionalLight)
			{
				// The directional light follows the override only when the override theme opts in.
				// Otherwise it keeps easing toward the default even while an override is active.
				if (OverrideTheme && OverrideTheme.OverrideDirectionalLight)
				{
					DirectionalLight.intensity = Mathf.Lerp(DefaultTheme.DirectionalLightIntensity, OverrideTheme.DirectionalLightIntensity, OverrideThemeStrength);
					DirectionalLight.color = Color.Lerp(DefaultTheme.DirectionalLightColor, OverrideTheme.DirectionalLightColor, OverrideThemeStrength);
				}
				else
				{
					DirectionalLight.intensity = Mathf.Lerp(DirectionalLight.intensity, DefaultTheme.DirectionalLightIntensity, lerpAmount);
					DirectionalLight.color = Color.Lerp(DirectionalLight.color, DefaultTheme.DirectionalLightColor, lerpAmount);
				}
			}

			if (Cam)
			{
				if (OverrideTheme && OverrideTheme.OverrideFog)
				{
					if (fastFog)
					{
						fastFog.fogColor = Color.Lerp(DefaultTheme.FastFogColor, OverrideTheme.FastFogColor, OverrideThemeStrength);
						fastFog.startDist = Mathf.Lerp(DefaultTheme.FastFogStartDist, OverrideTheme.FastFogStartDist, OverrideThemeStrength);
						fastFog.endDist = Mathf.Lerp(DefaultTheme.FastFogEndDist, OverrideTheme.FastFogEndDist, OverrideThemeStrength);

						if (fastFog.enabled)
						{
							// If both fog components are enabled, the global fog block below
							// writes the background colour later and wins.
							Cam.backgroundColor = Color.Lerp(DefaultTheme.FastFogBackgroundColor, OverrideTheme.FastFogBackgroundColor, OverrideThemeStrength);
						}
					}

					if (globalFog)
					{
						globalFog.globalFogColor = Color.Lerp(DefaultTheme.GlobalFogColor, OverrideTheme.GlobalFogColor, OverrideThemeStrength);
						globalFog.startDistance = Mathf.Lerp(DefaultTheme.GlobalFogStartDistance, OverrideTheme.GlobalFogStartDistance, OverrideThemeStrength);
						globalFog.globalDensity = Mathf.Lerp(DefaultTheme.GlobalFogDensity, OverrideTheme.GlobalFogDensity, OverrideThemeStrength);
						globalFog.heightScale = Mathf.Lerp(DefaultTheme.GlobalFogHeightScale, OverrideTheme.GlobalFogHeightScale, OverrideThemeStrength);
						globalFog.height = Mathf.Lerp(DefaultTheme.GlobalFogHeight, OverrideTheme.GlobalFogHeight, OverrideThemeStrength);

						if (globalFog.enabled)
						{
							Cam.backgroundColor = Color.Lerp(DefaultTheme.GlobalFogBackgroundColor, OverrideTheme.GlobalFogBackgroundColor, OverrideThemeStrength);
						}
					}
				}
				else
				{
					if (fastFog)
					{
						fastFog.fogColor = Color.Lerp(fastFog.fogColor, DefaultTheme.FastFogColor, lerpAmount);
						fastFog.startDist = Mathf.Lerp(fastFog.startDist, DefaultTheme.FastFogStartDist, lerpAmount);
						fastFog.endDist = Mathf.Lerp(fastFog.endDist, DefaultTheme.FastFogEndDist, lerpAmount);

						if (fastFog.enabled)
						{
							Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.FastFogBackgroundColor, lerpAmount);
						}
					}

					if (globalFog)
					{
						globalFog.globalFogColor = Color.Lerp(globalFog.globalFogColor, DefaultTheme.GlobalFogColor, lerpAmount);
						globalFog.startDistance = Mathf.Lerp(globalFog.startDistance, DefaultTheme.GlobalFogStartDistance, lerpAmount);
						globalFog.globalDensity = Mathf.Lerp(globalFog.globalDensity, DefaultTheme.GlobalFogDensity, lerpAmount);
						globalFog.heightScale = Mathf.Lerp(globalFog.heightScale, DefaultTheme.GlobalFogHeightScale, lerpAmount);
						globalFog.height = Mathf.Lerp(globalFog.height, DefaultTheme.GlobalFogHeight, lerpAmount);

						if (globalFog.enabled)
						{
							Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.GlobalFogBackgroundColor, lerpAmount);
						}
					}
				}
			}
		}
	}

	public void SetThemeOverride(EnvironmentTheme theme)
	{
		OverrideTheme = theme;
	}

	public void SetThemeOverrideStrength(float amount)
	{
		// Out-of-range input is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
		OverrideThemeStrength = Mathf.Clamp01(amount);
	}

	private float DefaultHouseLightsIntensity;
	private float HouseLightsIntensity;

	public void SetHouseLightsIntensity(float amount)
	{
		// For example, a starting intensity of 2 and an amount of 0.5 give 1. While DefaultTheme
		// is set, Update writes this light's intensity every frame, so the value is then eased
		// back toward the theme.
		DirectionalLight.intensity = DefaultHouseLightsIntensity * amount;
	}



	private Camera Cam
	{
		get
		{
			// Returns null when no Game instance exists, which makes Update skip all of the fog
			// work.
			if (Game.Instance)
			{
				return Game.Instance.MainCamera;
			}

			return null;
		}
	}

	private FastFog _fastFog = null;

	private FastFog fastFog
	{
		get
		{
			// If the camera has no FastFog, GetComponent yields null and the lookup repeats on
			// every access. Unity's null check also treats a destroyed component as null, so it is
			// fetched again.
			if (_fastFog == null && Cam)
			{
				_fastFog = Cam.GetComponent<FastFog>();
			}
			return _fastFog;
		}
	}

	private GlobalFog _globalFog = null;

	private GlobalFog globalFog
	{
		get
		{
			if (_globalFog == null && Cam)
			{
				_globalFog = Cam.GetComponent<GlobalFog>();
			}
			return _globalFog;
		}
	}

}
