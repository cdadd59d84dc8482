/// <summary>
/// How a status effect ends when terminated: charge filled, removed at once, or termination text
/// only.
/// </summary>
public enum EStatusEffectDestroyMode
{
	Terminate,
	FillCharge,
	Remove
}
