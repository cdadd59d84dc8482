/*
 * Onboarding step that keeps card selling locked until the player reaches sellCardsFameLevel or
 * every quest in equipCardsQuests is completed. Update checks both conditions each frame, then
 * completes the step and destroys its object. SendEvent refuses all events, and while the step is
 * active only CanSellCards is required.
 */
using System.Collections.Generic;

namespace Onboarding
{
	public class SellCardsLocked : OnboardingStep
	{
		public List<Quest> equipCardsQuests;

		public int sellCardsFameLevel;

		public override bool SendEvent(string e)
		{
			return false;
		}

		protected override void Update()
		{
			bool shouldComplete = false;
			if (Singleton<Session>.Instance.Player.FameLevel >= sellCardsFameLevel)
			{
				shouldComplete = true;
			}
			bool allQuestsCompleted = true;
			// With an empty quest list allQuestsCompleted stays true, so the step completes on its first
			// Update.
			for (int i = 0; i < equipCardsQuests.Count; i++)
			{
				if (!SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(equipCardsQuests[i].Id))
				{
					allQuestsCompleted = false;
				}
			}
			if (allQuestsCompleted)
			{
				shouldComplete = true;
			}
			// Either condition on its own is enough.
			if (shouldComplete)
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
			base.Update();
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "CanSellCards")
			{
				return true;
			}
			return false;
		}
	}
}
