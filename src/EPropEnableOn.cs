// When an action's prop is enabled: by an animation event, or on entering charging or performing.
public enum EPropEnableOn
{
	Event,
	Charging,
	PerformingAction
}
