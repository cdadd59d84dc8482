/*
 * Each frame, adds every clip's colour scaled by its weight and fills the remaining weight with
 * the Image's colour captured when it was first bound, so with no active clip the Image returns to
 * that colour.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

/// <summary>
/// Mixer of a ScreenFaderTrack: blends the clips' colours by weight onto the bound Image.
/// </summary>
public class ScreenFaderMixerBehaviour : PlayableBehaviour
{
	private Image boundImage;
	private Color defaultColor;

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		Image trackBinding = playerData as Image;
		if (!trackBinding)
			return;

		// The default colour is captured only when the binding changes, never on later frames.
		if (boundImage != trackBinding)
		{
			boundImage = trackBinding;
			defaultColor = trackBinding.color;
		}

		Color color = Color.clear;
		float totalWeight = 0f;
		int inputCount = playable.GetInputCount();
		for (int i = 0; i < inputCount; i++)
		{
			float inputWeight = playable.GetInputWeight(i);
			ScreenFaderBehaviour input = ((ScriptPlayable<ScreenFaderBehaviour>)playable.GetInput(i)).GetBehaviour();
			if (input == null)
				continue;

			color += input.color * inputWeight;
			totalWeight += inputWeight;
		}

		// For example, a clip at weight 0.3 contributes 30% of its colour and the default fills
		// the other 0.7; weights above 1 leave no default.
		trackBinding.color = color + defaultColor * Mathf.Clamp01(1f - totalWeight);
	}
}
