/*
 * An onboarding step that accepts no events: SendEvent always returns false.
 */
using UnityEngine;

namespace Onboarding
{
    public class CardUpgradeWarnings : OnboardingStep 
    {
       
        public override bool SendEvent(string e)
        {
            return false;
        }
    }
}
