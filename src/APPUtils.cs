// Small maths helpers.
public static class APPUtils
{
	// Maps value linearly from [inMin, inMax] to [outMin, outMax]; an empty input range gives outMin.
	public static float LMap(float value, float inMin, float inMax, float outMin, float outMax)
	{
		if (inMax == inMin)
		{
			return outMin;
		}
		return outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
	}
}
