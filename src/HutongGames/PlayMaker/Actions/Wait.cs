/*
 * PlayMaker action that keeps a state from finishing until the given time has passed, then
 * finishes and sends finishEvent if one is set.
 */
using UnityEngine;
namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.StateMachine)]
	[Tooltip("Delays a State from finishing by the specified time. " +
			 "NOTE: Other actions continue, but FINISHED can't happen before Time.")]
	public class Wait : FsmStateAction
	{
		[RequiredField]
		public FsmFloat time;
		
		public FsmEvent finishEvent;

		public bool realTime;

		private float startTime;
		private float timer;

		public override void Reset()
		{
			time = 1f;
			finishEvent = null;
			realTime = false;
		}

		public override void OnEnter()
		{
			// A zero or negative time fires the event and finishes at once, without starting the
			// timer.
			if (time.Value <= 0f)
			{
				Fsm.Event(finishEvent);
				Finish();
				return;
			}
			
			startTime = FsmTime.RealtimeSinceStartup;
			timer = 0f;
		}

		public override void OnUpdate()
		{
			if (realTime)
			{
				timer = FsmTime.RealtimeSinceStartup - startTime;
			}
			else
			{
				// Scaled time accumulates, so with time 1 and deltaTime 0.25 the action finishes
				// on the fourth update. realTime instead measures wall-clock time since entry.
				timer += Time.deltaTime;
			}
			
			if (timer >= time.Value)
			{
				Finish();
			
				if (finishEvent != null)
				{
					Fsm.Event(finishEvent);
				}
			}
		}

	}
}
