/*
 * Output is fixed for a given seed. The constructor draws one random gradient per lattice point
 * and shuffles a lookup table. Noise1D blends the two gradients on either side of x, and
 * FractalNoise1D sums several octaves of it.
 */
using System;

/// <summary>
/// Seeded one-dimensional gradient (Perlin) noise, summed over octaves for camera shake.
/// </summary>
public class PerlinNoise
{
	private readonly int[] permutation = new int[512];
	private readonly float[] gradients = new float[256];

	public PerlinNoise(int seed)
	{
		Random random = new Random(seed);
		int[] p = new int[256];
		for (int i = 0; i < 256; i++)
		{
			p[i] = i;
			gradients[i] = (float)(random.NextDouble() * 2.0 - 1.0);
		}
		// Fisher-Yates shuffle of 0 to 255 using the seeded generator.
		for (int i = 255; i > 0; i--)
		{
			int j = random.Next(i + 1);
			int t = p[i]; p[i] = p[j]; p[j] = t;
		}
		for (int i = 0; i < 512; i++)
			permutation[i] = p[i & 255];
	}

	public float Noise1D(float x)
	{
		// Floor keeps negative x correct: -0.5 gives cell -1 and t 0.5, and -1 & 255 is 255.
		int cell = (int)Math.Floor(x);
		float t = x - cell;
		float g0 = gradients[permutation[cell & 255]] * t;
		float g1 = gradients[permutation[(cell + 1) & 255]] * (t - 1f);
		// Quintic fade 6t^5 - 15t^4 + 10t^3. At x = 2.25, t is 0.25 and fade is about 0.1035. The
		// noise is 0 at every integer x.
		float fade = t * t * t * (t * (t * 6f - 15f) + 10f);
		return (g0 + (g1 - g0) * fade) * 2f;
	}

	public float FractalNoise1D(float x, int octaves, float frequency, float amplitude)
	{
		float sum = 0f;
		for (int i = 0; i < octaves; i++)
		{
			sum += Noise1D(x * frequency) * amplitude;
			frequency *= 2f;
			amplitude *= 0.5f;
		}
		return sum;
	}
}
