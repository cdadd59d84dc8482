/*
 * Each frame, blends the colour and font size of all clips by weight and fills the remaining
 * weight with the Text's values captured when it was first bound. The shown text is that of the
 * clip with the greatest weight, or the captured text when no clip has a positive weight.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

/// <summary>
/// Mixer of a TextSwitcherTrack: blends colour and size by weight onto the bound Text and shows the
/// strongest clip's text.
/// </summary>
public class TextSwitcherMixerBehaviour : PlayableBehaviour
{
	private Text boundText;
	private Color defaultColor;
	private int defaultFontSize;
	private string defaultText;

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		Text trackBinding = playerData as Text;
		if (!trackBinding)
			return;

		// The defaults are recaptured only when a different Text is bound.
		if (boundText != trackBinding)
		{
			boundText = trackBinding;
			defaultColor = trackBinding.color;
			defaultFontSize = trackBinding.fontSize;
			defaultText = trackBinding.text;
		}

		Color color = Color.clear;
		float fontSize = 0f, totalWeight = 0f, greatestWeight = 0f;
		string text = defaultText;
		int inputCount = playable.GetInputCount();
		for (int i = 0; i < inputCount; i++)
		{
			float inputWeight = playable.GetInputWeight(i);
			TextSwitcherBehaviour input = ((ScriptPlayable<TextSwitcherBehaviour>)playable.GetInput(i)).GetBehaviour();
			if (input == null)
				continue;

			color += input.color * inputWeight;
			fontSize += input.fontSize * inputWeight;
			totalWeight += inputWeight;
			// The strict comparison means that on equal weights the earlier clip's text wins.
			if (inputWeight > greatestWeight)
			{
				greatestWeight = inputWeight;
				text = input.text;
			}
		}

		float rest = Mathf.Clamp01(1f - totalWeight);
		trackBinding.color = color + defaultColor * rest;
		// For example, one clip of size 40 at weight 0.5 over a default of 20 gives 20 + 10 = 30.
		trackBinding.fontSize = Mathf.RoundToInt(fontSize + defaultFontSize * rest);
		trackBinding.text = text;
	}
}
