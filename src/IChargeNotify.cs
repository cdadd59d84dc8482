/// <summary>
/// Told by a Charge each time charge is added to it.
/// </summary>
public interface IChargeNotify
{
	void OnChargeAdded(Charge charge_component, bool effective);
}
