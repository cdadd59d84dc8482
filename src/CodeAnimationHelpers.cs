using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

//This class helps standardise communication between the code and the animator, as to how the animation has to be played
//And also various parameters which we cannot control via animation events e.g. faster than 60 fps movement
//Note: I've tried to keep inspector editing here quite friendly, in favours of exposing fields in the animator

//Time must always go from 0 -> 1 on the x axis, and 0 -> 1 on the y axis

public class CodeAnimationHelpers : MonoBehaviour
{

	[System.Serializable]
	public class AnimationShareGroup
	{
		public List<string> characters;
		public override string ToString() {
			string str = string.Empty;
			if (characters != null)
			{
				for (int i = 0; i < characters.Count; i++)
				{
					if (str != string.Empty)
						str += ", ";
					str += characters[i];
				}
			}
			return str;
		}

		/// <summary>
		/// Substring match ignoring case: a character name containing any listed entry belongs to
		/// the group.
		/// </summary>
		public bool Contains(string character) {
			for (int i = 0; i < characters.Count; i++)
			{
				if (character.ToLower().Contains(characters[i].ToLower()))
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Each curve runs from 0 to 1 on both axes, as the file header requires.
	/// </summary>
	[Group("MonoRail")]
	public AnimationCurve monorailDeathSide;
	[Group("MonoRail")]
	public AnimationCurve monorailDeathBack;
	[Group("MonoRail")]
	public AnimationCurve monorailDeathDown;

	[Group("Abduction")]
	public AnimationCurve abductionUpwardMovement;
	[Group("Abduction")]
	public AnimationCurve abductionDownwardMovement;
	[Group("Abduction")]
	public AnimationCurve abductionDownwardScaleVertical;
	[Group("Abduction")]
	public AnimationCurve abductionDownwardScaleHorizontal;

	[Group("Abduction")]
	public float abductionUpwardTime;
	[Group("Abduction")]
	public float abductionDownwardTime;


	public float CameraRotationScaleForEnemies;


    public List<AnimationShareGroup> shareGroups;

	public bool KnowsHowToDealWith(string character)
	{
		foreach (var g in shareGroups)
		{
			if (g.Contains(character))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Only the first group containing char1 is checked, so a later group holding both is ignored.
	/// </summary>
	public bool CanShareAnims(string char1, string char2) {
		foreach (var g in shareGroups) {
			if (g.Contains(char1))
			{
				return g.Contains(char2);
			}
		}
		return false;
	}
}
