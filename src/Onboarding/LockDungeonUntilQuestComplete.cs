/*
 * Blocks entry to DungeonToLock until QuestToComplete is done. CanEnterDungeon refuses only that
 * dungeon, and only while the quest is neither in CompletedQuests nor an active quest flagged
 * Complete. Finding either of those sends Deactivate to SM. SendEvent repeats the check on
 * QuestComplete, and entering Active repeats it for a quest finished earlier.
 */
using System;
using System.Linq;
namespace Onboarding
{
	public class LockDungeonUntilQuestComplete : OnboardingStep, IPreventDungeonEntry
	{
		public Dungeon DungeonToLock;

		public Quest QuestToComplete;

		public override bool SendEvent(string e)
		{
			if (e == "QuestComplete" && SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(QuestToComplete.Id))
			{
				SM.SendEvent("Deactivate");
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public bool CanEnterDungeon(DungeonBase d)
		{
			if (SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(QuestToComplete.Id))
			{
				SM.SendEvent("Deactivate");
				return true;
			}
			Quest quest = SingletonConfig<QuestManager>.Instance.ActiveQuests.Find((Quest x) => x.Id == QuestToComplete.Id);
			// An active quest that is already Complete unlocks the dungeon, even before it reaches
			// CompletedQuests.
			if (quest && quest.Complete)
			{
				SM.SendEvent("Deactivate");
				return true;
			}
			if (d.Id == DungeonToLock.Id)
			{
				return false;
			}
			return true;
		}

		public void ShowMessage()
		{
			// Removes any current UI first, so repeated calls leave only one message on screen.
			DestroyUIElement();
			CreateMessageUI(0, DismissMessage);
		}

		public void DismissMessage()
		{
			DestroyUIElement();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Active")
			{
				if (SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(QuestToComplete.Id))
				{
					SM.SendEvent("Deactivate");
				}
			}
			else if (change.To == "Finished")
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
