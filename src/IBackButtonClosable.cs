// A screen or pop-up that the device back key can close (see ButtonInputManager).
public interface IBackButtonClosable
{
	void Close();
}
