// Who speaks an onboarding message or conversation line; the value indexes OnboardingManager.Narrators.
public enum ENarrator
{
	Guide,
}
