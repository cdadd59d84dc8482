using UnityEngine;

/// <summary>
/// Spins its object around a local axis at a constant speed (degrees per second).
/// </summary>
public class SimpleRotate : MonoBehaviour
{
	public Vector3 Axis = Vector3.up;
	public float Speed = 30f;

	void Update()
	{
		transform.localRotation = transform.localRotation * Quaternion.AngleAxis(Speed * Time.deltaTime, Axis);
	}
}
