/*
 * Destination for one clip; destinationSet is cleared at each graph start, so a replayed timeline
 * sends the destination again.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

[Serializable]
public class NavMeshAgentControlBehaviour : PlayableBehaviour
{
	public Transform destination;

	public bool destinationSet = false;

	public override void OnGraphStart(Playable playable)
	{
		destinationSet = false;
	}
}
