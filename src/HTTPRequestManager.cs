/*
 * Queues HTTP requests, signs each one with an HMAC-SHA256 header, and resends them from Update
 * within retry limits. AddRequest wraps each callback so that HandleResponse runs first.
 * HandleResponse sorts network errors and status codes, updates retry counters and sends
 * state-machine events before deciding whether the original callback runs. SendRequests drops
 * exhausted or successful entries and sends those the current mode allows once the retry gap has
 * passed. The Set…Mode methods overwrite the retry limits loaded from config.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BestHTTP;
using Newtonsoft.Json;

public class HTTPRequestManager : SingletonConfig<HTTPRequestManager>
{
    /// <summary>
    /// One key both signs outgoing requests and checks response signatures, both through
    /// GetValidationHash.
    /// </summary>
    private byte[] serverKey = Encoding.UTF8.GetBytes("YOUR_SERVER_SIGNING_KEY");
    private string headerName = "X-APP-Sign";
	private string mode = "connect"; // Modes connect, login, loggedin

    /// <summary>
    /// Per-request retry state. Once retries reaches maxRequestRetries, SendRequests drops the
    /// entry, and several handlers set it to that limit to stop retrying at once.
    /// </summary>
    private class RetryRequest
    {
        public int retries = 0;
        public int networkFailures = 0;
        public HTTPRequest request;
        /// <summary>
        /// Starts one interval in the past so the first send is not delayed. With a 20-second gap,
        /// lastRetryTime is -20, so at time 0 the elapsed value 20 already passes the check.
        /// </summary>
        public float lastRetryTime = -SingletonConfig<HTTPRequestManager>.Instance.minSecondsBetweenRetries;
        public bool inFlight = false;
		public bool aborted = false;
		public bool checkServerSignature = true;
    };

    [JsonProperty]
    public int maxRequestRetries;
    [JsonProperty]
    public int minSecondsBetweenRetries;
    [JsonProperty]
    public int maxNetworkFailures;
    
    List<RetryRequest> requests = new List<RetryRequest>();

    /// <summary>
    /// Connection-check mode allows up to 10 retries 1 second apart, and NetworkFailure is sent at
    /// a request's 10th network error.
    /// </summary>
    public void SetCheckConnectionMode()
    {
        mode = "connect";
		maxRequestRetries = 10;
		minSecondsBetweenRetries = 1;
		maxNetworkFailures = 10;
    }

    /// <summary>
    /// Login and logged-in modes share the same limits and differ only in which requests
    /// SendRequests lets through.
    /// </summary>
    public void SetLoginMode()
    {
        mode = "login";
		maxRequestRetries = 3;
		minSecondsBetweenRetries = 20;
		maxNetworkFailures = 1;
    }

    public void SetLoggedInMode()
    {
        mode = "loggedin";
		maxRequestRetries = 3;
		minSecondsBetweenRetries = 20;
		maxNetworkFailures = 1;
    }
	
    /// <summary>
    /// Signs before wrapping, so the hash covers the request's current path or body. Nothing is
    /// sent here; Update sends queued entries.
    /// </summary>
    public void AddRequest(HTTPRequest req, bool check_server_signature = true)
    {
        OnRequestFinishedDelegate orig_callback = req.Callback;

        // Patch with shitty hash
        req.AddHeader(headerName, GetValidationHash(GetHashableStringFromRequest(req)));
        
        RetryRequest retry_request = new RetryRequest();
		retry_request.checkServerSignature = check_server_signature;
        
        req.Callback = delegate(HTTPRequest request, HTTPResponse response) {

            if (HandleResponse(retry_request, response))
            {
                orig_callback(request, response);
            }
        };

        retry_request.request = req;

        requests.Add(retry_request);
    }
	
	/// <summary>
	/// Removes every entry except packet-execute calls. Requests still in progress are aborted, and
	/// HandleResponse suppresses the callback of aborted ones. Finished requests are only flagged.
	/// </summary>
	public void ClearPendingRequests()
	{
		List<RetryRequest> clear_r = requests.FindAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
		
		foreach (RetryRequest r in clear_r)
		{
			if (r.request.State < HTTPRequestStates.Finished)
				r.request.Abort();
			else
				r.aborted = true;
		}
		
		requests.RemoveAll(x => x.request.CurrentUri.PathAndQuery != "/v1/packet/execute");
	}
	
	/// <summary>
	/// Puts the new session key into each queued request and re-signs it, because the hash covers
	/// the changed content. GET requests are rebuilt with the sessionKey query value replaced, e.g.
	/// /a?sessionKey=abc&amp;b=1 becomes /a?sessionKey=NEW&amp;b=1. Raw bodies are re-encoded as a
	/// packet payload with the new key, and other requests gain a form field.
	/// </summary>
	public void UpdateSessionKey(string sessionKey)
	{
		requests.ForEach(delegate(RetryRequest req) {
			HTTPRequest r = req.request;

			if (r.MethodType.ToString().ToUpper() == "GET")
			{
				string sessionKeyRegex = @"sessionKey=(\w+)?";
				string newSessionKey = @"sessionKey=" + sessionKey;
				Regex rex = new Regex(sessionKeyRegex);
				string newPath = rex.Replace(r.CurrentUri.PathAndQuery, newSessionKey);
				r = new HTTPRequest(new Uri(Session.Instance.GetUri(newPath)), r.MethodType, r.Callback);
			}
			else if (req.request.RawData != null)
			{
				CommandManager.PacketPayload p = JsonConvert.DeserializeObject<CommandManager.PacketPayload>(Encoding.UTF8.GetString(r.RawData));
				
				p.sessionKey = sessionKey;
				r.RawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(p));
			}
			else
			{
				r.AddField("sessionKey", sessionKey);
			}
			
			r.SetHeader(headerName, GetValidationHash(GetHashableStringFromRequest(r)));
			
			req.request = r;
		});
	}
	
	/// <summary>
	/// Returns whether the original callback should run, and always clears inFlight so SendRequests
	/// may resend. Network errors and timeouts each count a retry and a network failure.
	/// </summary>
	bool HandleResponse(RetryRequest retry_request, HTTPResponse response)
	{
		// Handle driver level issues
		
		bool call_original_handler = true;
		if (retry_request.aborted || retry_request.request.State == HTTPRequestStates.Aborted)
		{
			retry_request.retries = maxRequestRetries;
			call_original_handler = false;
		}
		else
		{
	        switch (retry_request.request.State)
	        {
	            case HTTPRequestStates.Error:
				case HTTPRequestStates.ConnectionTimedOut:
				case HTTPRequestStates.TimedOut:
	                retry_request.retries++;
	                retry_request.networkFailures++;
	                retry_request.lastRetryTime = Time.realtimeSinceStartup;
					call_original_handler = false;
	                if (retry_request.networkFailures >= maxNetworkFailures)
	                {
						Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
	                }
	                break;
	            
	            case HTTPRequestStates.Finished:
					// A bad signature ends the request with Failure, even on a 2xx status, because
					// it is checked before IsSuccess.
					if (retry_request.checkServerSignature && !CheckServerSignature(response))
					{
						Debug.Log("Wrong signature: " + retry_request.request.Uri);
						Debug.Log(response.DataAsText);
						Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
						retry_request.retries = maxRequestRetries;
						call_original_handler = false;
					}
					else if (!response.IsSuccess)
					{
						Debug.Log("Server error: " + retry_request.request.Uri);
						Debug.Log(response.DataAsText);
						// Codes 401, 404, 405, 500 and 439 end the request with Failure; 503, 406
						// and 423 end it with their own events. A 403 and any other code,
						// including 400, retry after the gap. With maxRequestRetries 3, three such
						// replies lead SendRequests to drop the entry and send Failure.
						switch(response.StatusCode)
						{
							case 401: // Unauthorised
							case 404: // Not found
							case 405: // Method not supported
							case 500: // internal server error
							case 439: // Rejected by server e.g. invalid signature	
								Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
								retry_request.retries = maxRequestRetries;
								retry_request.inFlight = false;
								call_original_handler = false;
								break;
							case 503: // Service Unavailable / Server on maintenance
								Session.Instance.GetComponent<StateMachine>().SendEvent("Maintenance");
								retry_request.retries = maxRequestRetries;
								call_original_handler = false;
								break;
							case 406: // Out of date client
								Session.Instance.GetComponent<StateMachine>().SendEvent("BadVersion");
								retry_request.retries = maxRequestRetries;
								call_original_handler = false;
								break;
							case 423: // Banned
								Session.Instance.GetComponent<StateMachine>().SendEvent("Banned");
								retry_request.retries = maxRequestRetries;
								call_original_handler = false;
								break;
							case 403:
								if (Session.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")
								{
									Session.Instance.Reboot();
								}
								retry_request.retries++;
								retry_request.lastRetryTime = Time.realtimeSinceStartup;
								call_original_handler = false;
								break;
							case 400: // Bad request
							default:
								retry_request.retries++;
								retry_request.lastRetryTime = Time.realtimeSinceStartup;
								call_original_handler = false;
								break;
						}
					}
	                break;
	        }
		}
		
		retry_request.inFlight = false;
		
		return call_original_handler;
	}
	
	/// <summary>
	/// GET requests hash their path and query; other requests hash the raw body or, if there is
	/// none, the encoded form body.
	/// </summary>
	string GetHashableStringFromRequest(HTTPRequest req)
	{
		string hashable = string.Empty;
		
		if (req.MethodType.ToString().ToUpper() == "GET")
		{
			hashable = req.CurrentUri.PathAndQuery;
		}
		else if (req.RawData != null)
		{
			hashable = Encoding.UTF8.GetString(req.RawData);
		}
		else
		{
			hashable = Encoding.UTF8.GetString(req.GetEntityBody());
		}
		
		return hashable;
	}
	
	/// <summary>
	/// Local servers skip the check. Otherwise the header must exactly equal the lowercase hex HMAC
	/// of the response text.
	/// </summary>
	bool CheckServerSignature(HTTPResponse response)
	{
		if (Session.Instance.GetServerType() == Session.ServerType.Local)
			return true;
		
		string server_sig = response.GetFirstHeaderValue(headerName);
		
		return GetValidationHash(response.DataAsText) == server_sig;
	}

	/// <summary>
	/// Produces 64 lowercase hex characters, two per byte of the 32-byte MAC, e.g. byte 0x0A
	/// becomes "0a".
	/// </summary>
	string GetValidationHash(string text)
	{
		HMACSHA256 hmacsha256 = new HMACSHA256(serverKey);

        byte[] hashmessage = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(text));
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < hashmessage.Length; i++)
        {
            sb.Append(hashmessage[i].ToString("x2"));
        }
        return sb.ToString();
	}

	void Update()
	{
		SendRequests();
	}
	
	/// <summary>
	/// Sends Failure once per call if any entry has hit the limit, then drops those entries and any
	/// finished successful ones.
	/// </summary>
	void SendRequests()
	{
		if (requests.Find(x => x.retries >= maxRequestRetries) != null)
		{
			Debug.Log("Too many retries, aborting");
			Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
		}

		requests.RemoveAll(x => x.retries >= maxRequestRetries);
		requests.RemoveAll(x => (x.request.State == HTTPRequestStates.Finished && x.request.Response != null && x.request.Response.IsSuccess));
		
        // Connect mode sends only the fixed version host, /ping and config-patch calls. Login mode
        // also sends everything except packet execution, and logged-in mode sends all. Each entry
        // must also not be in flight and must be past the retry gap.
        requests.ForEach(delegate(RetryRequest x) {

            if (x.request.CurrentUri.Host == "submission-version.example" ||
                x.request.CurrentUri.PathAndQuery == "/ping" ||
                x.request.CurrentUri.PathAndQuery.Contains("/v1/config/patch") || // Archive AWS
                mode == "loggedin" ||
                (mode == "login" && x.request.CurrentUri.PathAndQuery != "/v1/packet/execute"))
            {	
                if(Time.realtimeSinceStartup - x.lastRetryTime >= minSecondsBetweenRetries && !x.inFlight)
	            {
	                x.inFlight = true;

	                x.request.Send();
	            }
			}
		});
	}
	
	/// <summary>
	/// If the dungeon flow is in the Room state, the current game mode is settled before quitting.
	/// Chat is then notified, and one last SendRequests pass gives queued requests a send attempt.
	/// </summary>
	private void OnApplicationQuit()
	{
        if (DungeonFlow.Instance)
        {
            StateMachine Flow = DungeonFlow.Instance.GetComponent<StateMachine>();

            if (Flow && Flow.CurrentState == "Room")
            {
                if ((DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign) ||
                    (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Challenge))
                {
                    DungeonFlow.Instance.PayKeysForDungeon(true);
                }
                else if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Arena)
                {
                    Arena.Instance.OnQuit();
                }
                else if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
                {
                    GuildWarController.Instance.OnQuit();
                }
            }
        }

        Chat.OnApplicationQuit();

        SendRequests();
    }
}
