/// <summary>
/// A button or list proxy that stands for one feeder.
/// </summary>
public interface ICardFeederButton
{
}
