// A map location with a path leading to it that can be revealed or hidden.
public interface IPathedLocation
{
	void ShowPath(float time);
	void HidePath();
}
