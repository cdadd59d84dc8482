// Stand-in for UnityEngine's Random (engine not available here): one seedable generator for the whole game.
namespace UnityEngine
{
	public static class Random
	{
		static System.Random rng = new System.Random();

		public static void InitState(int seed) { rng = new System.Random(seed); }

		public static float value => (float)rng.NextDouble();

		// The float range includes max; the int range excludes it (and returns min when max <= min).
		public static float Range(float min, float max) => min + (float)(rng.NextDouble() * (max - min));
		public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
		public static float RandomRange(float min, float max) => Range(min, max);
	}
}
