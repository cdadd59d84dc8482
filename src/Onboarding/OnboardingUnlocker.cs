/*
 * Unlocks the referenced step in the OnboardingManager by its object name when Add is called, then
 * removes this component so Add cannot run again.
 */
using UnityEngine;
using System;

namespace Onboarding
{
  [AdvancedInspector.AdvancedInspector( InspectDefaultItems = true )]
  public class OnboardingUnlocker : MonoBehaviour
  {
    [Serializable]
    public enum EWhenUnlocked
    {
      DungeonBegin = 0,
      DungeonBeaten = 1
    }

    public EWhenUnlocked  When;
    public OnboardingStep Step;

    public void Add()
    {
      SingletonConfig<OnboardingManager>.Instance.UnlockStep( Step.name );
      Destroy( this );
    }
  }
}
