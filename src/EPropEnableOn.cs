/// <summary>
/// When an action's prop is enabled: by an animation event, or on entering the action's
/// charging or performing state.
/// </summary>
public enum EPropEnableOn
{
	Event,
	Charging,
	PerformingAction
}
