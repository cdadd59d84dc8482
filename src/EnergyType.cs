/// <summary>
/// What an energy offer refills: campaign keys (stamina) or arena keys.
/// </summary>
public enum EnergyType
{
	CampaignKey,
	ArenaKey
}
