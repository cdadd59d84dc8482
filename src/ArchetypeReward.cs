/*
 * Grants one configured archetype to the session player. The archetype is read from JSON through
 * ConfigResourceConverter, and GiveReward hands the follow-up notifications to AddArchetype as a
 * callback.
 */
using Newtonsoft.Json;
using UnityEngine;

// Rewards are always given to a session player instance
public class ArchetypeReward : ConfigResource
{
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Archetype archetype;

    public void GiveReward()
    {
        // The progress event, the quest updates and the onboarding event go into a callback
        // instead of running here, so they happen only when AddArchetype invokes it.
        Session.Instance.Player.AddArchetype(archetype, false, "add_archetype", () =>
        {
            ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventHireHero(archetype));
            ProgressEvents.Instance.Show(ProgressEvents.EventType.HireHero);
            QuestManager.Instance.OnRefreshCardCount();
            QuestManager.Instance.OnHireArchetype(archetype);
            Onboarding.OnboardingManager.Instance.SendEvent("HireHero");
        });       
    }
}
