/// <summary>
/// Which prize field of a RewardContainer is in use.
/// </summary>
public enum RewardContainerType
{
	Reward,
	Card,
	OnDemandCard,
	FeederCard,
	RandomRewardSet,
	Wildcard
}
