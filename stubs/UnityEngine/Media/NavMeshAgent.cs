// Stand-in for UnityEngine.AI's NavMeshAgent (engine not available here): no navigation mesh; the destination reads back.
namespace UnityEngine.AI
{
	public class NavMeshAgent : Behaviour
	{
		public bool isOnNavMesh { get; set; } = true;
		public Vector3 destination { get; set; }

		public bool SetDestination(Vector3 target)
		{
			if (!isOnNavMesh) return false;
			destination = target;
			return true;
		}
	}
}
