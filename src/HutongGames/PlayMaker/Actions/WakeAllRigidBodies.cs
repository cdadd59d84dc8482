/*
 * PlayMaker action that finds every active Rigidbody in the scene and wakes it on entry, and again
 * each frame when everyFrame is set.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Physics)]
	[Tooltip("Rigid bodies start sleeping when they come to rest. " +
			 "This action wakes up all rigid bodies in the scene. " +
			 "E.g., if you Set Gravity and want objects at rest to respond.")]
	public class WakeAllRigidBodies : FsmStateAction
	{
		public bool everyFrame;

		private Rigidbody[] bodies;

		public override void Reset()
		{
			everyFrame = false;
		}

		public override void OnEnter()
		{
			bodies = Object.FindObjectsOfType(typeof(Rigidbody)) as Rigidbody[];
			
			DoWakeAll();
			
			if (!everyFrame)
			{
				Finish();
			}
		}

		public override void OnUpdate()
		{
			DoWakeAll();
		}
		
		void DoWakeAll()
		{
			// Querying on every call picks up bodies created since the last call. The "as" cast
			// yields null instead of throwing, which the check below handles.
			bodies = Object.FindObjectsOfType(typeof(Rigidbody)) as Rigidbody[];
			
			if (bodies != null)
			{
				foreach (Rigidbody body in bodies)
				{
					body.WakeUp();
				}
			}
		}
	}
}
