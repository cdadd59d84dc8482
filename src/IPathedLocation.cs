/// <summary>
/// A map location with a path leading to it that can be revealed or hidden.
/// </summary>
public interface IPathedLocation
{
	void ShowPath(float time);
	void HidePath();
}
