/*
 * Shared line endpoints; subclasses prefer destination over targetPos.
 */
using UnityEngine;

public class LineDrawerBase : MonoBehaviour
{
	public Vector3 startPos;
	public Transform destination;
	public Vector3 targetPos;
}
