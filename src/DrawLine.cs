/*
 * Draws a two-point line from startPos to the destination, or to targetPos, once in Start; later
 * movement is not followed.
 */
using UnityEngine;

public class DrawLine : LineDrawerBase
{
    private LineRenderer lineRenderer;
	public float startWidth = 0.5f;
	public float endWidth = 0.5f;

	void Start ()
	{
		Vector3 pos = destination != null ? destination.position : this.targetPos;
        lineRenderer = GetComponent<LineRenderer>();
        lineRenderer.SetPosition(0, this.startPos);
        lineRenderer.SetPosition(1, pos);

		lineRenderer.SetWidth(startWidth, endWidth);
	}
}
