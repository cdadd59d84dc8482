/// <summary>
/// Marks what a card button can show as a feeder: a card or a feeder card.
/// </summary>
public interface ICardFeeder
{
}
