/// <summary>
/// Small maths helpers.
/// </summary>
public static class APPUtils
{
	/// <summary>
	/// Maps value linearly from [inMin, inMax] to [outMin, outMax]; an empty input range gives
	/// outMin.
	/// </summary>
	public static float LMap(float value, float inMin, float inMax, float outMin, float outMax)
	{
		if (inMax == inMin)
		{
			return outMin;
		}
		return outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
	}
}
