/*
 * Step that ignores all events and reports only CanReplayDungeons as an event it must complete.
 * Each frame it checks whether the player has finished needToCompleteDungeon, and once so, it
 * completes itself and destroys its GameObject.
 */
using UnityEngine;

namespace Onboarding
{
  public class ReplayDungeonLocked : OnboardingStep
  {
    public DungeonBase needToCompleteDungeon;

    public override bool SendEvent( string e )
    {
      return false;
    }

    protected override void Update()
    {
      bool destroy = false;

      if( Singleton<Session>.Instance.Player.HasCompletedDungeon( needToCompleteDungeon ) )
      {
        destroy = true;
      }

      if( destroy )
      {
        SingletonConfig<OnboardingManager>.Instance.CompleteStep( this, null );
        Destroy( gameObject );
      }

      base.Update();
    }
    
    public override bool NeedsToComplete( string e )
    {
      if( e == "CanReplayDungeons" )
      {
        return true;
      }

      return false;
    }
  }
}
