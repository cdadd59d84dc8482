/*
 * Runs the front-end world map and switches it between four views: the main map, the campaign view
 * of dungeon sequences, the tavern and the gauntlet. Start caches the ground colours, registers
 * the activation rules, sets up the camera fog fallback and forces a first day/night pass. Update
 * then re-checks activation and time of day, queues location intro popups while no other UI is
 * busy, and eases the ground tint and dungeon darkening toward their targets. The Campaign and
 * Tavern flags are the state all of these read. The tap handlers start a transition coroutine,
 * keep it in the coroutine field so the next tap can stop it, and then flip the matching flag.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class WorldMap : Singleton<WorldMap>
{
    /// <summary>
    /// Start registers four GameObject/predicate pairs on this controller. Update and
    /// UpdateCameraActivation are the only places that call its Update.
    /// </summary>
    private ActivationController activation = new ActivationController();
    
    /// <summary>
    /// Labels are chosen per entry from its location value, and the entry whose location is
    /// Campaign is the camera target when returning to the main map.
    /// </summary>
    public List<MapLocation> mapLocations;
    public List<DungeonSequenceLocation> dungeonSequenceLocations;
    /// <summary>
    /// OnEnterMap shows these only in the tavern state and hides them in every other state.
    /// </summary>
    public List<PathedMapLocation> tavernSubLocations;

    public GameObject pitAlertBadge;

    public GameObject tintedGroundElements;
    public Color groundElementTintWhenInUI;

    /// <summary>
    /// Holds each ground renderer's _Color as captured in Start. Update tints toward a value
    /// computed from this stored colour, so the tint never compounds from frame to frame.
    /// </summary>
    private Dictionary<MeshRenderer, Color> groundMeshColors;

    [AdvancedInspector.CollectionAttribute(typeof(Card.ECardElement))]
    public Color[] buildingElementTints;
    public Color buildingLockedColour;
	
    public GameObject mainMap;
    public GameObject campaignMap;

    public HeroPreview heroPreview;
    
    public PlayMakerFSM Sun;
    public TouchCamera TouchCamera;
    public Canvas Canvas;

    public GameObject MapLocationUI;
    public GameObject LocationAlertUI;
    public GameObject DungeonLocationUI;

    /// <summary>
    /// OnCampaignTapped flips this right after starting its coroutine. For the rest of the
    /// transition it therefore holds the state being moved to, not the one being left.
    /// </summary>
    public bool Campaign { get; set; }
    
    /// <summary>
    /// Recomputed every frame by UpdateTimeOfDay, so any value set from outside lasts only until
    /// the next Update.
    /// </summary>
    public bool DayTime = false;

    protected override bool Persistent { get { return false; } }

    public bool IsGauntletOpen { get; set; }
    
	/// <summary>
	/// Drives activation: heroPreview is active only while this is true, and campaignMap and
	/// mainMap only while it is false.
	/// </summary>
	public bool Tavern { get; set; }

    // Use this for initialization
    void Start()
    {
        // Cleared before the predicates are registered below, so the first activation pass shows
        // the maps and hides the hero preview.
        Tavern = false;

        // Setup ground element tinting (for when UI is in campaign view)
        {
            // Reading .material gives each renderer its own material instance. The per-renderer
            // SetColor in Update therefore leaves shared materials untouched.
            groundMeshColors = new Dictionary<MeshRenderer, Color>();
            MeshRenderer[] children = tintedGroundElements.GetComponentsInChildren<MeshRenderer>();
            for(int i = 0; i < children.Length; ++i)
            {
                Color defaultColor = children[i].material.GetColor("_Color");
                // Dictionary.Add throws on a repeated key. Each renderer comes back once from
                // GetComponentsInChildren, so no key repeats.
                groundMeshColors.Add(children[i], defaultColor);
            }
        }

        // The world camera's active state follows WorldCameraActive, which the controller
        // re-evaluates on each activation update.
        activation.Add(TouchCamera.gameObject, WorldCameraActive);
        activation.Add(heroPreview.gameObject, () => Tavern);
        activation.Add(campaignMap, () => !Tavern);
        activation.Add(mainMap, () => !Tavern);

        // setup fog override thingy
        Camera cam = TouchCamera.GetComponent<Camera>();
        // A FastFog with a 10 to 25 distance range is added if none exists, taking the GlobalFog
        // colour when one is present. If screen-space effects are not allowed, FastFog is used and
        // GlobalFog and MobileBloom are turned off; otherwise FastFog is turned off.
        if(cam)
        {
            FastFog ff = cam.gameObject.GetComponent<FastFog>();
            GlobalFog gf = cam.gameObject.GetComponent<GlobalFog>();
            if(ff == null)
            {
                ff = cam.gameObject.AddComponent<FastFog>();
                ff.startDist = 10.0f;
                ff.endDist = 25.0f;
                if(gf)
                {
                    ff.fogColor = gf.globalFogColor;
                }
            }
            if(!Settings.AllowScreenSpaceEffects())
            {
                if(ff)
                {
                    ff.enabled = true;
                }
                if(gf)
                {
                    gf.enabled = false;
                }
                MobileBloom mb = cam.gameObject.GetComponent<MobileBloom>();
                if(mb)
                {
                    mb.enabled = false;
                }
            }
            else
            {
                if(ff)
                {
                    ff.enabled = false;
                }
            }
        }

        // Forced so the Sun event and the day/night children are applied even when the computed
        // DayTime equals its starting value of false.
        UpdateTimeOfDay(true);

        // Gives each dungeon location a white base colour before Update starts easing its Darken
        // value.
        foreach(var s in dungeonSequenceLocations)
        {
            s.SetColor(Color.white);
        }
    }
    
    /// <summary>
    /// Creates one label per map location, tavern sub-location and dungeon location under the
    /// FrontEnd world HUD, then one alert per map and tavern location. The campaign and tavern
    /// label texts are picked from the Campaign and Tavern values at the time of the call, and
    /// nothing in this class rewrites them later.
    /// </summary>
    public void CreateMapUI()
    {
        foreach (MapLocation maploc in mapLocations)
        {
            GameObject go = GameObject.Instantiate(MapLocationUI) as GameObject;
            go.transform.SetParent(Singleton<FrontEnd>.Instance.worldHUD.transform, false);
            maploc.UI = go;
            TMPro.TextMeshProUGUI txt = maploc.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            TextTag txt_tag = maploc.UI.GetComponentInChildren<TextTag>();
            // A label is filled only if it has both a TextMeshPro text and a TextTag. Otherwise it
            // keeps the prefab's text.
            if (txt && txt_tag)
            {
                switch (maploc.location)
                {
                    case FrontEnd.MapLocation.Campaign:
                        if (Campaign)
                        {
                            // The visible text is the localised string, and the TextTag keeps the
                            // raw key alongside it.
                            txt.text = "MS_BACK_TO_MAIN".Localise();
                             txt_tag.Tag = "MS_BACK_TO_MAIN";
                        }
                        else
                        {
                            txt.text = "MS_CAMPAIGN".Localise();
                            txt_tag.Tag = "MS_CAMPAIGN";
                        }
                        break;
                    case FrontEnd.MapLocation.Tavern:
                        if (Tavern)
                        {
                            txt.text = "MS_BACK_TO_MAIN".Localise();
                            txt_tag.Tag = "MS_BACK_TO_MAIN";
                        }
                        else
                        {
                            txt.text = "MS_TAVERN".Localise();
                            txt_tag.Tag = "MS_TAVERN";
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        // Locations other than Bounty and HeroHire still get a label instance, but its text is
        // left as the prefab sets it.
        foreach (PathedMapLocation subloc in tavernSubLocations)
        {
            GameObject go = GameObject.Instantiate(MapLocationUI) as GameObject;
            go.transform.SetParent(Singleton<FrontEnd>.Instance.worldHUD.transform, false);
            subloc.UI = go;
            
            TMPro.TextMeshProUGUI txt = subloc.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            TextTag txt_tag = subloc.UI.GetComponentInChildren<TextTag>();
            if (txt && txt_tag)
            {
                switch (subloc.location)
                {
                    case FrontEnd.MapLocation.Bounty:
                        txt.text = "MS_BOUNTY".Localise();
                        txt_tag.Tag = "MS_BOUNTY";
                        break;
                    case FrontEnd.MapLocation.HeroHire:
                        txt.text = "MS_HEROHIRE".Localise();
                        txt_tag.Tag = "MS_HEROHIRE";
                        break;
                    default:
                        break;
                }
            }
        }

        foreach (DungeonSequenceLocation dungeon_loc in dungeonSequenceLocations)
        {
            // Locations with no dungeonSequence get no label at all, so their UI stays unset.
            if (dungeon_loc.dungeonSequence)
            {
                GameObject go = GameObject.Instantiate(DungeonLocationUI) as GameObject;
                go.transform.SetParent(Singleton<FrontEnd>.Instance.worldHUD.transform, false);
                dungeon_loc.UI = go;

                CampaignMapLocationLabel map_label = go.GetComponent<CampaignMapLocationLabel>();
                if (map_label && SingletonConfig<DungeonManager>.Instance)
                {
                    int s_total = 0;
                    int stars = 0;
                    List<DungeonSequence> open_dungeon_seqs = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences;
                    // Stars for an open sequence come from the DungeonManager, which also fills
                    // s_total through the ref. A locked sequence shows its starsLock with s_total
                    // left at 0; for example, a starsLock of 12 gives SetStars(12, 0).
                    if (open_dungeon_seqs.Find(x => x.Id == dungeon_loc.dungeonSequence.Id))
                    {
                        stars = SingletonConfig<DungeonManager>.Instance.GetDungeonSequenceStars(dungeon_loc.dungeonSequence, ref s_total);
                    }
                    else
                    {
                        stars = dungeon_loc.dungeonSequence.starsLock;
                    }
                    map_label.SetStars(stars, s_total);
                    // A sequence with a stepClose has its stars hidden after they are set.
                    if (dungeon_loc.dungeonSequence.stepClose)
                    {
                        map_label.HideStars();
                    }
                }
            }
        }

        // Alerts are parented to the Canvas, while the labels above go under the world HUD.
        foreach (MapLocation maploc in mapLocations)
        {
            maploc.CreateLocationAlert(Canvas, LocationAlertUI);
        }

        foreach (PathedMapLocation subloc in tavernSubLocations)
        {
            subloc.CreateLocationAlert(Canvas, LocationAlertUI);
        }
    }

    /// <summary>
    /// Returns false in three cases: the card opening UI is in any state other than Inactive; the
    /// guild UI is active, fully opaque and the camera is not zooming; or the hero preview camera
    /// is active. While the guild canvas is still fading in (alpha below 1), or while the camera
    /// zooms, the camera stays active.
    /// </summary>
    public bool WorldCameraActive()
    {
        // If the card opening UI is active, don't let the world camera be active.
        if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
        {
            return false;
        }

        // Same for the guild UI, also we need to make sure the UI is fully shown, hence the alpha check.
        if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive" && Singleton<GuildUI>.Instance.uiCanvas.alpha >= 1.0f && !TouchCamera.Zooming)
        {
            return false;
        }

        if (heroPreview.previewCamera.gameObject.activeSelf)
        {
            return false;
        }

        return true;
    }

    private void UpdateTimeOfDay(bool force)
    {
        if(Sun)
        {
            // The previous value is kept so the Sun event and child toggling run only on a change.
            bool LastDayTime = DayTime;
            DateTime now = DateTime.Now;
            // Uses local clock hours: 21:00 to 06:59 is night. For example, 20:59 has Hour 20 and
            // counts as day, 21:00 is night, 06:59 is night and 07:00 is day.
            if (now.Hour > 20 || now.Hour < 7)
            	DayTime = false;
            else
            	DayTime = true;
            
            // An active challenge marked alwaysNightTime forces night whatever the clock says.
            if (SingletonConfig<Challenges>.Instance && 
			    SingletonConfig<Challenges>.Instance.ActiveChallenge &&
				SingletonConfig<Challenges>.Instance.ActiveChallenge.alwaysNightTime)
			{
                DayTime = false;
            }
            
            // Without this check the Sun FSM would get Sun_Set or Sun_Rise every frame. The force
            // flag lets Start apply the first state.
            if (DayTime != LastDayTime || force)
            {
                if (!DayTime)
                {
                    Sun.Fsm.Event("Sun_Set");
                }
                else
                {
                    Sun.Fsm.Event("Sun_Rise");
                }

                // Enable / disable locations according to time of day
                {
                    foreach(MapLocation loc in mapLocations)
                    {
                        // Inactive children are included because objects for the other time of day
                        // were switched off by an earlier pass and must be found to turn them back
                        // on.
                        var children_day_night = loc.GetComponentsInChildren<DayNightActivation>(true);
                        foreach (var c in children_day_night)
                        {
                            // Each DayNightActivation object is active exactly when its own
                            // DayTime matches the current one.
                            c.gameObject.SetActive(c.DayTime == DayTime);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lets other code re-apply the activation rules straight away instead of waiting for the next
    /// Update.
    /// </summary>
    public void UpdateCameraActivation()
    {
        activation.Update();
    }

	// Update is called once per frame
	void Update()
	{
        // Runs before the rest of Update so the camera and the map objects match the current
        // Tavern flag within the same frame.
        activation.Update();

        UpdateTimeOfDay(false);

        // Keep UI in sync with the map cam, map locations etc.
        if (Singleton<FrontEnd>.Instance &&
            Singleton<PlayerProfileUI>.Instance &&
            Singleton<QuestUI>.Instance &&
            TouchCamera &&
            !TouchCamera.Zooming &&
            Singleton<LetterBox>.Instance.IsFullyOff() &&
            !Singleton<ProgressEvents>.Instance.IsShowing() && 
            Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && 
            Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && 
            Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive" && 
            !Singleton<DailyQuestsUI>.Instance.IsActive())
        {
            // Reached only while the camera is still, the letterbox is fully off, no progress
            // event is showing, and the profile, quest, dungeon and daily quest UIs are all idle.
            // This keeps intro popups from landing on top of other screens.
            if(Campaign)
            {
                // For the campaign, first free dungeon
                List<DungeonSequence> seqs = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences;
                foreach(DungeonSequence seq in seqs)
                {
                   // Picks the first open sequence that has not been introduced, is not under a
                   // Challenge and is not flagged ignoreIntroduction. The loop stops at that
                   // sequence whether or not its event gets queued.
                   if (!Singleton<Session>.Instance.Player.IntroducedLocations.Contains(seq.Id) && 
                        seq.GetComponentInParent<Challenge>() == null &&
                        !seq.ignoreIntroduction)
                   {
                        ProgressEvents.ProgressEventLocation intro_event = new ProgressEvents.ProgressEventLocation(seq);
                        if(intro_event.locationObject != null)
                        {
                           Singleton<ProgressEvents>.Instance.Add(intro_event);
                        }
                        break; // only show intro popup for one location per visit
                   }
                }
            }
            else
            {
                // Then non-campaign ones
                if(Singleton<Session>.Instance.Player.FameLevel >= SingletonConfig<Gauntlet>.Instance.fameLevelRequired && Gauntlet.DO_ENABLE_GAUNTLET && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(SingletonConfig<Gauntlet>.Instance.Id))
                {
                   // Each of these checks compares the player's FameLevel with a config's
                   // fameLevelRequired and skips any config whose Id is already in
                   // IntroducedLocations. The first check also needs DO_ENABLE_GAUNTLET.
                   Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.DoomTower));
                }
                if(Singleton<Session>.Instance.Player.FameLevel >= SingletonConfig<GuildController>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(SingletonConfig<GuildController>.Instance.Id))
                {
                   Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.Guild));
                }
                if(Singleton<Session>.Instance.Player.FameLevel >= SingletonConfig<Challenges>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(SingletonConfig<Challenges>.Instance.Id))
                {
                   Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.Gauntlet));
                }
            }
            
           // Called on every frame that passes the gate above, even when nothing new was queued
           // this frame.
           Singleton<ProgressEvents>.Instance.Show(global::ProgressEvents.EventType.Location);
        }

        // find focused dungeon if any, and darken all others
        if (Singleton<FrontEnd>.Instance)
        {
            // Outside the campaign view, neither the ground tint nor the dungeon darkening is
            // updated.
            if (Campaign)
            {
                // Ground element tint - Should be deactivated when we're showing the dungeon UI.
                foreach (var kv in groundMeshColors)
                {
                    // While the dungeon UI displays, the target is the stored colour multiplied by
                    // groundElementTintWhenInUI; otherwise it is the stored colour. Lerp with t =
                    // deltaTime × 3 closes about 5% of the gap per frame at 60 fps. A frame longer
                    // than a third of a second gives t above 1, which Lerp clamps, so the colour
                    // snaps.
                    Color srcColor = Singleton<FrontEnd>.Instance.dungeonsUI.ShouldDisplay() ? (groundElementTintWhenInUI * kv.Value) : kv.Value;
                    Color col = Color.Lerp(kv.Key.material.GetColor("_Color"), srcColor, Time.deltaTime * 3.0f);
                    kv.Key.material.SetColor("_Color", col);
                }

                for (int i = 0; i < dungeonSequenceLocations.Count; i++)
                {
                    // While the dungeon UI shows a selected sequence, every location with a
                    // different sequence Id aims for 0.8 and the selected one for 0. When nothing
                    // is selected, all of them aim for 0.
                    float darken = 0.0f;
                    if (Singleton<FrontEnd>.Instance.dungeonsUI.ShouldDisplay() &&
                        Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence &&
                        dungeonSequenceLocations[i].dungeonSequence &&
                        Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence.Id != dungeonSequenceLocations[i].dungeonSequence.Id)
                    {
                        darken = 0.8f;
                    }

                    if (darken != dungeonSequenceLocations[i].Darken)
                    {
                        // Snaps once within 0.05 of the target, because the eased value only
                        // creeps toward the target and might never equal it exactly. For example,
                        // Darken 0.77 aiming for 0.8 is set to 0.8, the Lerp below leaves it
                        // there, and on the next frame the branch is skipped.
                        if (Mathf.Abs(darken - dungeonSequenceLocations[i].Darken) < 0.05f)
                        {
                            dungeonSequenceLocations[i].Darken = darken;
                        }

                        dungeonSequenceLocations[i].Darken = Mathf.Lerp(dungeonSequenceLocations[i].Darken, darken, Time.deltaTime * 3.0f);

                        // SetColor runs only on frames where Darken is still moving.
                        dungeonSequenceLocations[i].SetColor(Color.white);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does not set Campaign; OnCampaignTapped flips it. Steps: play the sound, cover the screen,
    /// leave the tavern if needed, wait for the cover, turn off both fogs, point the camera,
    /// uncover, activate the dungeons UI, and finally reveal the dungeon locations one by one.
    /// </summary>
    public IEnumerator OpenCampaign()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.MAP_TRANSITION);
        Singleton<FrontEnd>.Instance.screenTransition.TransitionTo("MainMap");

        // OnTavernTapped clears Tavern and moves the camera back before the map transition
        // finishes.
        if(Tavern)
        {
            OnTavernTapped();
        }

        SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenCampaign");

        // Waiting here means the fog and camera changes below happen while the screen is covered.
        while (Singleton<FrontEnd>.Instance.screenTransition.IsTransitioning())
        {
            yield return null;
        }

        // Need to override Fog values for campaign
        Camera cam = TouchCamera.GetComponent<Camera>();
        if(cam)
        {
            FastFog ff = cam.gameObject.GetComponent<FastFog>();
            GlobalFog gf = cam.gameObject.GetComponent<GlobalFog>();
            // Both fogs are off in the campaign view whatever the screen-space setting says.
            ff.enabled = false;
            gf.enabled = false;
        }
        
        // The camera targets the first location whose sequence has a stepClose. If none has one,
        // the camera keeps its current override.
        DungeonSequenceLocation loc = dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && x.dungeonSequence.stepClose != null));
        if (TouchCamera && loc)
        {
            TouchCamera.ApplyOverride("Campaign", loc.gameObject);
        }

        Singleton<FrontEnd>.Instance.screenTransition.TransitionFrom("Campaign");
        Singleton<FrontEnd>.Instance.dungeons.SendEvent("Activate");
        
        // Each active location gets ShowPath(0.1), then 0.05 s later its Appear trigger. With four
        // active locations, the last Appear fires about 0.2 s after the first ShowPath. Inactive
        // ones are skipped without waiting.
        foreach (var dungeon in dungeonSequenceLocations)
        {
            if (dungeon.gameObject.activeInHierarchy)
            {
                dungeon.ShowPath(0.1f);
                yield return new WaitForSeconds(0.05f);
                dungeon.SetTrigger("Appear");
            }
        }
    }


    /// <summary>
    /// Mirrors OpenCampaign. The Disappear triggers fire before the wait so they play under the
    /// transition. Fog is then restored to the same choice Start makes, the camera goes back to the
    /// main-map Campaign location, and the dungeons UI gets Back only if it is not already
    /// Inactive.
    /// </summary>
    public IEnumerator CloseCampaign()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.MAP_TRANSITION);
        Singleton<FrontEnd>.Instance.screenTransition.TransitionTo("Campaign");
        SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("CloseCampaign");
        
        foreach (var dungeon in dungeonSequenceLocations)
        {
            if (dungeon.gameObject.activeInHierarchy)
            {
                dungeon.SetTrigger("Disappear");
            }
        }
        
        while (Singleton<FrontEnd>.Instance.screenTransition.IsTransitioning())
        {
            yield return null;
        }

        // Need to override Fog values for non-campaign
        Camera cam = TouchCamera.GetComponent<Camera>();
        if(cam)
        {
            FastFog ff = cam.gameObject.GetComponent<FastFog>();
            GlobalFog gf = cam.gameObject.GetComponent<GlobalFog>();
            ff.enabled = !Settings.AllowScreenSpaceEffects();
            gf.enabled = Settings.AllowScreenSpaceEffects();
        }

        Singleton<FrontEnd>.Instance.screenTransition.TransitionFrom("MainMap");

        MapLocation campaign_loc = mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
		if (TouchCamera && campaign_loc)
        {
            TouchCamera.ApplyOverride("MainMap", campaign_loc.gameObject);
        }

        if (Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive")
            Singleton<FrontEnd>.Instance.dungeons.SendEvent("Back");
    }
    
    /// <summary>
    /// Leaves Campaign unchanged; OnGauntletTapped flips IsGauntletOpen. Both the world camera and
    /// the villain tower camera go through ProcessCam while the screen is covered, before the
    /// gauntlet UI is activated.
    /// </summary>
    public IEnumerator OpenGauntlet()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.MAP_TRANSITION);
        Singleton<FrontEnd>.Instance.screenTransition.TransitionTo("MainMap");

        while (Singleton<FrontEnd>.Instance.screenTransition.IsTransitioning())
        {
            yield return null;
        }

        Singleton<Settings>.Instance.ProcessCam(TouchCamera.GetComponent<Camera>());
        Singleton<Settings>.Instance.ProcessCam(Singleton<VillainTowerManager>.Instance.villainTowerCamera);
        Singleton<FrontEnd>.Instance.screenTransition.TransitionFrom("Campaign");

        SingletonConfig<Gauntlet>.Instance.ActivateUI();
    }
    
    /// <summary>
    /// Same order as OpenGauntlet with the transition names swapped. The gauntlet UI is closed
    /// before the screen is uncovered.
    /// </summary>
    public IEnumerator CloseGauntlet()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.MAP_TRANSITION);
        Singleton<FrontEnd>.Instance.screenTransition.TransitionTo("Campaign");

        while (Singleton<FrontEnd>.Instance.screenTransition.IsTransitioning())
        {
            yield return null;
        }

        Singleton<Settings>.Instance.ProcessCam(TouchCamera.GetComponent<Camera>());
        Singleton<Settings>.Instance.ProcessCam(Singleton<VillainTowerManager>.Instance.villainTowerCamera);
        Singleton<GauntletUI>.Instance.CloseGauntlet();
        Singleton<FrontEnd>.Instance.screenTransition.TransitionFrom("MainMap");

    }
    
    /// <summary>
    /// If a campaign location matches ds by Id, this runs the OpenCampaign sequence, sets Campaign
    /// itself and selects that location before activating the dungeons UI. If there is no match, it
    /// goes straight to battle with the given dungeon. It is not kept in the coroutine field.
    /// </summary>
    public IEnumerator OpenDungeonCoroutine(DungeonSequence ds, DungeonBase dungeon)
    {
        DungeonSequenceLocation location = dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && x.dungeonSequence.Id == ds.Id));
        if (location)
        {
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.MAP_TRANSITION);
            Singleton<FrontEnd>.Instance.screenTransition.TransitionTo("MainMap");

            if (Tavern)
            {
                OnTavernTapped();
            }

            while (Singleton<FrontEnd>.Instance.screenTransition.IsTransitioning())
            {
                yield return null;
            }

            // Set here because this path does not go through OnCampaignTapped, which would
            // otherwise flip the flag.
            Campaign = true;

            // Need to override Fog values for campaign
            Camera cam = TouchCamera.GetComponent<Camera>();
            if(cam)
            {
                FastFog ff = cam.gameObject.GetComponent<FastFog>();
                GlobalFog gf = cam.gameObject.GetComponent<GlobalFog>();
                ff.enabled = false;
                gf.enabled = false;
            }
            
            DungeonSequenceLocation loc = dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && x.dungeonSequence.stepClose != null));
            if (TouchCamera && loc)
            {
                TouchCamera.ApplyOverride("Campaign", loc.gameObject);
            }

            Singleton<FrontEnd>.Instance.screenTransition.TransitionFrom("Campaign");

            // The location is selected before the Activate event so the dungeons UI opens on this
            // sequence.
            location.OnClick(true);
            Singleton<FrontEnd>.Instance.dungeons.SendEvent("Activate");

            foreach (var dungeon_loc in dungeonSequenceLocations)
            {
                if (dungeon_loc.gameObject.activeInHierarchy)
                {
                    dungeon_loc.ShowPath(0.1f);
                    yield return new WaitForSeconds(0.05f);
                    dungeon_loc.SetTrigger("Appear");
                }
            }
        }
        else
        {
            // With no map location for the sequence, the dungeons UI gets the tap event and the
            // dungeon, then starts the battle directly.
            Singleton<FrontEnd>.Instance.dungeons.SendEvent("OnLocationTapped");
            Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = dungeon;
            Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
        }
    }

    /// <summary>
    /// Toggles the tavern view. On leaving, the camera returns to the main-map Campaign location if
    /// the dungeon UI is inactive, or zooms back to its selected sequence otherwise. On entering,
    /// the camera moves to the hero preview.
    /// </summary>
    public void OnTavernTapped() 
    {
		if(Tavern)
		{
            // When going back from hiring a hero, snap back to the map first
            if (Singleton<FrontEnd>.Instance.dungeonsUI.SM.CurrentState == "Inactive")
            {
                MapLocation campaign_loc = mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
                if (TouchCamera && campaign_loc)
                {
                    TouchCamera.ApplyOverride("MainMap", campaign_loc.gameObject);
                }
            }
            else
            {
                SnapCameraBackToDungeon(Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence);
            }

            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEventToAll("CloseHeroManagement");
		}
		else
		{
            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenTavern");
			if (TouchCamera && heroPreview)
			{
				TouchCamera.ApplyOverride("Tavern", heroPreview.gameObject);
			}
		}
		        
		// Flipped last so the branch above reads the old state. The next activation update then
		// swaps the hero preview and the map objects.
		Tavern = !Tavern;
	}

    /// <summary>
    /// StartCoroutine runs the chosen coroutine up to its first yield at once, so that part still
    /// sees the old Campaign value. Stopping the previous coroutine abandons any transition that is
    /// half done at its current yield.
    /// </summary>
    public void OnCampaignTapped()
    {
        if (Campaign)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = CloseCampaign();
            StartCoroutine(coroutine);
        }
        else
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = OpenCampaign();
            StartCoroutine(coroutine);
        }

        Campaign = !Campaign;
    }

    /// <summary>
    /// If the gauntlet is locked or has no CurrentEvent, a popup is shown and IsGauntletOpen stays
    /// unchanged. Otherwise it toggles the same way as OnCampaignTapped.
    /// </summary>
    public void OnGauntletTapped()
    {
        if (!SingletonConfig<Gauntlet>.Instance.IsUnlocked())
        {
            SingletonConfig<Gauntlet>.Instance.ShowGauntletFameLockedDialoguePopup();
            return;
        }

        if (SingletonConfig<Gauntlet>.Instance.CurrentEvent == null)
        {
            SingletonConfig<Gauntlet>.Instance.ShowGauntletClosedDialoguePopup();
            return;
        }

        if (IsGauntletOpen)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = CloseGauntlet();
            StartCoroutine(coroutine);
        }
        else
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = OpenGauntlet();
            StartCoroutine(coroutine);
        }

        IsGauntletOpen = !IsGauntletOpen;
    }

    /// <summary>
    /// Shared by the campaign and gauntlet transitions, so starting either one stops whichever of
    /// them is running.
    /// </summary>
    IEnumerator coroutine;
    /// <summary>
    /// Closes the campaign only if it is open, then leaves the tavern. Campaign ends up false in
    /// every case, and the close runs without being awaited.
    /// </summary>
    public void GoToMainMap()
    {
        if(Campaign)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = CloseCampaign();
            StartCoroutine(coroutine);
        }
        
        Campaign = false;

		if(Tavern)
		{
            OnTavernTapped();
        }
    }

    /// <summary>
    /// Unlike GoToMainMap, this waits for CloseCampaign to finish before entering the tavern, so
    /// the tavern camera override is applied after the main-map one. It must itself be run as a
    /// coroutine.
    /// </summary>
    public IEnumerator GoToTavern()
    {
        if (Campaign)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }

            coroutine = CloseCampaign();
            yield return StartCoroutine(coroutine);
        }

        // Cleared only after any close has finished, so code polling Campaign during the close
        // still sees true.
        Campaign = false;

		if(!Tavern)
		{
            OnTavernTapped();
        }
    }

    /// <summary>
    /// Fire-and-forget: this coroutine is not stored, so the tap handlers cannot stop it.
    /// </summary>
    public void OpenDungeon(DungeonSequence ds, DungeonBase dungeon)
    {
        StartCoroutine(OpenDungeonCoroutine(ds, dungeon));
    }

    /// <summary>
    /// Zooms instantly to the first location whose sequence Id matches. Nothing happens if the
    /// argument is null or has no match.
    /// </summary>
    public void SnapCameraBackToDungeon(DungeonSequence selected_dungeon_seq)
    {
        foreach (DungeonSequenceLocation loc in dungeonSequenceLocations)
        {
            if (loc.dungeonSequence && selected_dungeon_seq && loc.dungeonSequence.Id == selected_dungeon_seq.Id)
            {
                loc.ZoomInInstant();
                break;
            }
        }
    }

	/// <summary>
	/// Sets location animation states for the current view. The campaign game mode forces the
	/// campaign view, with fog off and the matching dungeon selected. Other modes keep the existing
	/// view, checking Campaign before Tavern, and fall back to the main map.
	/// </summary>
	public void OnEnterMap(DungeonFlow.EGameMode game_mode, DungeonSequence selected_dungeon_seq)
    {
        if (game_mode == DungeonFlow.EGameMode.Campaign)
        {
			Campaign = true;
			
			// Need to override Fog values for campaign
			Camera cam = TouchCamera.GetComponent<Camera>();
			if(cam)
			{
				FastFog ff = cam.gameObject.GetComponent<FastFog>();
				GlobalFog gf = cam.gameObject.GetComponent<GlobalFog>();
				ff.enabled = false;
				gf.enabled = false;
			}
			            
            foreach (MapLocation maploc in mapLocations)
            {
                if (maploc.location == FrontEnd.MapLocation.Campaign)
                {
                    maploc.SetAnimState("Selected");
                }
                else
                {
                    maploc.SetAnimState("Hidden");
                }
            }

            foreach (var subloc in tavernSubLocations)
            {
                subloc.SetAnimState("Hidden");
            }

            bool dungeon_found = false;
            foreach (DungeonSequenceLocation loc in dungeonSequenceLocations)
            {
                loc.SetAnimState("Showing");

                // There is no break here, so every location sharing the selected Id gets OnClick.
                if (loc.dungeonSequence && selected_dungeon_seq && loc.dungeonSequence.Id == selected_dungeon_seq.Id)
                {
                    dungeon_found = true;
                    loc.OnClick(true);
                }
            }

            // With no selected dungeon on the map, the camera frames the main-map Campaign
            // location instead.
            if (!dungeon_found)
            {
                MapLocation campaign_loc = mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
                if (TouchCamera && campaign_loc)
                {
                    TouchCamera.ApplyOverride("Campaign", campaign_loc.gameObject);
                }
            }
        }
        else if (Campaign)
        {
            // Not the campaign game mode, but the campaign view was already open: the dungeons are
            // shown and none is selected.
            foreach (MapLocation maploc in mapLocations)
            {
                maploc.SetAnimState("Hidden");
            }

            foreach (var subloc in tavernSubLocations)
            {
                subloc.SetAnimState("Hidden");
            }

            foreach (DungeonSequenceLocation loc in dungeonSequenceLocations)
            {
                loc.SetAnimState("Showing");
            }
        }
        else if (Tavern)
        {
            // Tavern view: only the tavern sub-locations are shown.
            foreach (MapLocation maploc in mapLocations)
            {
                maploc.SetAnimState("Hidden");
            }

            foreach (var subloc in tavernSubLocations)
            {
                subloc.SetAnimState("Showing");
            }

            foreach (DungeonSequenceLocation loc in dungeonSequenceLocations)
            {
                loc.SetAnimState("Hidden");
            }
        }
        else
        {
            // Main map: only the main map locations are shown.
            foreach (MapLocation maploc in mapLocations)
            {
                maploc.SetAnimState("Showing");
            }

            foreach (var subloc in tavernSubLocations)
            {
                subloc.SetAnimState("Hidden");
            }

            foreach (DungeonSequenceLocation loc in dungeonSequenceLocations)
            {
                loc.SetAnimState("Hidden");
            }
        }
    }
}
