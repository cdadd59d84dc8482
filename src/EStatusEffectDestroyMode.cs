/// <summary>
/// How a status effect ends when terminated: its charge is filled, it is removed at once, or it
/// only shows the termination text.
/// </summary>
public enum EStatusEffectDestroyMode
{
	Terminate,
	FillCharge,
	Remove
}
