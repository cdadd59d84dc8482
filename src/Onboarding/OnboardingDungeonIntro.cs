/*
 * Onboarding step that ignores sent events. It shows its next conversation when the configured
 * dungeon sequence opens and completes when the player confirms.
 */
namespace Onboarding
{
  public class OnboardingDungeonIntro : OnboardingStep
  {
    public DungeonSequence dungeonSequence;

    public override bool SendEvent(string e)
    {
      return false;
    }

    public void OnOpenDungeonSequence(DungeonSequence ds)
    {
      // Matched by Id, so opening any other sequence leaves the step waiting.
      if (ds.Id == dungeonSequence.Id)
      {
        CreateNextConversation(OnClickedOk);
      }
    }

    public void OnClickedOk()
    {
      SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
      UnityEngine.Object.Destroy(gameObject);
    }
  }
}
