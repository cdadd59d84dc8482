/*
 * Walks the player from the world map into the campaign, through picking a dungeon, to the battle
 * button, driven by its state machine's state changes. Each state entered tears down the previous
 * hint and builds the next. On WorldMap it centres the camera horizontally on the campaign
 * location, makes the other map locations disappear and drops a god-ray object onto it; on
 * CampaignMap it moves that ray to the first open dungeon sequence; on SelectDungeon it lifts and
 * destroys it. The missions and heroes buttons stay disabled from WorldMap until Finished, while
 * Update completes and destroys the step once the configured dungeon is completed.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Onboarding
{
    public class BHH_CampaignIntro : OnboardingStep, IDisableMapItems
    {
        /// <summary>
        /// Template instantiated into GodRay on entering WorldMap; GodRay holds the live instance,
        /// which is reused if still present and cleared in SelectDungeon.
        /// </summary>
        public GameObject GodRayPrefab;
        public GameObject GodRay;

        [JsonPropertyAttribute("dungeonCompletesStep")]
        [JsonConverter(typeof(ConfigResourceConverter))]
        public Dungeon DungeonCompletesStep;

        /// <summary>
        /// Forwards an event only when the current state has a transition for it; the return value
        /// tells the caller whether the step consumed it.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pets is reported disabled only while this step's state machine is Inactive; once any
        /// onboarding state is active it is enabled, and no other location is ever disabled here.
        /// </summary>
        public bool IsDisabled(FrontEnd.MapLocation location)
        {
            switch (location)
            {
                case FrontEnd.MapLocation.Pets:
                    if(SM.CurrentState != "Inactive")
                    {
                        return false;
                    }
                    return true;
                default:
                    return false;
            }
        }

        protected override void Update()
        {
            base.Update();
            // Checks that the front end, session and player exist before asking about the dungeon,
            // so the step completes only once a session player is loaded.
            if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(DungeonCompletesStep))
            {
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Invoked by name from the CampaignMap branch one second after entry, with OnClickOk as
        /// the conversation's response.
        /// </summary>
        private void CreateCampaignConversation()
        {
            CreateConversationUI(0, OnClickOk);
        }

        /// <summary>
        /// Invoked by name one second after entering WorldMap, after the other locations have been
        /// told to disappear; it points at the campaign location with a vertical offset of 500 and
        /// shows message 0.
        /// </summary>
        protected override void TapCampaign()
        {
            var location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
            CreateTapHere(location.gameObject, true, new Vector3(0f, 500f, 0f));
            CreateMessageUI(0);
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "WorldMap")
            {
                Singleton<FrontEnd>.Instance.missionsSideButton.DisableButton();
                Singleton<FrontEnd>.Instance.heroesSideButton.DisableButton();
                Singleton<FrontEnd>.Instance.HeroesButton.gameObject.DisableButton();

                var dungeonSequence = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence != null && SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id);
                var location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);

                // Point camera to the campaign
                var cameraPosition = Singleton<WorldMap>.Instance.TouchCamera.transform.position; cameraPosition.x = location.transform.position.x; Singleton<WorldMap>.Instance.TouchCamera.transform.position = cameraPosition;
                // Only the camera's x is moved, keeping its height and depth, and movement is then
                // locked so the view stays on the campaign.
                Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;

                DestroyUIElement();
                // Every location except the campaign plays its Disappear trigger, leaving the
                // campaign as the single target.
                foreach(var l in Singleton<WorldMap>.Instance.mapLocations)
                {
                    if (l != location)
                    {
                        l.SetTrigger("Disappear");
                    }
                }
                if (location)
                {
                    DestroyTapHere();
                    Invoke("TapCampaign", 1f);
                    if(GodRay == null)
                    {
                        GodRay = Instantiate(GodRayPrefab);
                    }
                    // The ray starts 9 units above the location and, after a one-second delay,
                    // eases down onto it over one second while scaling to unit size.
                    GodRay.transform.position = location.transform.position + new Vector3(0f, 9f, 0f);
                    
                    iTween.MoveTo(GodRay, iTween.Hash("position", location.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "delay", 1f, "time", 1f));
                    iTween.ScaleTo(GodRay, new Vector3(1f, 1f, 1f), 1f);
                }
            }
            else if (change.To == "CampaignMap")
            {
                // The target sequence is the one whose id matches the first entry of
                // OpenDungeonSequences; if none matches, the ray is left where it is.
                var dungeonSequence = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence != null && SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id);
                var location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);

                DestroyTapHere();
                DestroyUIElement();
                Invoke("CreateCampaignConversation", 1f);
                if (GodRay)
                {
                    if(dungeonSequence)
                    {
                        GodRay.transform.position = dungeonSequence.transform.position + new Vector3(0f, 9f, 0f);
                        iTween.MoveTo(GodRay, iTween.Hash("position", dungeonSequence.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "delay", 1f, "time", 1f));
                    }
                }
            }
            else if (change.To == "SelectCampaign")
            {
                TapDungeon();
            }
            else if (change.To == "SelectDungeon")
            {
                var dungeonSequence = Singleton<WorldMap>.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence != null && SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id);

                DestroyUIElement();
                DestroyTapHere();
                Invoke("TapDungeonInList", 1f);
                if (GodRay)
                {
                    // The ray rises 9 units over half a second and is destroyed after one second,
                    // so the move finishes first; clearing the field lets a later WorldMap entry
                    // instantiate a fresh one.
                    iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
                    Destroy(GodRay, 1f);
                    GodRay = null;
                }
                // Hiding the dungeons UI back button keeps the player on the dungeon list during
                // this step.
                Singleton<FrontEnd>.Instance.dungeonsUI.backButton.gameObject.SetActive(false);
            }
            else if (change.To == "ToBattle")
            {
                DestroyUIElement();
                CreateTapHere(Singleton<FrontEnd>.Instance.dungeonsUI.battleButton.gameObject);
            }
            else if (change.To == "Finished")
            {
                DestroyTapHere();
                DestroyUIElement();
                // Re-enables the three buttons disabled on entering WorldMap.
                Singleton<FrontEnd>.Instance.missionsSideButton.EnableButton();
                Singleton<FrontEnd>.Instance.heroesSideButton.EnableButton();
                Singleton<FrontEnd>.Instance.HeroesButton.gameObject.EnableButton();
            }
        }
    }
}
