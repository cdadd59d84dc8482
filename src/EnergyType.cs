// What an energy offer refills: campaign keys (stamina) or arena keys.
public enum EnergyType
{
	CampaignKey,
	ArenaKey
}
