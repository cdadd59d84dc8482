/*
 * Draws a jagged lightning bolt on a LineRenderer from startPos to the destination transform, or
 * to targetPos when no destination is set. The straight path is split into equal steps, and each
 * of the three middle points is pushed off it by a random amount on every axis. Start also sets
 * the width. Update re-reads the end point and picks new offsets every frame, so the bolt flickers
 * and follows a moving destination.
 */
using UnityEngine;

public class DrawLightning : LineDrawerBase
{
	private LineRenderer lineRenderer;
    private float incrementX;
	private float incrementY;
	private float incrementZ;
	/// <summary>
	/// The code below always writes three middle points at indices 1 to 3, and puts the end at
	/// index numInbetweens + 1, which is 4.
	/// </summary>
	private int numInbetweens = 3;

	/// <summary>
	/// Largest random offset on each axis. At 0 the bolt is a straight line of evenly spaced
	/// points.
	/// </summary>
	public float randomScale = 1;
	public float startWidth = 0.95f;
	

	void Start ()
	{
		Vector3 pos = destination != null ? destination.position : this.targetPos;
		lineRenderer = GetComponent<LineRenderer>();
		// Step per axis from start to end. With startPos (0,0,0) and end (8,0,0) the x step is 2,
		// so the middle points sit near x = 2, 4 and 6 before jitter.
		incrementX = (pos.x - this.startPos.x) / (numInbetweens + 1);
		incrementY = (pos.y - this.startPos.y) / (numInbetweens + 1);
		incrementZ = (pos.z - this.startPos.z) / (numInbetweens + 1);

        // Middle point i is startPos plus i steps, plus an independent random value in
        // [-randomScale, randomScale] on each axis.
        Vector3 start = new Vector3(Random.Range(this.startPos.x + incrementX - randomScale, this.startPos.x + incrementX + randomScale),
										Random.Range(this.startPos.y + incrementY - randomScale, this.startPos.y + incrementY + randomScale),
										Random.Range(this.startPos.z + incrementZ - randomScale, this.startPos.z + incrementZ + randomScale));
        Vector3 start2 = new Vector3(Random.Range(this.startPos.x + (incrementX * 2) - randomScale, this.startPos.x + (incrementX * 2) + randomScale),
										Random.Range(this.startPos.y + (incrementY * 2) - randomScale, this.startPos.y + (incrementY * 2) + randomScale),
										Random.Range(this.startPos.z + (incrementZ * 2) - randomScale, this.startPos.z + (incrementZ * 2) + randomScale));
        Vector3 start3 = new Vector3(Random.Range(this.startPos.x + (incrementX * 3) - randomScale, this.startPos.x + (incrementX * 3) + randomScale),
										Random.Range(this.startPos.y + (incrementY * 3) - randomScale, this.startPos.y + (incrementY * 3) + randomScale),
										Random.Range(this.startPos.z + (incrementZ * 3) - randomScale, this.startPos.z + (incrementZ * 3) + randomScale));
       

        // The two ends are never jittered, so only the inside of the bolt moves.
        lineRenderer.SetPosition(0, startPos);
        lineRenderer.SetPosition(1, start);
        lineRenderer.SetPosition(2, start2);
        lineRenderer.SetPosition(3, start3);
        lineRenderer.SetPosition(numInbetweens + 1, pos);

        // The width is set only here; Update leaves it alone.
        lineRenderer.SetWidth(startWidth, startWidth);


	}

	void Update ()
	{
		// Repeats the Start calculation every frame, with fresh random offsets and the current
		// destination position.
		Vector3 pos = destination != null ? destination.position : this.targetPos;
		
		incrementX = (pos.x - this.startPos.x) / (numInbetweens + 1);
		incrementY = (pos.y - this.startPos.y) / (numInbetweens + 1);
		incrementZ = (pos.z - this.startPos.z) / (numInbetweens + 1);

        Vector3 start = new Vector3(Random.Range(this.startPos.x + incrementX - randomScale, this.startPos.x + incrementX + randomScale),
									Random.Range(this.startPos.y + incrementY - randomScale, this.startPos.y + incrementY + randomScale),
									Random.Range(this.startPos.z + incrementZ - randomScale, this.startPos.z + incrementZ + randomScale));
        Vector3 start2 = new Vector3(Random.Range(this.startPos.x + (incrementX * 2) - randomScale, this.startPos.x + (incrementX * 2) + randomScale),
									Random.Range(this.startPos.y + (incrementY * 2) - randomScale, this.startPos.y + (incrementY * 2) + randomScale),
									Random.Range(this.startPos.z + (incrementZ * 2) - randomScale, this.startPos.z + (incrementZ * 2) + randomScale));
        Vector3 start3 = new Vector3(Random.Range(this.startPos.x + (incrementX * 3) - randomScale, this.startPos.x + (incrementX * 3) + randomScale),
									Random.Range(this.startPos.y + (incrementY * 3) - randomScale, this.startPos.y + (incrementY * 3) + randomScale),
									Random.Range(this.startPos.z + (incrementZ * 3) - randomScale, this.startPos.z + (incrementZ * 3) + randomScale));

        lineRenderer.SetPosition(0, startPos);
        lineRenderer.SetPosition(1, start);
        lineRenderer.SetPosition(2, start2);
        lineRenderer.SetPosition(3, start3);
        lineRenderer.SetPosition(numInbetweens + 1, pos);
	}
}
