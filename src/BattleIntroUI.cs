/*
 * Plays the battle intro. Show switches to battle music and, after DisplayTime seconds, calls
 * StartGame and Disable by name. StartGame shows the coin toss result, and only its callback
 * begins the round and sends the onboarding event.
 */
using UnityEngine;
using UnityEngine.Playables;

public class BattleIntroUI : MonoBehaviour
{
    public float DisplayTime;
    public CanvasGroup Fader;
    public GameObject Particles;

    bool Displaying;
    bool Fading;

    void Start()
    {
    }

    /// <summary>
    /// Switches to battle music; after DisplayTime the round starts and the intro hides.
    /// </summary>
    public void Show()
    {
        Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.Battle);
        // Invoke looks methods up by name, so these strings must match the method names exactly.
        Invoke("StartGame", DisplayTime);
        Invoke("Disable", DisplayTime);
    }

    public void CreateParticles()
    {
        Particles.SetActive(true);
    }

    public void StartGame()
    {
        if (Game.Instance)
        {
            Game.Instance.ShowCoinTossResult(() => {
				// The round begins before the onboarding manager receives "BeginRound".
				Game.Instance.GameManager.BeginRound();
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("BeginRound");
			});
        }
    }

    public void Disable()
    {
        // Deactivates the whole intro object, not just its visuals.
        gameObject.SetActive(false);
    }

    void Update()
    {
    }
}
