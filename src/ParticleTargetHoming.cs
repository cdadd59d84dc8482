using UnityEngine;

/// <summary>
/// The targeting line's particles: launched from a start point, they travel to the end point.
/// </summary>
public class ParticleTargetHoming : MonoBehaviour
{
	public float Speed = 10.0f;

	private Vector3 Target;
	private bool Launched;

	public void Launch(Vector3 start, Vector3 end)
	{
		transform.position = start;
		Target = end;
		Launched = true;
	}

	private void Update()
	{
		if (Launched)
		{
			transform.position = Vector3.MoveTowards(transform.position, Target, Speed * Time.deltaTime);
			Launched = transform.position != Target;
		}
	}
}
