using System.Collections;
using System.Collections.Generic;
using Onboarding;
using UnityEngine;

/// <summary>
/// Reacts to state machine changes: entering LoadPlayer shows the connecting screen and pulls the
/// profile, entering FrontEnd hides it and starts level loading.
/// </summary>
public class GameFlow : Singleton<GameFlow>
{
	// Properties ---------------------------------
	public bool DebugActions
	{
		get { return false; }
	}
	public bool DebugAIScoring = false;

	// Callbacks ---------------------------------
	// STATE MACHINE CALLBACK
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "LoadPlayer")
		{
			// Connecting has started
			ConnectingUI.Instance.Push();
			Session.Instance.Player.Pull();
		}
		else if (change.To == "FrontEnd")
		{
			// Connecting has finished
			ConnectingUI.Instance.Pop();
			// Onboarding must be initialised before LoadLevel sends its event a frame later.
			OnboardingManager.Instance.Initialise();
			StartCoroutine(LoadLevel());
		}
	}

	IEnumerator LoadLevel()
	{
		// Note carefully. we want to WaitForEndOfFrame here, to allow OnboardingManager to do its thing
		yield return new WaitForEndOfFrame ();

		// Main scenes load only when the FirstDungeon onboarding event is not handled, so a
		// handled event leaves scene choice to onboarding.
		if (!OnboardingManager.Instance.SendEvent("FirstDungeon"))
		{
			AsyncLevelLoader.Instance.LoadLevels(new List<string>
			{
				"WorldMap_01",
				"frontend"
			});
		}
	}
}
