/// <summary>
/// Adds one charge each time HitTaken is called, and reports no duration tag.
/// </summary>
public class AttackedCharge : Charge
{
	public void HitTaken()
	{
		AddCharge(1f);
	}

	public override string GetDurationTag()
	{
		return string.Empty;
	}
}
