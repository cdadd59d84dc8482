/// <summary>
/// When an action's prop is enabled: by an animation event, or on entering charging or performing.
/// </summary>
public enum EPropEnableOn
{
	Event,
	Charging,
	PerformingAction
}
