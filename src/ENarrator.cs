/// <summary>
/// Who speaks an onboarding message or conversation line; the value indexes
/// OnboardingManager.Narrators.
/// </summary>
public enum ENarrator
{
	Guide,
}
