// A button or list proxy that stands for one feeder.
public interface ICardFeederButton
{
}
