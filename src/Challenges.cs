/*
 * Tracks the active challenge reported by the server and a countdown to its end. Pull fetches the
 * player's challenge state over HTTP and passes the parsed dictionary to the OnPulled coroutine.
 * That coroutine swaps the loaded challenge, its map building and its dungeon sequence, then
 * resets the countdown. A realtime callback runs the countdown down and pulls again when it
 * expires. ActivateUI pulls first, then shows a message, starts onboarding and waits in Update, or
 * opens the challenge UI.
 */
using BestHTTP;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

public class Challenges : SingletonConfig<Challenges>
{
	public Challenge ActiveChallenge { get; set; }
    
    public int SecondsToChallengeEnd { get; set; }

    public bool WaitingForOnboardingToFinish { get; set; }

    [JsonProperty]
    public int fameLevelRequired;

    protected override void Awake()
    {
        base.Awake();

        WaitingForOnboardingToFinish = false;

        this.ActiveChallenge = null;
        // -1 means no countdown is running, and DecrementSecondsToChallengeEnd ignores it.
        this.SecondsToChallengeEnd = -1;
    }

    void Start()
    {
        // The manager is created here and given the countdown callback; the amount it passes is
        // subtracted from the countdown.
        RealtimeManager mgr = this.gameObject.AddComponent<RealtimeManager>();
        mgr.Add(DecrementSecondsToChallengeEnd);
    }

    void DecrementSecondsToChallengeEnd(int i)
    {
        if (this.SecondsToChallengeEnd == -1)
        {
            return;
        }

        if (this.SecondsToChallengeEnd >= 0)
        {
            // Example: with 5 left, a call with 3 gives 2; another call with 3 gives -1, which is
            // reset to the -1 sentinel and triggers a new Pull.
            this.SecondsToChallengeEnd -= i;
            if (this.SecondsToChallengeEnd <= 0)
            {
                this.SecondsToChallengeEnd = -1;

                // Backs out of the dungeon UI if it is in any state other than Inactive, before
                // the refresh swaps the challenge.
                if (FrontEnd.Instance != null && FrontEnd.Instance.dungeons.CurrentState != "Inactive")
                {
                    FrontEnd.Instance.dungeonsUI.Back();
                }
                    
                this.Pull();
            }
        }
    }

    private System.Collections.IEnumerator OnPulled(Dictionary<string, object> data, System.Action action)
    {        
        if (data.ContainsKey("active_challenge"))
        {
            string challenge_id = data["active_challenge"].ToString();

            // Only a different id causes a reload; the same id keeps the existing instance and
            // building.
            if (this.ActiveChallenge == null || this.ActiveChallenge.Id != challenge_id)
            {                
                if (this.ActiveChallenge != null)
                {                 
                    // The building is removed before the object is destroyed, which restores the
                    // Gauntlet location's own visuals.
                    ActiveChallenge.DestroyBuilding();
                    GameObject.Destroy(this.ActiveChallenge.gameObject);
                    this.ActiveChallenge = null;
                }                

                OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

                OnDemandConfigResource ocr = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Challenge>(challenge_id);
                if (ocr != null)
                {
                    loader.AddReference(ocr, null);
                    loader.Load();

                    bool loading_error = false;
                    // Polls the loader once per frame; Update returning false is treated as a
                    // download failure.
                    while (!loader.HasLoaded)
                    {
                        if (loader.Update())
                        {
                            if (!loader.HasLoaded)
                            {
                                yield return new WaitForEndOfFrame();
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {                            
                            // Ending the coroutine here skips the countdown update and the
                            // callback.
                            Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                            loading_error = true;
                            yield break;
                        }
                    }

                    if (ocr.GetReference() != null)
                    {
                        // The loaded resource is a template; a copy is instantiated under this
                        // object and becomes ActiveChallenge.
                        Challenge challenge = ocr.GetReference().GetComponent<Challenge>();
                        GameObject challenge_go = GameObject.Instantiate(challenge.gameObject);
                        challenge_go.transform.SetParent(this.transform);
                        this.ActiveChallenge = challenge_go.GetComponent<Challenge>();
                        // The dungeon sequence becomes a child of the copy and is destroyed with
                        // it. The building lives under the map location and needs the explicit
                        // DestroyBuilding call.
                        this.ActiveChallenge.InstantiateBuilding();
                        this.ActiveChallenge.InstantiateDungeonSequence();
                    }
                }                                
            }
        }
        else
        {
            // With no active_challenge key, no challenge is running, so any current one is torn
            // down.
            if (this.ActiveChallenge != null)
            {
                ActiveChallenge.DestroyBuilding();
                GameObject.Destroy(this.ActiveChallenge.gameObject);
                this.ActiveChallenge = null;
            }
        }

        // A missing seconds_left key stops the countdown by setting the -1 sentinel.
        if (data.ContainsKey("seconds_left"))
        {
            this.SecondsToChallengeEnd = Convert.ToInt32(data["seconds_left"]);
        }
        else
        {
            this.SecondsToChallengeEnd = -1;
        }

        if (action != null)
        {
            // Pop matches the Push in Pull, which also happens only when a callback is given.
            ConnectingUI.Instance.Pop();
            action();
        }                        
    }

    public void Pull(System.Action action = null)
    {
        if (action != null)
        {
            // Shows the connecting overlay only for calls that report back through a callback.
            ConnectingUI.Instance.Push();
        }

        string url = Session.Instance.GetUri(string.Format("v1/player/challenges?player={0}&sessionKey={1}",Session.Instance.PlayerId,Session.Instance.SessionKey));

        HTTPRequest request = new HTTPRequest(new System.Uri(url), HTTPMethods.Get,
            new OnRequestFinishedDelegate((request2, response) =>
            { 
                Debug.Log("Challenges.Pull results:");
                Debug.Log(response.DataAsText);

                Dictionary<string,object> data = JsonConvert.DeserializeObject<Dictionary<string,object>>(response.DataAsText);
                StartCoroutine(OnPulled(data, action));
            }));

        HTTPRequestManager.Instance.AddRequest(request,true);
    }

    void Update()
    {
        // Polls each frame until the onboarding event is completed, then opens the UI once and
        // clears the flag.
        if (this.WaitingForOnboardingToFinish)
        {
            if (this.ActiveChallenge != null && this.ActiveChallenge.onboardingEvent != string.Empty)
            {
                if (Onboarding.OnboardingManager.Instance.HasCompleted(this.ActiveChallenge.onboardingEvent) == true)
                {
                    this.ShowUI();
                    this.WaitingForOnboardingToFinish = false;
                }
            }
            else
            {
                // With no active challenge or no onboarding event there is nothing to wait for, so
                // waiting stops without opening the UI.
                this.WaitingForOnboardingToFinish = false;
            }
        }
    }

    public bool IsUnlocked()
    {        
        // Unlocked once the player's fame level reaches the requirement; for example, level 3
        // against a requirement of 3 is unlocked.
        return (Session.Instance.Player.FameLevel >= this.fameLevelRequired);
    }

    void ShowUI()
    {        
		ChallengesUI.Instance.ActiveChallenge = this.ActiveChallenge;
		// Uses the dungeon sequence that is a child of the active challenge instance, found
		// through its DungeonSequence property.
		FrontEnd.Instance.DungeonSequence = this.ActiveChallenge.DungeonSequence;
        FrontEnd.Instance.dungeons.SendEvent("Activate");
    }

    public void ActivateUI()
    {
        if (this.IsUnlocked())
        {
            this.Pull(()=>
            {
                if (this.ActiveChallenge == null)
                {
                    MessageBoxManager.Instance.Enqueue("LOCATION_NAME_COMING_SOON".Localise(), true, new List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
                    });
                }
                else
                {   
                    SingletonConfig<DungeonManager>.Instance.CachedOpenDungeonSequences = null;

                    MapLocation location = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
                    if(location != null)
                    {   
                        location.ZoomIn();
                    }

                    // Onboarding runs first when the challenge names an event the player has not
                    // completed, and Update opens the UI afterwards.
                    if (this.ActiveChallenge.onboardingEvent != string.Empty &&
                        Onboarding.OnboardingManager.Instance.HasCompleted(this.ActiveChallenge.onboardingEvent) == false)
                    {
                        Onboarding.OnboardingManager.Instance.SendEvent(this.ActiveChallenge.onboardingEvent);
                        this.WaitingForOnboardingToFinish = true;
                    }
                    else
                    {
                        this.ShowUI();
                    }
                }
            });            
        }
        else
        {
            // The message shows one more than fameLevelRequired, so a requirement of 4 is shown as
            // 5.
            MessageBoxManager.Instance.Enqueue(string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), this.fameLevelRequired + 1), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
            });
        }
    }
}
