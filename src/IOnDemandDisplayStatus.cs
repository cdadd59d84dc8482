/// <summary>
/// A UI element whose on-demand graphics may still be loading; callers hide it until it is ready.
/// </summary>
public interface IOnDemandDisplayStatus
{
	bool isReadyToDisplay { get; }
}
