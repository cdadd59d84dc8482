/*
 * Runs each frame on a timeline track bound to a Light: it caches the light's own settings when
 * first bound, sums every clip's color, intensity, bounce intensity and range scaled by its input
 * weight, and fills the remaining weight with the cached defaults.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// Mixer of a LightControlTrack: blends the clips' light settings by weight onto the bound Light.
/// </summary>
public class LightControlMixerBehaviour : PlayableBehaviour
{
	private Light boundLight;
	private Color defaultColor;
	private float defaultIntensity;
	private float defaultBounceIntensity;
	private float defaultRange;

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		Light trackBinding = playerData as Light;
		if (!trackBinding)
			return;

		// Defaults are captured only when the binding changes, so they hold the light's values
		// from before this track first wrote to it.
		if (boundLight != trackBinding)
		{
			boundLight = trackBinding;
			defaultColor = trackBinding.color;
			defaultIntensity = trackBinding.intensity;
			defaultBounceIntensity = trackBinding.bounceIntensity;
			defaultRange = trackBinding.range;
		}

		Color color = Color.clear;
		float intensity = 0f, bounceIntensity = 0f, range = 0f, totalWeight = 0f;
		int inputCount = playable.GetInputCount();
		for (int i = 0; i < inputCount; i++)
		{
			float inputWeight = playable.GetInputWeight(i);
			// Inputs are read as LightControlBehaviour playables; a null behaviour is skipped and
			// adds no weight.
			LightControlBehaviour input = ((ScriptPlayable<LightControlBehaviour>)playable.GetInput(i)).GetBehaviour();
			if (input == null)
				continue;

			color += input.color * inputWeight;
			intensity += input.intensity * inputWeight;
			bounceIntensity += input.bounceIntensity * inputWeight;
			range += input.range * inputWeight;
			totalWeight += inputWeight;
		}

		// The remaining weight is clamped to 0..1; e.g. one clip at weight 0.25 with intensity 4
		// over a default of 2 gives 4*0.25 + 2*0.75 = 2.5, and total weights of 1 or more add no
		// default.
		float rest = Mathf.Clamp01(1f - totalWeight);
		trackBinding.color = color + defaultColor * rest;
		trackBinding.intensity = intensity + defaultIntensity * rest;
		trackBinding.bounceIntensity = bounceIntensity + defaultBounceIntensity * rest;
		trackBinding.range = range + defaultRange * rest;
	}
}
