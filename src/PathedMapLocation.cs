/*
 * A map location that takes its lock state from front-end availability, then onboarding, and draws
 * its optional path bright only when unlocked, otherwise dull.
 */
using UnityEngine;

public class PathedMapLocation : MapLocation, IPathedLocation
{
    public MapPath PathTo;
    protected override ELockState GetLockState()
    {
        // Availability is tested first, so a location that fails both checks reports Locked, not
        // OnboardingLocked.
        if (!FrontEnd.IsLocationAvailable(location))
            return ELockState.Locked;
        if (SingletonConfig<Onboarding.OnboardingManager>.Instance.IsMapLocationLocked(location))
            return ELockState.OnboardingLocked;

        return ELockState.Unlocked;
    }
    public void ShowPath(float time)
    {
        if (PathTo)
        {
            if (GetLockState() == ELockState.Unlocked)                
                PathTo.ShowBright(time);
            else
                PathTo.ShowDull(time);
        }
    }

    public void HidePath()
    {
        if (PathTo)
            PathTo.Hide();
    }
}
