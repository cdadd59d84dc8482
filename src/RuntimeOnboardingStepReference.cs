/*
 * Serializable concrete runtime reference to an OnboardingStep, adding no members.
 */
using System;

[Serializable]
public class RuntimeOnboardingStepReference : RuntimeReference<Onboarding.OnboardingStep>
{

}
