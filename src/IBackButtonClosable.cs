/// <summary>
/// A screen or pop-up that the device back key can close (see ButtonInputManager).
/// </summary>
public interface IBackButtonClosable
{
	void Close();
}
