/*
 * Onboarding step that completes itself and destroys its object on the first Update in which any
 * dungeon in dungeonsThatWillCompleteThis is open at NORMAL difficulty; until then
 * CanChooseDungeon is required.
 */
using System.Collections.Generic;

namespace Onboarding
{
	public class SkipDungeonList : OnboardingStep
	{
		public List<Dungeon> dungeonsThatWillCompleteThis;

		public override bool SendEvent(string e)
		{
			return false;
		}

		protected override void Update()
		{
			base.Update();
			bool anyDungeonOpen = false;
			// The loop stops at the first open dungeon, and an empty list never completes the
			// step.
			for (int i = 0; i < dungeonsThatWillCompleteThis.Count; i++)
			{
				Dungeon d = dungeonsThatWillCompleteThis[i];
				if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(d, DungeonBase.EDungeonDifficulty.NORMAL))
				{
					anyDungeonOpen = true;
					break;
				}
			}
			if (anyDungeonOpen)
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "CanChooseDungeon")
			{
				return true;
			}
			return false;
		}
	}
}
