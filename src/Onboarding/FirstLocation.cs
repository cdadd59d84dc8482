/*
 * Completes itself when a dungeon finishes and the configured dungeon sequence is among
 * DungeonManager's open sequences.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Onboarding
{
	public class FirstLocation : OnboardingStep, IDisableMapItems
	{
		[JsonProperty]
		[JsonConverter(typeof(ConfigResourceConverter))]
		public DungeonSequence dungeonSequence;

		public override bool SendEvent(string e)
		{
			if (e == "OnDungeonComplete")
			{
				// Matches the sequence by Id. "OnDungeonComplete" returns true whether or not the
				// sequence is open, and every other event returns false.
				if (SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(delegate (DungeonSequence x) { return x.Id == dungeonSequence.Id; }) != null)
				{
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					Destroy(gameObject);
				}
				return true;
			}

			return false;
		}

		protected override void Update()
		{
			base.Update();
		}

		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}
	}
}
