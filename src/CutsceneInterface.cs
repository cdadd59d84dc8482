/*
 * Runs a cutscene made of Timeline shots and conversations. Start hides the game's current camera,
 * syncs the cutscene camera's settings with it, takes a pooled ConversationUI, turns the letterbox
 * on and plays the first shot. NextShot advances through the shots; after the last one, with a
 * Session and a conversation present, completion waits for the conversation to finish. OnComplete
 * then reverses Start's changes and destroys this object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

public class CutsceneInterface : MonoBehaviour
{
	private PlayableDirector director;
	private ConversationUI conversation;
	private Camera DisabledCamera;

	[System.Serializable]
	public struct ConversationList
	{
		public bool TV;
		public List<ConversationUI.Item> Items;}

	[SerializeField] private TimelineAsset[] shots;
	[SerializeField] private ConversationList[] conversations;

	private int currShot = 0;

	public ConversationList[] Conversations
	{
		get	{ return conversations;	}
	}

	public Action OnCompleteAction { get; set; }

	void Start()
	{
		director = GetComponent<PlayableDirector>();

		var camera = GetComponentInChildren<Camera>();
		if (camera)
		{
			var audioListener = camera.GetComponent<AudioListener>();
			// The cutscene camera's AudioListener is removed whenever the Game or FrontEnd
			// singleton exists.
			if (Game.Instance||(Singleton<FrontEnd>.Instance))
				Destroy(audioListener);
		}

		if ( Game.Instance && Game.Instance.MainCamera )
			DisabledCamera = Game.Instance.MainCamera;
		else if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera)
			DisabledCamera = Singleton<WorldMap>.Instance.TouchCamera.GetComponent<Camera>();

		if (camera && DisabledCamera)
		{
			var SyncCamSettings =  camera.gameObject.AddComponent<SynchronizeCameraSettings>();
			SyncCamSettings.SynchronizeWith = DisabledCamera;
		}

		// Stays inactive until OnComplete reactivates it.
		if ( DisabledCamera )
			DisabledCamera.gameObject.SetActive( false );

		if ( director )
		{
			// Requires at least one shot.
			director.playableAsset = shots[ 0 ];
			Play();
		}

		if ( conversations.Length > 0 )
		{
			var obj = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetPooledUI( SingletonConfig<Onboarding.OnboardingManager>.Instance.ConversationUIPrefab );
			conversation = obj.GetComponent<ConversationUI>();
			conversation.transform.SetParent( transform, true );

			if ( Singleton<LetterBox>.Instance )
				Singleton<LetterBox>.Instance.ShowScanLines = conversations[ 0 ].TV;
		}

		if ( Singleton<LetterBox>.Instance )
			Singleton<LetterBox>.Instance.TurnOn( false );
	}

	public void Play()
	{
		if ( director )
			director.Play();
	}

	public void Pause()
	{
		if ( director )
			director.Pause();
	}
	public void Stop()
	{
		if ( director )
			director.Stop();
	}

	public void PlayConversation( int conversationIndex )
	{
		if ( conversation )
		{
			// An index past the end logs an error and leaves the conversation unchanged.
			if ( conversations.Length > conversationIndex )
			{
				conversation.Init( conversations[ conversationIndex ].Items, conversations[ conversationIndex ].TV, false, null, null );
				conversation.LeaveLetterboxed = true;
				conversation.CutsceneInterface = this;
			}
			else
				Debug.LogError( "Converation Index out of bounds: " + conversationIndex );
		}
	}

	[AdvancedInspector.Inspect]
	public void NextShot()
	{
		if (Application.isPlaying)
		{
			currShot++;

			// Without a Session or a conversation, the shots wrap back to the first; otherwise
			// currShot stays past the end and no further shot is played.
			if (currShot >= shots.Length)
			{
				if (Singleton<Session>.Instance && conversation)
				{
					conversation.OnFinished = OnComplete;
					return;
				}
				else
					currShot = 0;
			}

			director.playableAsset = shots[currShot];
			Play();
		}
	}

	public void OnComplete()
	{
		// The callback runs before the camera, UI and letterbox are restored and this object is
		// destroyed.
		if (OnCompleteAction!=null)
			OnCompleteAction();

		if (DisabledCamera)
			DisabledCamera.gameObject.SetActive(true);

		if (conversation)
			SingletonConfig<Onboarding.OnboardingManager>.Instance.ReturnPooledUI( conversation.gameObject );

		if ( Singleton<LetterBox>.Instance )
			Singleton<LetterBox>.Instance.TurnOff( false );

		Destroy(gameObject);
	}
}
