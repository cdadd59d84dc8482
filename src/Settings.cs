/*
 * Runs the in-game settings menu. A StateMachine on the same object, with states named "Inactive",
 * "Active" and "Languages", decides which panels show, and an ActivationController is given
 * visibility predicates in Start and ticked every frame. Update also controls Time.timeScale: it
 * stops time while the menu is active, otherwise eases toward a target speed, and keeps the screen
 * awake while auto-play heroes run. Awake must fetch the state machine before Start and Update use
 * it. Public handlers write each change through to the session player, PlayerPrefs,
 * QualitySettings, the cameras, the localisation manager and the server via CommandManager
 * packets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Settings : Singleton<Settings>
{
	public GameObject   ui;
    public GameObject   gemsDisplay;
    public TextMeshProUGUI gemsValueText;

    public Button       pauseButton;
    public Button       quitDungeon;
    public Button       resume;
    public Button       languagesButton;
    public Button       clearCacheButton;   
    public Button       downloadAllButton;
    public Button       kongButton;
    public Button       achievementsButton;
    public Button       googlePlaySignInButton;
    public Button       googlePlaySignOutButton;

    public GameObject   languagesPanel;

    public Slider       masterVolume;
    public Slider       musicVolume;
    public Slider       qualityLevel;

    public Toggle       english;
    public Toggle       german;
    public Toggle       french;
    public Toggle       italian;
    public Toggle       spanish;
    public Toggle       turkish;
    public Toggle       portuguese;
    public Toggle       traditionalChinese;
    public Toggle       simplifiedChinese;
    public Toggle       korean;
    public Toggle       japanese;
    public Toggle       russian;

    public Button       reportCheat;
    public GameObject   arenaPanel;
    public Text         arenaOpponentName;

    public Toggle       powerSaveToggle;
    public Toggle       soakTestToggle;
    public Toggle       useCollectionCardsToggle;

    /// <summary>
    /// Mirrors the "PowerSave" PlayerPrefs int, where 1 means on. Start loads it, and
    /// OnPowerSaveChanged writes it back and sets the frame rate.
    /// </summary>
    public bool powerSave
    {
        get;
        set;
    }

    /// <summary>
    /// Added to the quit button at runtime in Start, not assigned in the inspector. Update greys
    /// the button through it.
    /// </summary>
    private UIDesaturate quitDesat;

    /// <summary>
    /// Taken from this GameObject in Awake. Its CurrentState string drives both panel visibility
    /// and the time-scale branch in Update.
    /// </summary>
    private StateMachine sm;

    public StateMachine SM
    {
        get { return sm; }
    }

    protected override bool Persistent
    {
        get { return false; }
    }

    /// <summary>
    /// Receives the GameObject and predicate pairs registered in Start, and is ticked at the top of
    /// every Update.
    /// </summary>
    ActivationController activation = new ActivationController();

    private void Update()
    {
        activation.Update();

        // The slider's max is reset every frame to GetMaxAllowedQuality (3). The slider is only
        // interactable when that max is above its min, e.g. min 0 gives 3 > 0, so it is enabled,
        // while min 3 would disable it.
        if (qualityLevel)
        {
            qualityLevel.maxValue = GetMaxAllowedQuality();
            qualityLevel.interactable = GetMaxAllowedQuality() > (int)qualityLevel.minValue;
        }

        // Allow quitting only after the corresponding tutorial has been completed.
        if ( Game.Instance )
        {
            // Besides the onboarding step, a round must be in progress. The desaturation value
            // mirrors interactable: 0 when usable, 1 when greyed.
            if ( Game.Instance.GameManager.IsPlayingRound() && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowQuitDungeon" ))
            {
                quitDungeon.interactable = true;
                if ( quitDesat )
                   quitDesat.SetDesaturation(0f);
            }
            else
            {
                quitDungeon.interactable = false;
                if ( quitDesat )
                    quitDesat.SetDesaturation(1f);
            }
        }

        // Starts true so the system sleep setting is restored, unless the auto-play check below
        // clears it.
        bool resetSleepTimeout = true;

        // Inside a game, the time-scale branches are tried in order and the first match wins. An
        // open menu stops time outright. A pausing info box or an unfinished "PauseGame" step
        // eases toward 0, by 20% or 30% of the remaining gap per frame, e.g. 1 → 0.8 → 0.64 for
        // the info box. A debug speed above 1 is applied directly. During or before a round the
        // scale eases 10% per frame toward BaseGameSpeed × GameSpeed, and otherwise toward
        // BaseGameSpeed. Outside a game, timeScale is left untouched here.
        if ( Game.Instance )
        {
            // Each link (Arena instance, Opponent, player) is checked in turn because any may be
            // missing. The name is refreshed every frame.
            if ( SingletonConfig<Arena>.Instance && SingletonConfig<Arena>.Instance.Opponent != null && SingletonConfig<Arena>.Instance.Opponent.player )
            {
                arenaOpponentName.text = SingletonConfig<Arena>.Instance.Opponent.player.PlayerName;
            }

            // Set the game speed to zero if the menu is open.
            if ( sm.CurrentState == "Active" )
                Time.timeScale = 0f;
            else if ( InfoBoxUI.Instance && InfoBoxUI.Instance.ShouldPauseGame() )
                Time.timeScale = Mathf.Lerp( Time.timeScale, 0f, 0.2f );
            else if ( !SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("PauseGame") )
                Time.timeScale = Mathf.Lerp( Time.timeScale, 0f, 0.3f );
            else if ( Game.Instance.DebugGameSpeed > 1f )
                Time.timeScale = Game.Instance.DebugGameSpeed;
            else if ( Game.Instance.GameManager.IsPlayingRound() || Game.Instance.GameManager.IsWaitingToStart() )
                Time.timeScale = Mathf.Lerp( Time.timeScale, Game.Instance.BaseGameSpeed * Game.Instance.GameSpeed, 0.1f );
            else
                Time.timeScale = Mathf.Lerp( Time.timeScale, Game.Instance.BaseGameSpeed, 0.1f );
            
            // The screen only stays on while game time runs above 0.1 and the player team has
            // auto-play heroes. A paused or nearly stopped game lets the device sleep as usual.
            if (Time.timeScale > 0.1f && Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.PlayerTeam != null && Singleton<DungeonFlow>.Instance.PlayerTeam.HasAutoPlayHeroes())
            {
                resetSleepTimeout = false;
            }
        }

        if (resetSleepTimeout)
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }
        else
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }
    }

    /// <summary>
    /// Gates the clear-cache row in Start: it is shown only when a FrontEnd singleton exists.
    /// </summary>
    bool AssetBundleButtonsAvailable()
    {
        return Singleton<FrontEnd>.Instance != null;
    }

    protected override void Awake()
    {
        base.Awake();

        // Fetched here so it is ready before Start registers predicates that read sm.CurrentState.
        sm = GetComponent<StateMachine>();
    }

	void Start()
	{
        // A missing key defaults to 0, so power save starts off.
        int powerSaveInt = PlayerPrefs.GetInt("PowerSave", 0);
        powerSave = powerSaveInt == 1;
        powerSaveToggle.isOn = powerSave;

        // The main UI shows in every state except "Inactive". The languages panel shows only in
        // "Languages".
        activation.Add(ui,                  () => sm.CurrentState != "Inactive" );
        activation.Add(languagesPanel,      () => sm.CurrentState == "Languages" );

        // Hide the quit button until we are actually in a dungeon.
        activation.Add(quitDungeon.transform.parent.gameObject, () => Game.Instance != null );
        activation.Add(resume.transform.parent.gameObject,      () => Game.Instance != null);
        // These predicates always return false, so these controls stay hidden whatever the state.
        activation.Add(languagesButton.transform.parent.gameObject, () => false );
        activation.Add(clearCacheButton.transform.parent.gameObject, () => AssetBundleButtonsAvailable());
        activation.Add(achievementsButton.gameObject,           () => false );
        activation.Add(googlePlaySignInButton.gameObject,       () => false);
        activation.Add(googlePlaySignOutButton.gameObject,      () => false);
        activation.Add(soakTestToggle.transform.parent.gameObject,
            () => false );
        activation.Add(useCollectionCardsToggle.transform.parent.gameObject,
            () => false );
        // Requires a game, arena mode and a chosen opponent. The opponent name itself is filled in
        // by Update.
        activation.Add(arenaPanel.gameObject,                   () =>
        {
            return Game.Instance != null && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena && SingletonConfig<Arena>.Instance.Opponent != null;
        });
        
        // Visible in a game until ReportCheat sets CheatReported, so each Settings instance offers
        // one report.
        activation.Add(reportCheat.gameObject,                  () =>
        { 
            return Game.Instance != null && !CheatReported;
        });

        quitDesat = quitDungeon.gameObject.AddComponent<UIDesaturate>();

        // Seeds the sliders from the player's stored volumes. OnMasterVolumeChanged and
        // OnMusicVolumeChanged write them back.
        musicVolume.value  = Singleton<Session>.Instance.Player.MusicVolume;
        masterVolume.value = Singleton<Session>.Instance.Player.MasterVolume;

        clearCacheButton.onClick.AddListener( 
            () => { SingletonConfig<ContentDownloader>.Instance.CleanCache(); } );               
        
        downloadAllButton.onClick.AddListener( 
            () => { SingletonConfig<ContentDownloader>.Instance.DownloadAll(); } );
	}
    
    public void GooglePlaySignOut()
    {

    }

    /// <summary>
    /// Each target is null-checked on its own. The gem count text is only refreshed when showing,
    /// so hiding leaves the old value in place.
    /// </summary>
    public void SetGemDisplayVisibility( bool doShow )
    {
        if ( gemsDisplay != null )
        {
            gemsDisplay.gameObject.SetActive(doShow);
        }

        if ( doShow && gemsValueText != null )
        {
            gemsValueText.text = Singleton<Session>.Instance.Player.Gems.ToString();
        }
    }

    /// <summary>
    /// Clears the stored failure flag before trying again. On success, achievements are loaded with
    /// a null callback, so the result is not handled here.
    /// </summary>
    public void GooglePlaySignIn()
    {
        PlayerPrefs.SetInt("failed_google_play_authentication", 0);
            
        Social.localUser.Authenticate((bool b) => 
        {
            if ( b ) 
            {
                Social.LoadAchievements( null );
            }
        });
    }

    public void OpenPlatformAchievements()
    {
        Social.Active.ShowAchievementsUI();
    }

    /// <summary>
    /// Order matters. Keys are refunded and the run count reset, then the dungeon state machine
    /// gets "Quit" and this menu deactivates. The time scale is then set to 1, so play resumes at
    /// normal speed rather than easing up from 0 in Update.
    /// </summary>
    public void QuitDungeon()
    {
        // Refund the keys to the player for exiting the dungeon.
        Singleton<DungeonFlow>.Instance.PayKeysForDungeon(true);        
        Singleton<DungeonFlow>.Instance.NumberOfRuns = 0;

        Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        sm.SendEvent("Deactivate");
        
        Time.timeScale = 1.0f;

        Analytics.OnQuitBattle();

        // Only in arena mode: the arena gets OnQuit and then its Quit flag.
        if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
        {
            SingletonConfig<Arena>.Instance.OnQuit();

            SingletonConfig<Arena>.Instance.Quit = true;
        }

        // Reports the battle end using whatever Success value the dungeon flow holds at this
        // point.
        Singleton<BragManager>.Instance.OnBattleEnd(Singleton<DungeonFlow>.Instance.GameMode, Singleton<DungeonFlow>.Instance.Success);
    }

    private bool CheatReported = false;

    public void ReportCheat()
    {
        // Set before the mode check, so the report button hides even when no command is sent.
        CheatReported = true;
        // A report is only sent in Pit mode with a known opponent, carrying that opponent's name
        // and playerId.
        if (Game.Instance != null && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit && SingletonConfig<Pit>.Instance.Opponent != null)
        {
            CommandManager.Command cmd = new CommandManager.Command();

            cmd.cmd = "report_cheat";
            cmd.args.Add("name", SingletonConfig<Pit>.Instance.Opponent.player.PlayerName);
            cmd.args.Add("playerId", SingletonConfig<Pit>.Instance.Opponent.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);

            // The response is only logged, and true is always returned.
            packet.validate = delegate(object command_response)
                {
                    Debug.Log("Server response: " + command_response);
                    
                    return true;
                };

            // Uses SendImmediate, whereas OnLanguageChanged hands its packet to AddPacket.
            Singleton<CommandManager>.Instance.SendImmediate(packet);
        } 
    }

    /// <summary>
    /// On entering "Active", analytics are logged only when coming from "Inactive", not when
    /// returning from "Languages". The download-all row shows only in the front end while content
    /// remains undownloaded, and the quality slider is synced to the current level. Audio prefs are
    /// saved only on an "Active" → "Inactive" transition. Entering "Languages" ticks the toggle for
    /// the active language.
    /// </summary>
    public void OnStateMachineStateChange( StateMachine.StateChange change )
    {
        if (change.To == "Active")
        {
            if (change.From == "Inactive")
            {
                Analytics.OnNavAction("settings", "main_area", "enter");
            }

           if (Singleton<FrontEnd>.Instance != null && !SingletonConfig<ContentDownloader>.Instance.AllDownloaded)
            {
                downloadAllButton.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                downloadAllButton.transform.parent.gameObject.SetActive(false);
            }

            qualityLevel.value = QualitySettings.GetQualityLevel();
        }
        else if (change.To == "Inactive" && change.From == "Active")
        {
            Singleton<Session>.Instance.Player.SaveAudioPreferences();
        }
        else if (change.To == "Languages")
        {
            SetLanguage();
        }
    }

    public void OnMasterVolumeChanged()
    {
        // Only stored on the player here. It is persisted when the menu closes through
        // SaveAudioPreferences.
        Singleton<Session>.Instance.Player.MasterVolume = masterVolume.value;
    }

    public void OnMusicVolumeChanged()
    {
        Singleton<Session>.Instance.Player.MusicVolume = musicVolume.value;

        // Unlike master volume, music volume is also pushed to the MusicManager at once.
        Singleton<MusicManager>.Instance.SetMusicVolume(Singleton<Session>.Instance.Player.MusicVolume);
    }	

    public static int GetMaxAllowedQuality()
    {
        // Evaluates to 3, which is both the slider's max and the threshold in
        // AllowScreenSpaceEffects.
        int adjusted_max_level = 4 - 1;
        return adjusted_max_level;
    }
    
    public void OnPowerSaveChanged()
    {
        // Persisted immediately. Power save caps the frame rate at 15, otherwise at 30.
        this.powerSave = powerSaveToggle.isOn;
        int powerSaveInt = powerSave ? 1 : 0;
        PlayerPrefs.SetInt("PowerSave", powerSaveInt);
        PlayerPrefs.Save();        
        
        if (powerSave)
        {
            Application.targetFrameRate = 15;
        }
        else
        {
            Application.targetFrameRate = 30;
        }
    }

    public void OnSoakTestChanged()
    {
    }
    
    public void OnUseCollectionCardsChanged()
    {
    }

    public void OnQualityChanged()
    {
        // Rounds the slider value to a level index, e.g. 2.6 → 3, 1.4 → 1.
        int quality_level = (int)Mathf.Round( qualityLevel.value );

        // The second argument, applyExpensiveChanges, is true, so costly settings such as
        // anti-aliasing are applied too.
        QualitySettings.SetQualityLevel( quality_level, true );

        QualityLevelActivator.OnUpdateQualityLevel();

        PlayerPrefs.SetInt("GraphicsQuality", quality_level );
        PlayerPrefs.Save();

        // Reapplies the fog and bloom choice to each camera that currently exists. ProcessCam
        // ignores null cameras.
        if ( Game.Instance )
        {
            ProcessCam( Game.Instance.MainCamera );
        }

        if ( Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera )
        {
            ProcessCam( Singleton<WorldMap>.Instance.TouchCamera.GetComponent<Camera>() );
        }

        if (Singleton<VillainTowerManager>.Instance != null)
        {
            ProcessCam(Singleton<VillainTowerManager>.Instance.villainTowerCamera);
        }

    }   

    /// <summary>
    /// Only one fog component is used at a time. At quality 3 or above, GlobalFog and bloom are
    /// used. Below that, FastFog is used and bloom is off. On the campaign map or in the gauntlet,
    /// enableGlobalFog is false, which disables whichever fog would be used. Components missing
    /// from the camera are skipped.
    /// </summary>
    public void ProcessCam( Camera cam = null)
    {        
        if ( cam == null )
            return;

        FastFog fog         = cam.GetComponent<FastFog>();
        GlobalFog globalFog = cam.GetComponent<GlobalFog>();
        MobileBloom bloom   = cam.GetComponent<MobileBloom>();

        bool enableGlobalFog = true;

        if ( Singleton<WorldMap>.Instance != null )
        {
            // if we are on the campaign map or in the gauntlet, fog is always disabled
            if ( Singleton<WorldMap>.Instance.Campaign || Singleton<WorldMap>.Instance.IsGauntletOpen )
            {
                enableGlobalFog = false;
            }
        }

        if ( AllowScreenSpaceEffects() )
        {
            if ( fog )
                fog.enabled = false;

            if ( globalFog )
                globalFog.enabled = enableGlobalFog;

            if ( bloom )
                bloom.enabled = true;
        }
        else
        {
            if ( globalFog )
                globalFog.enabled = false;

            if ( fog )
                fog.enabled = enableGlobalFog;

            if ( bloom )
                bloom.enabled = false;
        }
    }

    public static bool AllowScreenSpaceEffects()
    {
        // With the slider capped at 3, only its top position enables these effects.
        return QualitySettings.GetQualityLevel() >= 3;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Restores normal speed so destroying the menu while it is open does not leave the game
        // frozen at time scale 0.
        Time.timeScale = 1.0f;
    }

    void SetLanguage()
    {
        // Ticks the toggle matching the active language. Any unrecognised name falls through to
        // English. The names must match the strings used in OnLanguageChanged, e.g. "Brazilian
        // Portuguese".
        switch (Singleton<LocalisationManager>.Instance.ActiveLanguage )
        {
        case "French":
            french.isOn = true;
            break;
        case "German":
            german.isOn = true;
            break;
        case "Italian":
            italian.isOn = true;
            break;
        case "Spanish":
            spanish.isOn = true;
            break;
        case "TraditionalChinese":
            traditionalChinese.isOn = true;
            break;
        case "SimplifiedChinese":
            simplifiedChinese.isOn = true;
            break;
        case "Korean":
            korean.isOn = true;
            break;
        case "Japanese":
            japanese.isOn = true;
            break;
        case "Russian":
            russian.isOn = true;
            break;
        case "Turkish":
            turkish.isOn = true;
            break;
        case "Brazilian Portuguese":
            portuguese.isOn = true;
            break;
        case "English":
        default:
            english.isOn = true;
            break;
        }
    }

    public void OnLanguageChanged()
    {
        // The first ticked toggle in this order wins. If none is ticked, map stays empty and the
        // method returns without changes.
        string map = string.Empty;

        if (this.english.isOn)
        {
            map = "English";
        }
        else if (this.french.isOn)
        {
            map = "French";
        }
        else if (this.german.isOn)
        {
            map = "German";
        }
        else if (this.italian.isOn)
        {
            map = "Italian";
        }
        else if (this.spanish.isOn)
        {
            map = "Spanish";
        }
        else if ( this.portuguese.isOn )
        {
            map = "Brazilian Portuguese";
        }
        else if ( this.turkish.isOn )
        {
            map = "Turkish";
        }
        else if ( this.traditionalChinese.isOn )
        {
            map = "TraditionalChinese";
        }
        else if ( this.simplifiedChinese.isOn )
        {
            map = "SimplifiedChinese";
        }
        else if ( this.korean.isOn )
        {
            map = "Korean";
        }
        else if ( this.japanese.isOn )
        {
            map = "Japanese";
        }
        else if ( this.russian.isOn )
        {
            map = "Russian";
        }

        if (map == string.Empty)
        {
            return;
        }

        // Don't set it if we don't need to.
        if (Singleton<LocalisationManager>.Instance.ActiveLanguage == map)
        {
            return;
        }

        // Don't set it if it is currently changing.
        if ( Singleton<LocalisationManager>.Instance.SwitchingLanguage )
        {
            return;
        }

        // The coroutine runs on this MonoBehaviour, so Unity stops it if this object is disabled
        // or destroyed. The choice is saved to PlayerPrefs under "language".
        StartCoroutine(Singleton<LocalisationManager>.Instance.SetLanguage(map));

        PlayerPrefs.SetString("language", map );
        PlayerPrefs.Save();

        // Tell the server that we changed our language settings.
        CommandManager.Command cmd = new CommandManager.Command();

        // The server is sent the same language string that was applied locally.
        cmd.cmd = "set_language";
        cmd.args.Add("language", map);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    public void OpenKongregateWindow()
    {      
        KongregateAPI.GetAPI().Mobile.OpenKongregateWindow();
    }
}
