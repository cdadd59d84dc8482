using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json;

/// <summary>
/// The other part of GuildWarController: the pull shared by Pull and PullEventData.
/// </summary>
public partial class GuildWarController
{
    /// <summary>
    /// Fetches the event and war state from uri for OnPulled; the connecting UI shows only when an
    /// action waits on it.
    /// </summary>
    private void Pull(string uri, Action action, bool connecting_ui)
    {
        if (eventPopUp == null && GuildWarUI.Instance)
        {
            InstantiateEventPopUp();
        }
        if (action != null && connecting_ui)
        {
            ConnectingUI.Instance.Push();
        }
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest finishedRequest, HTTPResponse response)
        {
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            StartCoroutine(OnPulled(data, action, connecting_ui));
        });
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request, true);
    }
}
