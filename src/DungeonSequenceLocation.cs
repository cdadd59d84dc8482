/*
 * Drives a world-map marker for one `DungeonSequence`. `GetLockState` ranks the marker's status
 * from `DungeonManager`'s open sequences, onboarding progress, collected stars and the lock
 * dungeon. `Update` then uses `LockState` each frame to show or hide the floating UI and ring, and
 * swaps building and icon meshes for onboarding sequences. A click on an open sequence notifies
 * onboarding intro steps, switches `DungeonFlow` to Campaign, stores the sequence on `FrontEnd`,
 * sends the UI event and zooms. A click on a locked one queues an explanatory message box.
 * `IsNextToUnlock` links this marker to open sequences that contain its lock dungeon; it gates two
 * lock states and the dull path.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public class DungeonSequenceLocation : LocationBase, IPathedLocation
{
	public DungeonSequence		dungeonSequence;
	public MapPath				PathTo;
	public GameObject			Ring;
	public GameObject buildingMesh, iconMesh;
	public bool BuildingIsLarge;

    public DungeonSequenceLocation()
		: base()
	{
	}

	public override void Awake()
	{
		base.Awake();
	}

	protected override string GetTextTag()
	{
		// A missing sequence yields an empty tag.
		return (dungeonSequence) ? dungeonSequence.dungeonSequenceName : string.Empty;
	}

	// determine lock state
	protected override LocationBase.ELockState GetLockState()
	{
        if (dungeonSequence == null)
            return ELockState.Locked;

		// When no `DungeonManager` instance exists, the method falls through to `Unlocked`.
		if (SingletonConfig<DungeonManager>.Instance && dungeonSequence)
		{
			// iterate over open dungeons
			var open = false;
			// Scans the whole open list with no early exit. The sequence counts as open if any
			// entry shares its Id.
			var iter = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.GetEnumerator();
			while (iter.MoveNext())
			{
				if (iter.Current.Id == dungeonSequence.Id)
                    open = true;
			}

			// dungeon is locked
			if (!open)
			{
				// `totalStars` only fills the ref argument; the returned count is what is
				// compared. The checks run in order: onboarding, then stars, then lock dungeon.
				// Both specific lock states also require `IsNextToUnlock`. For example, with
				// `starsLock` 30, 25 stars collected and next to unlock, the result is
				// `LockedByStars`. With 30 stars but the lock dungeon not completed, the result is
				// `LockedNextToUnlock`.
				var totalStars = 0;

                // First check if the dungeon is a new onboarding location
                if (dungeonSequence.stepClose)
                {
                    // Once the step is completed, or onboarding is skipped, a closed onboarding
                    // sequence reports `OnboardingLocked`. Otherwise it drops through to the star
                    // and dungeon checks.
                    if (Session.Instance.Player.CompletedOnboardingSteps.Contains(dungeonSequence.stepClose.Id) || 
                        Onboarding.OnboardingManager.Instance.SkipOnboarding) {
                            return ELockState.OnboardingLocked;
                    }
                }

				// check for stars lock
				if (dungeonSequence.starsLock > SingletonConfig<DungeonManager>.Instance.GetPlayerCollectedStars(ref totalStars) && IsNextToUnlock())
				{
					return ELockState.LockedByStars;
				}
				else if (dungeonSequence.dungeonLock && !Session.Instance.Player.CompletedDungeons.Contains(dungeonSequence.dungeonLock.Id) && IsNextToUnlock())
				{
					return ELockState.LockedNextToUnlock;
				}
				else
				{
					return ELockState.Locked;
				}
			}
		}

		return ELockState.Unlocked;
	}

	public override void OnClick(bool zoom_in = true)
	{
		if (dungeonSequence)
		{
			// `Find` returns the matching sequence, and the `if` treats a found result as true.
			if (SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == dungeonSequence.Id))
			{
				// notify DungeonIntro steps
				List<Onboarding.OnboardingDungeonIntro> introSteps = Onboarding.OnboardingManager.Instance.GetSteps<Onboarding.OnboardingDungeonIntro>();
				foreach (Onboarding.OnboardingDungeonIntro step in introSteps)
				{
					step.OnOpenDungeonSequence( dungeonSequence );
				}

                // prepare dungeon flow
                Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
                // Stores the instance held in `OpenDungeonSequences`, matched by Id, rather than
                // this marker's own field.
                Singleton<FrontEnd>.Instance.DungeonSequence = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == dungeonSequence.Id);

				// open up dungeon UI
				ShowDungeonUI();

				if (zoom_in)
					ZoomIn();
			
			}
			else if (dungeonSequence.stepClose == null)
			{
				// show locked message
				string message = string.Format("MS_LOCATION_LOCKED_INFO".Localise(), dungeonSequence.GetDisplayName());

                // The message starts with the localised locked line. Each unmet requirement then
                // appends a bulleted line. Locked sequences that have `stepClose` set show nothing
                // here.
                message += "\n";
				if ( dungeonSequence.dungeonLock != null && !Session.Instance.Player.CompletedDungeons.Contains( dungeonSequence.dungeonLock.Id ) )
				{
                    // Looks up the sequence that holds the lock dungeon. Its name and the
                    // dungeon's numbered Normal-difficulty name fill the objective text.
                    var d = SingletonConfig<DungeonManager>.Instance.GetSequence(dungeonSequence.dungeonLock);
					message += "\n<sprite name=\"bullet_white\">"  + string.Format( "OBJECTIVE_COMPLETE_SPECIFIC_DUNGEON".Localise(), d.GetDisplayName(), d.GetDisplayName( dungeonSequence.dungeonLock, DungeonBase.EDungeonDifficulty.NORMAL ));
				}
				
				int	numStars = 0;
				// The same star comparison as in `GetLockState`, but without the `IsNextToUnlock`
				// condition.
				if ( dungeonSequence.starsLock > SingletonConfig<DungeonManager>.Instance.GetPlayerCollectedStars( ref numStars ) )
					message += "\n<sprite name=\"bullet_white\">"  + string.Format( "MS_LOCATION_LOCKED_BY_STARS_INFO".Localise(), dungeonSequence.starsLock );

				if (!message.Equals(string.Empty))
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(message, true, 
					new List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
					});
				}
			}
		}
	}
	
	/// <summary>
	/// Same open-sequence path as `OnClick`. The locked path differs: it runs whatever `stepClose`
	/// is and builds at most one message. The lock-dungeon message wins, the stars message is used
	/// only when no lock-dungeon message was built, and nothing is shown if neither applies.
	/// </summary>
	public void OnClickFromCode(bool zoom_in = true)
	{
		if (dungeonSequence)
		{
			if (SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == dungeonSequence.Id))
			{
				// notify DungeonIntro steps
				List<Onboarding.OnboardingDungeonIntro> introSteps = Onboarding.OnboardingManager.Instance.GetSteps<Onboarding.OnboardingDungeonIntro>();
				foreach (Onboarding.OnboardingDungeonIntro step in introSteps)
				{
					step.OnOpenDungeonSequence( dungeonSequence );
				}
				
                // prepare dungeon flow
                Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
                Singleton<FrontEnd>.Instance.DungeonSequence = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == dungeonSequence.Id);

				// open up dungeon UI
				ShowDungeonUI();

				if (zoom_in)
					ZoomIn();
			
			}
			else
			{
				// show locked message
				string message = string.Empty;
				if ( dungeonSequence.dungeonLock != null && !Session.Instance.Player.CompletedDungeons.Contains( dungeonSequence.dungeonLock.Id ) )
				{
                    var d = SingletonConfig<DungeonManager>.Instance.GetSequence(dungeonSequence.dungeonLock);
					message = string.Format( "MS_LOCATION_LOCKED_INFO".Localise(), dungeonSequence.dungeonSequenceName.Localise(), d.GetDisplayName(), d.GetDisplayName( dungeonSequence.dungeonLock, DungeonBase.EDungeonDifficulty.NORMAL ));
				}
				
				int	numStars = 0;
				if ( dungeonSequence.starsLock > SingletonConfig<DungeonManager>.Instance.GetPlayerCollectedStars( ref numStars ) && message.Equals( string.Empty ) )
					message = string.Format( "MS_LOCATION_LOCKED_BY_STARS_INFO".Localise(), dungeonSequence.dungeonSequenceName.Localise(), dungeonSequence.starsLock );
				
				if (!message.Equals(string.Empty))
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(message, true, 
					new List<MessageBox.ButtonData>()
					{
						new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
					});
				}
			}
		}
	}
	
	private void ShowDungeonUI()
	{
        // Sends the `OnLocationTapped` event to `FrontEnd`'s `dungeons` object.
        Singleton<FrontEnd>.Instance.dungeons.SendEvent("OnLocationTapped");
	}

	public void ShowPath(float time)
	{
		if (PathTo)
		{
            // Only bright if unlocked
            if (dungeonSequence &&
                (dungeonSequence.stepClose != null || SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == dungeonSequence.Id)))
            {
                PathTo.ShowBright(time);
            } // If we're the next to unlock, show the path
            else if (IsNextToUnlock())
            {
                PathTo.ShowDull(time);
            }
        }
	}

	private bool IsNextToUnlock()
	{
		// Only a sequence with a lock dungeon can qualify. It qualifies when any open
		// non-onboarding sequence lists that dungeon; `Contains` compares by equality, not Id.
		if (dungeonSequence && dungeonSequence.dungeonLock)
		{
			for (int i = 0; i < SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Count; i++)
			{
                if (SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[i].stepClose == null &&
                    SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[i].dungeons.Contains(dungeonSequence.dungeonLock))
                    return true;
			}
		}

		return false;
	}

	public void HidePath()
	{
		if (PathTo)
		{
			PathTo.Hide();
		}
	}

	public override void Update()
	{
		base.Update();

		// Runs every frame for onboarding sequences. A completed step, or skipped onboarding,
		// shows the building; otherwise the icon shows.
		if (buildingMesh && iconMesh && dungeonSequence && dungeonSequence.stepClose)
		{
			if (Session.Instance.Player.CompletedOnboardingSteps.Contains(dungeonSequence.stepClose.Id) || 
				Onboarding.OnboardingManager.Instance.SkipOnboarding)
			{
				buildingMesh.SetActive(true);
				iconMesh.SetActive(false);
			}
			else
			{
				buildingMesh.SetActive(false);
				iconMesh.SetActive(true);				
			}
		}

		// Gui
		if (_UI)
		{
			// The UI appears only after `WorldMapUnlocked` is completed, or at once for onboarding
			// sequences.
			if (Onboarding.OnboardingManager.Instance.HasCompleted("WorldMapUnlocked") || dungeonSequence.stepClose != null)
			{
				// Shown for `Unlocked`, `LockedNextToUnlock` and `LockedByStars`, and hidden with
				// the ring for any other state.
				if (LockState == ELockState.Unlocked || LockState == ELockState.LockedNextToUnlock || LockState == ELockState.LockedByStars)
				{
					_UI.SetActive(true);

					// Fade the UI out if the menu is level info/loot table/detailed view is being shown
					var uiMatch = _UI.GetComponent<UIMatchObjectPosition>();
					if (uiMatch != null)
					{
						var alpha = uiMatch.alpha;
						if (Singleton<FrontEnd>.Instance.dungeonsUI.ShouldDisplay())
						{
							alpha = 0.0f;
						}
						// Moves the fader a share of the remaining gap each frame toward the
						// target, which is 0 while the dungeon menu displays and `uiMatch.alpha`
						// otherwise. At 60 fps the share is about 0.167.
						uiMatch.fader.alpha = Mathf.Lerp(uiMatch.fader.alpha, alpha, Time.deltaTime * 10.0f);
					}

					if (Ring)
					{
						Ring.SetActive(true);
					}
				}
				else
				{
					_UI.SetActive(false);
					if (Ring)
					{
						Ring.SetActive(false);
					}
				}
			}
			else
			{
				// prologue has not yet been completed

				_UI.SetActive(false);
				if (Ring)
				{
					Ring.SetActive(false);
				}
			}
		}
		else
		{
			if (Ring)
			{
				Ring.SetActive(false);
			}
		}
	}

	public void ZoomInInstant()
	{
        // `BuildingIsLarge` picks between the large and standard zoom-in names; `ZoomIn` below
        // does the same.
        if (BuildingIsLarge)
        {
            ZoomInInstant("DungeonLargeZoomIn");
        }
        else
        {
            ZoomInInstant("DungeonZoomIn");
        }
	}
	
	public override void ZoomIn()
	{
        if (BuildingIsLarge)
        {
            ZoomIn("DungeonLargeZoomIn");
        }
        else
        {
            ZoomIn("DungeonZoomIn");
        }
	}

	public override void ZoomOut(bool force_in = false)
    {
        if (force_in)
        {
            // Forcing passes `DungeonZoomIn` as the second name whatever `BuildingIsLarge` is.
            ZoomOut("DungeonZoomOut", "DungeonZoomIn");
        }
        else
        {
            ZoomOut("DungeonZoomOut");
        }
	}
}
