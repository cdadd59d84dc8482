/*
 * PlayMaker action that turns a direction variable toward a target on each frame while the state
 * runs; it never calls Finish.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Vector3)]
	[Tooltip("Rotates a Vector3 direction from Current towards Target.")]
	public class Vector3RotateTowards : FsmStateAction
	{
		[RequiredField]
		public FsmVector3 currentDirection;
		
		[RequiredField]
		public FsmVector3 targetDirection;
		
		[RequiredField]
		[Tooltip("Rotation speed in degrees per second")]
		public FsmFloat rotateSpeed;
		
		[RequiredField]
		[Tooltip("Max Magnitude per second")]
		public FsmFloat maxMagnitude;
	
		public override void Reset()
		{
			currentDirection = new FsmVector3 { UseVariable = true };
			targetDirection = new FsmVector3 { UseVariable = true };
			rotateSpeed = 360f;
            maxMagnitude = 1f;
		}
		
		public override void OnUpdate()
		{
			// Degrees per second become radians for this frame: 360 at deltaTime 0.02 gives 7.2
			// degrees, about 0.126 radians. maxMagnitude is passed as the per-call limit on change
			// in length.
			currentDirection.Value = Vector3.RotateTowards(currentDirection.Value, targetDirection.Value, rotateSpeed.Value * Mathf.Deg2Rad *  Time.deltaTime, maxMagnitude.Value);
        }
	}
}
