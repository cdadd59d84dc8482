/*
 * Timeline clip that sends a bound NavMeshAgent toward a scene Transform.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Playables;
using UnityEngine.Timeline;

/*
*  timeline movements.
*
*
*  will not support rotation 
*/
[Serializable]
public class NavMeshAgentControlClip : PlayableAsset, ITimelineClipAsset
{
	public ExposedReference<Transform> destination;

	[HideInInspector]
	public NavMeshAgentControlBehaviour template = new NavMeshAgentControlBehaviour();

	public ClipCaps clipCaps
	{
		get { return ClipCaps.None; }
	}

	public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
	{
		var playable = ScriptPlayable<NavMeshAgentControlBehaviour>.Create(graph, template);
		NavMeshAgentControlBehaviour clone = playable.GetBehaviour();

		// Resolves the exposed reference through the graph's resolver into the clone, so each
		// playable holds the scene Transform itself.
		clone.destination = destination.Resolve(graph.GetResolver());
		
		return playable;
	}
}
