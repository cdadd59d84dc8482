/*
 * Extends ProgressEventUI to highlight the map location tied to a location event. On activation, a
 * god ray is spawned 9 units above the location and tweened down onto it over 1 s, and the
 * location gets a pulse. If the dungeons screen is inactive, the camera zooms in and paths are
 * shown. On deactivation, onboarding is notified and the pulse is removed. The view then either
 * zooms out or opens the location, and the god ray rises for 0.5 s before being destroyed.
 */
using UnityEngine;

public class ProgressEventLocationUI : ProgressEventUI
{
    public GameObject GodRayPrefab;

    private GameObject GodRay;

    public override void OnActivate()
    {
        // Without a GodRayPrefab, activation does nothing at all: no ray, no pulse and no zoom.
        if (GodRayPrefab != null)
        {
            ProgressEvents.ProgressEventLocation locationEvent = ProgressEvent as ProgressEvents.ProgressEventLocation;
            if (locationEvent != null && locationEvent.locationObject)
            {
                GodRay = Instantiate(GodRayPrefab);

                GodRay.transform.position = locationEvent.locationObject.transform.position + new Vector3(0, 9, 0);

                iTween.MoveTo(GodRay, iTween.Hash("position", locationEvent.locationObject.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1.0f));

                AddPulse(locationEvent.locationObject);

                // ZOOM IN
                if (Singleton<FrontEnd>.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState == "Inactive")
                {
                    LocationBase locationBase = locationEvent.locationObject.GetComponent<LocationBase>();
                    if (locationBase)
                    {
                        locationBase.ZoomIn();
                    }

                    DungeonSequenceLocation dungeonLocation = locationEvent.locationObject.GetComponent<DungeonSequenceLocation>();
                    if (dungeonLocation)
                    {
                        // Shows this location's path with 0f and the next location's path with 2f.
                        dungeonLocation.ShowPath(0f);

                        // The loop stops at Count - 1 so i + 1 stays in range. When this is the
                        // last location, no next path is shown.
                        for (int i = 0; i < WorldMap.Instance.dungeonSequenceLocations.Count - 1; ++i)
                        {
                            if (WorldMap.Instance.dungeonSequenceLocations[i] == dungeonLocation)
                            {
                                WorldMap.Instance.dungeonSequenceLocations[i + 1].ShowPath(2f);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    public override void OnDeactivate()
    {
        // Onboarding is notified on every deactivation, whatever the event type.
        Onboarding.OnboardingManager.Instance.SendEvent("LocationProgressEventDismiss");

        ProgressEvents.ProgressEventLocation locationEvent = ProgressEvent as ProgressEvents.ProgressEventLocation;
        if (locationEvent != null && locationEvent.locationObject)
        {
            RemovePulse(locationEvent.locationObject);

            // ZOOM OUT
            if (Singleton<FrontEnd>.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState == "Inactive")
            {
                MapLocation locationBase = locationEvent.locationObject.GetComponent<MapLocation>();
                DungeonSequenceLocation dungeonLocation = locationEvent.locationObject.GetComponent<DungeonSequenceLocation>();

                // A MapLocation is zoomed out first. The dungeon-sequence branch runs only when
                // the object has no MapLocation.
                if (locationBase)
                {
                    locationBase.ZoomOut(false);
                }
                else if (dungeonLocation)
                {
                    // The flag is set if any open sequence has not yet been introduced. In that
                    // case the view zooms out. Otherwise the dungeon location is clicked, which
                    // opens it.
                    bool lockedFound = false;
                    foreach (DungeonSequence ds in DungeonManager.Instance.OpenDungeonSequences)
                    {
                        if (!Session.Instance.Player.IntroducedLocations.Contains(ds.Id))
                        {
                            lockedFound = true;
                        }
                    }

                    if (lockedFound)
                    {
                        dungeonLocation.ZoomOut(false);
                    }
                    else
                    {
                        dungeonLocation.OnClick(false);
                    }
                }
            }
        }

        // GodRay is only set when activation spawned one. Destroying it after 1 s lets the 0.5 s
        // rise tween finish first.
        if (GodRay)
        {
            iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 9, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
            Destroy(GodRay, 1f);
        }
    }

    /// <summary>
    /// Adds a UIPulse only when none exists, so repeated calls never stack pulses.
    /// </summary>
    protected void AddPulse(GameObject go)
    {
        UIPulse p = go.GetComponent<UIPulse>();
        if (p == null)
        {
            p = go.AddComponent<UIPulse>();
        }
    }

    protected void RemovePulse(GameObject go)
    {
        UIPulse p = go.GetComponent<UIPulse>();
        if (p != null)
        {
            p.Remove();
        }
    }
}
