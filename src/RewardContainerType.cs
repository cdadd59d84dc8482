// Which prize field of a RewardContainer is in use.
public enum RewardContainerType
{
	Reward,
	Card,
	OnDemandCard,
	FeederCard,
	RandomRewardSet,
	Wildcard
}
