/*
 * Runs the client's connection and login flow with the game server, driven by a StateMachine on
 * the same object. OnStateMachineStateChange reacts to each entered state by queuing an HTTP
 * request through HTTPRequestManager, and that request's callback sends an event such as
 * "Success", "NewDevice" or "Maintenance" back to the machine. The flow shares state across those
 * steps: playerId is filled by the device-check or new-player step and sent by login, and
 * sessionKey comes from login and is reused by the periodic regenerate, heartbeat and player-id
 * requests. Awake fixes the server type, logging, graphics quality and frame rate, and the device
 * id persists in PlayerPrefs across launches.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BestHTTP;

public class Session : Singleton<Session>
{
    /// <summary>
    /// Sent with the version check and the login, and compared with the submission-version response
    /// to decide whether to move to the Submission environment.
    /// </summary>
    public static string version = "0.2.0";

    public enum ServerType
    {
        Local,
        Staging,
        Release,
        Submission,
        Production
    }

    /// <summary>
    /// Read by GetUri on every request, so switching it at runtime to Submission redirects all
    /// later requests to that host.
    /// </summary>
    private ServerType serverType;
    private string playerId;
    private string sessionKey;
    private float pauseTime;
    private long sessionNumber;
    public List<GameObject> sessionObjectPrefabs;
    /// <summary>
    /// Sixteen random bytes from a new GUID, regenerated on every launch in Awake.
    /// </summary>
    private byte[] protectionBytes;
    /// <summary>
    /// Starts as "CheckConnectivity" so a resume with no recorded pause falls through to sending
    /// "Resume".
    /// </summary>
    private string pauseState = "CheckConnectivity";
    /// <summary>
    /// Filled once from sessionObjectPrefabs on the first connectivity check and emptied by
    /// DestroySessionObjects, after which the next check recreates them.
    /// </summary>
    private List<GameObject> sessionObjects = new List<GameObject>();

    public bool ShouldAuthenticateSocialUser
    {
        get;
        set;
    }
	
	public Player Player
	{
		get;
		set;
	}

    public static bool ShouldCheckSocialAccountProgress
    {
        get;
        set;
    }

    public static bool ShouldCompleteKongregateLoginObjective
    {
        get;
        set;
    }

    public ServerType GetServerType()
	{
		return serverType;
	}

    /// <summary>
    /// True only when this class pushed the connecting UI itself, so the LoggedIn step pops only
    /// what it pushed.
    /// </summary>
    private bool ShouldPopConnectingUI
    {
        get;
        set;
    }
    public bool HasSentSessionStartEvent
    {
        get;
        set;
    }

    public string LocalServerIP
    {
        get;
        set;
    }

    /// <summary>
    /// Sets up logging, server target, device-specific graphics and frame rate before the base
    /// singleton setup runs, then clears Player and the pop flag.
    /// </summary>
    protected override void Awake()
	{
        // Debug builds keep all log types, while other builds keep only asserts.
        if (Debug.isDebugBuild)
        {
            Debug.unityLogger.filterLogType = LogType.Log;
        }
        else
        {
            Debug.unityLogger.filterLogType = LogType.Assert;
        }

        LocalServerIP = null;

        // With this assignment the Local branch below is not taken; when it is, a missing or blank
        // LocalServerIP text resource falls back to Staging.
        serverType = Session.ServerType.Production;

        if(serverType == ServerType.Local)
        {
            TextAsset textAsset = Resources.Load("LocalServerIP") as TextAsset;
            LocalServerIP = (textAsset != null) ? textAsset.text.Trim() : null;

            if(LocalServerIP == null || LocalServerIP.Length == 0)
            {
                Debug.LogError("Local Server IP could not be found - reverting to staging");
                serverType = ServerType.Staging;
            }
            else
            {
                Debug.Log("Local Server IP: " + LocalServerIP);
            }
        }

        Debug.Log("ServerType: " + serverType);

        ShouldAuthenticateSocialUser = true;

        protectionBytes = Guid.NewGuid().ToByteArray();

        int allowedQuality = Settings.GetMaxAllowedQuality();

        // A saved quality above the device's allowed maximum is clamped and written back, so a
        // saved 4 with an allowed maximum of 2 becomes 2 in both QualitySettings and PlayerPrefs.
        if (PlayerPrefs.HasKey("GraphicsQuality"))
        {
            int graphicsQuality = PlayerPrefs.GetInt("GraphicsQuality");

            if(graphicsQuality > allowedQuality)
            {
                graphicsQuality = allowedQuality;
                PlayerPrefs.SetInt("GraphicsQuality", graphicsQuality);
            }

            QualitySettings.SetQualityLevel(graphicsQuality, true);
        }
        else
        {
            int graphicsQuality = 3;
            
            // Without a saved value, level 2 is used, lowered to the allowed maximum if needed,
            // and saved so later launches take the branch above.
            graphicsQuality = 2;
            
            if(graphicsQuality > allowedQuality)
                graphicsQuality = allowedQuality;

            QualitySettings.SetQualityLevel(graphicsQuality, true);
            PlayerPrefs.SetInt("GraphicsQuality", graphicsQuality);
        }

        // A stored PowerSave of exactly 1 gives 15 fps, and any other value, including a missing
        // key, gives 30 fps.
        int powerSave = PlayerPrefs.GetInt("PowerSave", 0);

        if(powerSave == 1)
        {
            Application.targetFrameRate = 15;
        }
        else
        {
            Application.targetFrameRate = 30;
        }

        ShouldCheckSocialAccountProgress = true;
        
		base.Awake();

		Player = null;
		ShouldPopConnectingUI = false;
	}

	/// <summary>
	/// Wraps the index over the 16 bytes, so i = 35 returns byte 3; i must be non-negative because
	/// C# remainder keeps the sign.
	/// </summary>
	public byte GetProtectionByte(int i)
	{
		return protectionBytes[i % protectionBytes.Length];
	}

    void Start()
    {
        // Fires immediately and then every 300 seconds, but RegenerateSession only sends anything
        // while the state is "LoggedIn".
        InvokeRepeating("RegenerateSession", 0.0f, 300.0f);
    }

    void RegenerateSession()
    {
        StateMachine stateMachine = GetComponent<StateMachine>();
        
        if(stateMachine.CurrentState == "LoggedIn")
        {
            // The response is ignored, since the request only keeps the server-side session alive
            // using the current player id and session key.
            HTTPRequest regenerateRequest = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/regeneratesession")), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response) 
            {
            });

            regenerateRequest.AddField("player", PlayerId);
            regenerateRequest.AddField("sessionKey", SessionKey);
        
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(regenerateRequest);
        }
    }

    #region Auth
    public void ReceivedMemoryWarning(string param)
    {
        Debug.Log("Session:ReceivedMemoryWarning - force a collect...");
        
        // Forces a full garbage collection; the param argument is not read.
        GC.Collect();
    }

	/// <summary>
	/// Returns early when the API is unavailable or the user is a guest. Otherwise it asks the
	/// server whether this social user id already has an account, and only when it does not, links
	/// the current device to it.
	/// </summary>
	public void BindSocialAccountIfNeeded()
    {
        if(KongregateAPI.KongregateAPI.GetAPI() == null)
        {
            return;
        }
        
        if(KongregateAPI.KongregateAPI.GetAPI().Services.IsGuest())
        {
            return;
        }

        string userId = KongregateAPI.KongregateAPI.GetAPI().Services.GetUserId().ToString();

        HTTPRequest existsRequest = new HTTPRequest(new Uri(GetUri(string.Format("v1/auth/socialaccountexists?userId={0}", userId))), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response)
        {
            JObject result = JObject.Parse(response.DataAsText);
            
            if(!((bool) result["exists"]))
            {
                BindSocialAccount();
            }
        });
        
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(existsRequest);
    }

    /// <summary>
    /// Posts the device id with the social user id, and the response is ignored.
    /// </summary>
    private void BindSocialAccount()
    {
        HTTPRequest request = new HTTPRequest(new Uri(GetUri("v1/auth/socialaccountassoc")), HTTPMethods.Post, delegate (HTTPRequest inner_request, HTTPResponse inner_response)
        {
        });
        request.AddField("deviceId", DeviceId);
        request.AddField("userId", string.Format("{0}", KongregateAPI.KongregateAPI.GetAPI().Services.GetUserId()));
       
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);

        Debug.Log("Trying to associate current progress with Kongregate account");
    }

    /// <summary>
    /// Runs once per arming of the flag, which Awake and every resume from pause set to true. If
    /// the social account is already linked to a different device that has a player, it offers to
    /// switch to that player.
    /// </summary>
    public void CheckForSocialAccountProgress()
    {
        if(ShouldCheckSocialAccountProgress)
        {
            ShouldCheckSocialAccountProgress = false;

            if(!KongregateAPI.KongregateAPI.GetAPI().Services.IsGuest())
            {
                HTTPRequest progressRequest = new HTTPRequest(
                    new Uri(GetUri(string.Format("v1/auth/socialaccountexists?userId={0}", KongregateAPI.KongregateAPI.GetAPI().Services.GetUserId()))), 
                    HTTPMethods.Get, 
                    delegate (HTTPRequest request, HTTPResponse response)
                    {
                        JObject result = JObject.Parse(response.DataAsText);
                        
                        Debug.Log("[KONGWEBGL] CHECKFORSOCIALACCOUNTPROGRESS RESPONSE:" + response.DataAsText);
                        
                        if((bool) result["exists"])
                        {
                            string deviceId = (string) result["data"]["deviceId"];

                            if(deviceId != DeviceId && result["data"]["players"][0] != null)
                            {
                                // The stored fame level is shown plus one, so a stored 4 is
                                // displayed as level 5.
                                Singleton<MessageBoxManager>.Instance.Enqueue(
                                    string.Format("This Kongregate account is linked to {0}' progress (Fame level {1}). To save the current progress, sign into a different Kongregate account. Do you want to load {0}'s progress?".Localise("FE_LOAD_EXISTING_SAVE"), result["data"]["players"][0]["name"], (int) result["data"]["players"][0]["fameLevel"] + 1),
                                    false,
                                    new List<MessageBox.ButtonData>()
                                    {
                                        new MessageBox.ButtonDataAction
                                        (
                                            "FE_YES".Localise(),
                                            o =>
                                            {
                                                Debug.Log("Device id linked with current Kongregate account: " + deviceId);

                                                // Overwriting and saving the stored device id makes
                                                // DeviceId return the linked id after the reboot, so
                                                // the login that follows uses that player's
                                                // progress.
                                                PlayerPrefs.SetString("DeviceId", deviceId);
                                                PlayerPrefs.Save();
                                                Debug.Log(DeviceId);
                                                Reboot();
                                            }, 
                                            MessageBox.ButtonData.ButtonType.Generic
                                        ),
                                        new MessageBox.ButtonData
                                        (
                                            "FE_NO".Localise(),
                                            MessageBox.ButtonData.ButtonType.Cancel
                                        )
                                    }
                                );
                            }
                        }
                    }
                );

                SingletonConfig<HTTPRequestManager>.Instance.AddRequest(progressRequest);
            }
        }
    }
    #endregion

    #region Session
    /// <summary>
    /// Picks the base address for the current server type and appends the suffix unchanged. For
    /// example, "ping" on Staging yields the staging host followed by "ping". Local uses the IP
    /// read in Awake on port 9000, and an unmatched type leaves the base empty so only the suffix
    /// is returned.
    /// </summary>
    public string GetUri(string suffix)
	{
		string uri = string.Empty;
		
		switch(serverType)
		{
            case ServerType.Local:
                uri = string.Format("http://{0}:9000/", LocalServerIP);
                break;
            case ServerType.Staging:
                uri = "https://battlehand2-game-staging.example/";
                break;
            case ServerType.Release:
                uri = "https://battlehand2-game-release.example/";
                break;
            case ServerType.Submission:
                uri = "https://battlehand2-game-submission1.example/";
                break;
            case ServerType.Production:
                uri = "https://battlehand2-game-android.example/";
                break;
            default:
				break;
		}

		return uri + suffix;
	}

	public string PlayerId
	{
		get { return playerId; }
	}

	public string SessionKey
	{
		get { return sessionKey; }
	}

    public long SessionNumber
    {
        get { return sessionNumber; }
    }

    /// <summary>
    /// Created lazily as a GUID string on first read and saved at once, so every later read returns
    /// the same id until CheckForSocialAccountProgress overwrites it.
    /// </summary>
    public string DeviceId
    {
        get
        {
            if (PlayerPrefs.HasKey("DeviceId"))
            {
                return PlayerPrefs.GetString("DeviceId");
            }

            string newDeviceId = Guid.NewGuid().ToString();
            Debug.Log("No DeviceId found - generating a new one");
            PlayerPrefs.SetString("DeviceId", newDeviceId);
            PlayerPrefs.Save();

            return newDeviceId;
        }
    }

    /// <summary>
    /// Cancels connecting UI, reloads the "eventsystem" level, drops queued requests so no old
    /// callbacks drive the machine, then sends "Reset" to restart the flow.
    /// </summary>
    public void Reboot()
    {
        Singleton<ConnectingUI>.Instance.CancelAll();

        Singleton<AsyncLevelLoader>.Instance.LoadLevel("eventsystem");
        SingletonConfig<HTTPRequestManager>.Instance.ClearPendingRequests();
        GetComponent<StateMachine>().SendEvent("Reset");
    }

	/// <summary>
	/// Must be started as a coroutine, and it delays the reboot until the current frame has
	/// finished rendering.
	/// </summary>
	IEnumerator RebootNextFrame()
	{
		yield return new WaitForEndOfFrame();
		Reboot();
	}

	/// <summary>
	/// Stops this object's coroutines, then asks each session object to stop its own coroutines
	/// before destroying it. Clearing the list and Player lets the next connectivity check create
	/// fresh instances.
	/// </summary>
	public void DestroySessionObjects()
	{
		StopAllCoroutines();

		foreach(GameObject gameObject in sessionObjects)
		{
			gameObject.SendMessage("StopAllCoroutines");
			Destroy(gameObject);
		}

		sessionObjects.Clear();
		Player = null;
	}

    /// <summary>
    /// Uses a 5-second connect timeout, and an aborted request is ignored. The first successful
    /// contact pulls server config patches and then starts the content download for the current
    /// server type, and later pings just report "Success".
    /// </summary>
    private void Ping()
    {
        HTTPRequest sslPing = new HTTPRequest(new Uri(GetUri("ping")), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response)
        {
            if(request.State == HTTPRequestStates.Aborted)
            {
                return;
            }

            if(!SingletonConfig<ContentDownloader>.Instance.Initialised)
            {
                Singleton<ConfigPatchManager>.Instance.PullServerPatches(()=>
                {
                    StartCoroutine(SingletonConfig<ContentDownloader>.Instance.Initialise(serverType));
                });
            }
            else
            {
                Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Success");
            }
        });
        sslPing.ConnectTimeout = TimeSpan.FromSeconds(5.0);
        
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(sslPing);
    }

	/// <summary>
	/// Handles each entered state with its own branch, and the LoggedIn handling at the end is a
	/// separate check that also runs after any branch above.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
        if(change.To == "CheckConnectivity" || change.To == "Reconnect")
        {
            SingletonConfig<HTTPRequestManager>.Instance.SetCheckConnectionMode();
			
			// Pushes the connecting UI only when it is not already visible, and records that it
			// did so the LoggedIn step can pop it.
			if (!Singleton<ConnectingUI>.Instance.IsShowing())
			{
				Singleton<ConnectingUI>.Instance.Push();
				ShouldPopConnectingUI = true;
			}

            // Session objects are created only when none exist. The one carrying a Player
            // component becomes Player and is kept alive across scene loads.
            if(sessionObjects.Count == 0)
            {
                Debug.Log("Creating session objects");
			
			    foreach(GameObject sessionObject in sessionObjectPrefabs)
			    {
			    	GameObject createdObject = Instantiate(sessionObject);
			    	sessionObjects.Add(createdObject);
			    	
			    	if(createdObject.GetComponent<Player>() != null)
			    	{
			    		Player = createdObject.GetComponent<Player>();
			    		DontDestroyOnLoad(createdObject);
			    	}
			    }
            }

            bool networkAvailable = false;
            
            Debug.Log("Application.internetReachability " + Application.internetReachability);

            // Only carrier data or local network reachability counts as available, and
            // NotReachable leaves the flag false.
            switch(Application.internetReachability)
            {
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    networkAvailable = true;
                    break;
            }
		
			// Local skips the reachability test. Production first asks the submission-version
			// service before pinging, and the other server types ping directly.
			if(serverType != ServerType.Local && !networkAvailable)
			{
				GetComponent<StateMachine>().SendEvent("NetworkFailure");
			}
            else if(serverType == ServerType.Production)
			{
                var platform = "ios";
                platform = "google";

                HTTPRequest versionPing = new HTTPRequest(
                    new Uri("https://submission-version.example/prod/submissionversion?game=bh2&platform=" + platform), 
                    HTTPMethods.Get, 
                    delegate (HTTPRequest request, HTTPResponse response)
                    {
                        Debug.Log("Submission version: " + response.DataAsText);
                        // A response equal to this client's version switches to Submission before
                        // Ping, so the ping and every later request go to the submission host.
                        // "maintenance" sends "Maintenance" and skips the ping.
                        if(response.DataAsText == version && serverType == ServerType.Production)
                        {
                            Debug.Log("This client version is currently in submission - switching back to submission environment");
                            serverType = ServerType.Submission;
                        }
                        else if(response.DataAsText == "maintenance")
                        {
                            GetComponent<StateMachine>().SendEvent("Maintenance");
                            return;
                        }
                        
                        Ping();
                    }
                );
                versionPing.UseAlternateSSL = true;

                SingletonConfig<HTTPRequestManager>.Instance.AddRequest(versionPing,false);
            }
            else
            {
                Ping();
            }
        }
        else if(change.To == "CheckVersion")
        {
            // Any non-aborted response counts as "Success", and the body is not inspected here.
            SingletonConfig<HTTPRequestManager>.Instance.SetLoginMode();

            HTTPRequest request = new HTTPRequest(new Uri(GetUri(string.Format("v1/check/version?version={0}", version))), HTTPMethods.Get, delegate (HTTPRequest version_request, HTTPResponse version_response)
            {
                if(version_request.State == HTTPRequestStates.Aborted)
                {
                    return;
                }

                GetComponent<StateMachine>().SendEvent("Success");
            });
            
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
        }
        else if(change.To == "CheckDeviceOnServer")
        {
            // Initialises the social SDK, passing whether this is the Production server.
            Singleton<KongregateGameObject>.Instance.Initialise(serverType == ServerType.Production);

            HTTPRequest deviceRequest = new HTTPRequest(new Uri(GetUri(string.Format("v1/auth/deviceexists?deviceId={0}", DeviceId))), HTTPMethods.Get, delegate (HTTPRequest request, HTTPResponse response)
            {
                if(request.State == HTTPRequestStates.Aborted)
                {
                    return;
                }

                JObject result = JObject.Parse(response.DataAsText);
                
                // An existing device takes the first player id in the response for the later
                // login, and an unknown device goes to the "NewDevice" path.
                if((bool) result["exists"])
                {
                    playerId = (string) result["data"]["players"][0];
                    GetComponent<StateMachine>().SendEvent("Success");
                }
                else
                {
                    GetComponent<StateMachine>().SendEvent("NewDevice");
                }
            });
            
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(deviceRequest);
        }
        else if(change.To == "New")
        {
            // Registers this device with an empty name and keeps the returned playerId for the
            // login step.
            HTTPRequest newRequest = new HTTPRequest(new Uri(GetUri("v1/auth/new")), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response)
            {
                if(request.State == HTTPRequestStates.Aborted)
                {
                    return;
                }

                Dictionary<string, string> newPlayerResponse = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.DataAsText);
                
                playerId = newPlayerResponse["playerId"];
                
                GetComponent<StateMachine>().SendEvent("Success");
            });
            
            newRequest.AddField("deviceId", DeviceId);
            newRequest.AddField("name", string.Empty);

            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(newRequest);
        }
        else if(change.To == "Login")
        {
            
            // Stores the session key and hands it to the request manager, then loads A/B test
            // patches and experiments into ConfigPatchManager and marks it ready. It sets the
            // session count when present and passes subscriptions to the shop before reporting
            // "Success".
            HTTPRequest loginRequest = new HTTPRequest(new Uri(GetUri("v1/auth/devicelogin")), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response)
            {
                if(request.State == HTTPRequestStates.Aborted)
                {
                    return;
                }

                Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
                
                sessionKey = result["sessionKey"] as string;
                SingletonConfig<HTTPRequestManager>.Instance.UpdateSessionKey(sessionKey);
                Debug.Log("Player logged in successfully");
                Debug.Log("Device id: " + DeviceId);
                Debug.Log("Player id: " + playerId);
                Debug.Log("Session key received");

                IronSource.Agent.setUserId(playerId);
                IronSource.Agent.init ("YOUR_IRONSOURCE_APP_KEY");

                Dictionary<string, object> testResult =  JsonConvert.DeserializeObject<Dictionary<string, object>>(result["abtesting"].ToString());
                Dictionary<string, object> patches =  JsonConvert.DeserializeObject<Dictionary<string, object>>(testResult["patches"].ToString());

                foreach(var patch in patches.Keys)
                {
                    Singleton<ConfigPatchManager>.Instance.AddPatch(patch, patches[patch].ToString());
                }

                Dictionary<string, string> experiments =  JsonConvert.DeserializeObject<Dictionary<string, string>>(testResult["experiments"].ToString());

                Singleton<ConfigPatchManager>.Instance.Tests = experiments;
                Singleton<ConfigPatchManager>.Instance.Ready = true;

                if(result.ContainsKey("numSessions"))
                {
                    // Json.NET deserializes whole numbers into object values as long, which is why
                    // the direct cast works.
                    sessionNumber = (long) result["numSessions"];
                }
                
                SingletonConfig<Shop>.Instance.InitialiseSubscriptions(result["subscriptions"].ToString());
                
                GetComponent<StateMachine>().SendEvent("Success");
            });

            // playerId here is whatever the device-check or new-player step stored earlier.
            loginRequest.AddField("deviceId", DeviceId);
            loginRequest.AddField("playerId", playerId);
            loginRequest.AddField("version", version);
            
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(loginRequest);
        }
        else if(change.To == "KickedOut")
        {
            // The warning defaults to a server error and is replaced for the "DownloadFailed" and
            // "Banned" triggers.
            string warning = "SESSION_SERVER_ERROR";
            
            if(change.EventTrigger == "DownloadFailed")
            {
                warning = "SESSION_DOWNLOAD_FAILED";
            }
            else if(change.EventTrigger == "Banned")
            {
                warning = "SERVER_CHEATER_BANNED";
            }

            Singleton<ConnectingUI>.Instance.CancelAll();
            // The connecting UI stays disabled while the message is up, and OK re-enables it and
            // reboots the whole session.
            Singleton<ConnectingUI>.Instance.Enabled = false;
            
            Singleton<MessageBoxManager>.Instance.Enqueue(
                Singleton<LocalisationManager>.Instance.GetLocalisedText(warning),
                true,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction
                    (
                        "FE_OK".Localise(), 
                        o=>
                        {
                            Singleton<ConnectingUI>.Instance.Enabled = true;
                            Reboot(); 
                        },
                        MessageBox.ButtonData.ButtonType.Generic
                    )
                }
            );

            Debug.Log("You have been kicked out!!!! (Event trigger: " + change.EventTrigger + ")");
        }
        else if(change.To == "RecoverableDisconnect")
        {
            // Unlike a kick-out, Retry only re-enables the connecting UI and sends "Resume" to
            // continue from the current state.
            Singleton<ConnectingUI>.Instance.CancelAll();
			Singleton<ConnectingUI>.Instance.Enabled = false;

            string warning = "SESSION_CANNOT_CONNECT";
			
			if(change.EventTrigger == "Maintenance")
			{
				warning = "UI_SERVERS_DOWN_FOR_MAINTENANCE";
			}

            Singleton<MessageBoxManager>.Instance.Enqueue(
                warning.Localise(),
                false,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction
                    (
                        "FE_RETRY".Localise(), 
                        ((x)=>
                        {
                            Singleton<ConnectingUI>.Instance.Enabled = true;
                            GetComponent<StateMachine>().SendEvent("Resume");
                        }),
                        MessageBox.ButtonData.ButtonType.Generic
                    )
                }
            );

            Debug.Log("You are disconnected, but you can retry!!!!");
        }
        else if(change.To == "ForceUpgrade")
        {
            Singleton<ConnectingUI>.Instance.CancelAll();

            Singleton<MessageBoxManager>.Instance.Enqueue(
                Singleton<LocalisationManager>.Instance.GetLocalisedText("SESSION_FORCE_UPGRADE"),
                false,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction
                    (
                        "FE_OK".Localise(), 
                        ((x)=> 
                        { 
                            // Opens the app's store page, and the client stays in this state until
                            // a later resume from pause reboots it.
                            Application.OpenURL("market://details?id=com.kongregate.mobile.battlehand2.google");
                        }),
                        MessageBox.ButtonData.ButtonType.Generic
                    )
                }
            );

            Debug.Log("You are using an unsupported version!!!!");
        }

		// Pops the connecting UI only if this class pushed it, tells GameFlow the session started
		// and switches the request manager to logged-in mode.
		if(change.To == "LoggedIn")
		{
			if(ShouldPopConnectingUI)
			{
				Singleton<ConnectingUI>.Instance.Pop();
				ShouldPopConnectingUI = false;
			}
			
			GameFlow.Instance.GetComponent<StateMachine>().SendEvent("SessionStarted");
			SingletonConfig<HTTPRequestManager>.Instance.SetLoggedInMode();

			// Coming back from "Reconnect" also sends a heartbeat with the existing player id and
			// session key.
			if(change.From == "Reconnect")
			{
				HTTPRequest heartbeatRequest = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/heartbeat")), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response)
				{
				});

				heartbeatRequest.AddField("player", PlayerId);
				heartbeatRequest.AddField("sessionKey", SessionKey);

				SingletonConfig<HTTPRequestManager>.Instance.AddRequest(heartbeatRequest);
			}
		}
	}

	/// <summary>
	/// On pause it records the current state and time and sends "Pause". On resume it re-arms the
	/// social progress check and then resumes, except that kicked-out or disconnected states keep
	/// their message and a pending force upgrade reboots.
	/// </summary>
	void OnApplicationPause(bool pause)
	{
        IronSource.Agent.onApplicationPause(pause);
		Chat.OnApplicationPause(pause);
		
		if(pause)
		{
			pauseState = GetComponent<StateMachine>().CurrentState;
			pauseTime = Time.realtimeSinceStartup;
			GetComponent<StateMachine>().SendEvent("Pause");
		}
		else
		{
            ShouldCheckSocialAccountProgress = true;

			if(pauseState == "KickedOut" || pauseState == "RecoverableDisconnect")
			{
				return;  // Don't change the state
			}
			else if(pauseState == "ForceUpgrade")
            {
                Reboot();
            }
			else
			{
				GetComponent<StateMachine>().SendEvent("Resume");
			}
		}
	}

    /// <summary>
    /// Reads the player id from the social SDK's analytics and, only when it is non-empty, sends it
    /// with the current session credentials and logs the response.
    /// </summary>
    public void SetKongregatePlayerId()
    {
        string kong_player_id = KongregateAPI.KongregateAPI.GetAPI().Analytics.GetAutoStringProperty("player_id");

        if(!string.IsNullOrEmpty(kong_player_id))
        {
            Debug.Log("KONGREGATE PLAYER ID: " + kong_player_id);

            HTTPRequest kongRequest = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/kongplayerid")), HTTPMethods.Post, delegate (HTTPRequest request, HTTPResponse response)
            {
                Debug.Log(response.DataAsText);
            });

            kongRequest.AddField("player", PlayerId);
            kongRequest.AddField("sessionKey", SessionKey);
            kongRequest.AddField("kong_player_id", kong_player_id);
        
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(kongRequest);
        }
    }
    #endregion
}
