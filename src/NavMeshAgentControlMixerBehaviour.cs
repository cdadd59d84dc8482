/*
 * Sends each clip's destination to the bound NavMeshAgent once, when that clip's weight first
 * exceeds one half; the agent then paths there on its own.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.AI;
using UnityEngine.Timeline;

public class NavMeshAgentControlMixerBehaviour : PlayableBehaviour
{
	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		NavMeshAgent trackBinding = playerData as NavMeshAgent;

		if (!trackBinding)
			return;

		int inputCount = playable.GetInputCount ();

		for (int i = 0; i < inputCount; i++)
		{
			float inputWeight = playable.GetInputWeight (i);
			ScriptPlayable<NavMeshAgentControlBehaviour> inputPlayable = (ScriptPlayable<NavMeshAgentControlBehaviour>)playable.GetInput(i);

			NavMeshAgentControlBehaviour input = inputPlayable.GetBehaviour ();

			// While the agent is off the NavMesh the flag stays false, so the call is retried on
			// later frames.
			if ( ( inputWeight > 0.5f ) && ( input.destinationSet == false ) && input.destination )
			{
				if ( !trackBinding.isOnNavMesh )
					continue;

				trackBinding.SetDestination( input.destination.position );
				input.destinationSet = true;
			}
		}
	}
}
