/*
 * Stores the rating-prompt settings and handles the server calls for rating the game. Pull asks
 * the server whether this player may be prompted and keeps the answer in allowed. RequestShow only
 * sets show when allowed is true, and Update then waits until none of the listed front-end screens
 * is open before Show instantiates the prompt once. Later, Rate and Feedback each post the player
 * id, plus any extra field, and ignore the response. The cooldown is edited as a TimeSpan but
 * serialized as whole milliseconds through the serialization callbacks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using BestHTTP;
using AdvancedInspector;

public class RatingPrompt : ConfigResource, ISerializationCallbackReceiver
{
    /// <summary>
    /// The serialized and JSON form of cooldown; the two serialization callbacks keep it and
    /// cooldown in step.
    /// </summary>
    [SerializeField, JsonProperty("cooldown"), HideInInspector]
    long cooldownMS;
    [Inspect]
    TimeSpan cooldown;
    [SerializeField, JsonProperty]
    int maximum;
    [SerializeField, JsonProperty]
    bool useOSPrompt;
    [SerializeField, JsonProperty]
    string appStoreUri;
    [SerializeField, JsonProperty]
    string playStoreUri;

    /// <summary>
    /// Stays false until a Pull response arrives, so a RequestShow call made before then has no
    /// effect.
    /// </summary>
    bool allowed = false;
    bool show = false;

    public void OnBeforeSerialize()
    {
        // The cast drops any fraction, so a cooldown of 1.5 ms is stored as 1.
        cooldownMS = (long)cooldown.TotalMilliseconds;
    }

    public void OnAfterDeserialize()
    {
        cooldown = TimeSpan.FromMilliseconds(cooldownMS);
    }

    void Update()
    {
        // Each guard below returns without clearing show, so a blocked prompt is retried on the
        // next frame instead of being dropped.
        if (!show) return;
        if (FrontEnd.Instance == null) return;
        if (CardOpeningUI.IsActive()) return;
        if (FrontEnd.Instance.dungeons.CurrentState != "Inactive") return;
        if (HeroManagementUI.Instance.SM.CurrentState != "Inactive") return;
        if (PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") return;
        if (GauntletUI.SM.CurrentState != "Inactive") return;
        if (EvolutionUI.Instance.SM.CurrentState != "Inactive") return;
        if (DailyLoginUI.Instance.IsActive()) return;
        if (GoldConversion.Instance.IsOpen()) return;
        if (ShopUI.Instance != null) return;
        if (QuestUI.Instance.SM.CurrentState != "Inactive") return;
        if (DailyQuestsUI.Instance.IsActive()) return;
        if (FullScreenUI.Showing) return;

        Show();
    }

    void Show()
    {
        // Cleared first so each RequestShow produces only one prompt, even though Update keeps
        // running.
        show = false;
        GameObject go = UnityEngine.Object.Instantiate(Globals.Instance.ratingPromptPrefab);
        // Passing false keeps the prefab's local layout instead of its world position under the
        // canvas.
        go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
    }

    public void RequestShow()
    {
        if (allowed) show = true;
    }

    public void Pull()
    {
        string url = string.Format("v1/rategame/get?player={0}", Session.Instance.PlayerId);
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(url)), HTTPMethods.Get, (r, response) =>
        {
            // The body is read as a loose dictionary, so the "allowed" key must be present and
            // hold a JSON boolean for the cast to succeed.
            allowed = (bool)JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText)["allowed"];
        });
        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    public void Later()
    {
        // The callback is empty, so the result of this post is not read.
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/rategame/later")), HTTPMethods.Post, (r, response) =>
        {
        });
        request.AddField("player", Session.Instance.PlayerId);
        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    public void Rate(int rating)
    {
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/rategame/rate")), HTTPMethods.Post, (r, response) =>
        {
        });
        request.AddField("player", Session.Instance.PlayerId);
        // The star count is sent as a decimal string form field, for example "3".
        request.AddField("rating", rating.ToString());
        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    public void Feedback(string s)
    {
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/rategame/feedback")), HTTPMethods.Post, (r, response) =>
        {
        });
        request.AddField("player", Session.Instance.PlayerId);
        request.AddField("feedback", s);
        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    public void GoToStoreUri()
    {
        // Opens playStoreUri.
        Application.OpenURL(playStoreUri);
    }
}
