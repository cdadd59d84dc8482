/*
 * Keeps the client state of the gems-to-gold conversion and talks to the server for it. Pull
 * fetches limits, costs and the multiplier list over HTTP. Convert sends a command packet whose
 * response adjusts the player's gems and gold and counts the transaction. Open builds the UI
 * prefab only after a fresh Pull, and while that UI exists the gold credit waits for its reel
 * display to finish. A countdown driven by a RealtimeManager added in Start clears the transaction
 * count when it reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using BestHTTP;
using TMPro;

public class GoldConversion : SingletonConfig<GoldConversion>
{
    [Serializable]
    public class MultiplierProbabilities : AdvancedInspector.UDictionary<int, float>
    {
    }

    [JsonProperty][SerializeField] private int maxTransactions;

    public GoldConversionUI uiPrefab;
    private GoldConversionUI ui;
    public int SecondsToRefresh { get; set; }
    public int NumTransactions { get; set; }
    public int MaxTransactions { get; set; }
    /// <summary>
    /// True while the count from the server, plus conversions made since, is below the server's
    /// maximum; 2 of 3 still allows one more.
    /// </summary>
    public bool CanConvertMoreToday { get { return NumTransactions < MaxTransactions; } }
    public int GemToGoldRatio { get; set; }
    public int MultiUseMultiplier { get; set; }
    public int[] Multipliers { get; set; }
    public int GemCostSingle { get; set; }
    /// <summary>
    /// With GemCostSingle 10, MultiUseMultiplier 5 and GemToGoldRatio 100, a multi conversion costs
    /// 50 gems and guarantees 5000 gold before multipliers, and a single one guarantees 1000.
    /// </summary>
    public int GemCostMulti { get { return GemCostSingle * MultiUseMultiplier; } }
    public int GoldBaseSingle { get { return GemCostSingle * GemToGoldRatio; } }
    public int GoldBaseMulti { get { return GemCostMulti * GemToGoldRatio; } }

    [JsonProperty]
    public MultiplierProbabilities multiplierProbabilities;
    
    [JsonProperty][SerializeField] private int multiUseMultiplier;
    [JsonProperty][SerializeField] private int[] chanceOfMultiplier;
    [JsonProperty][SerializeField] private int gemToGoldRatio;

    [JsonProperty][SerializeField] private int gemCostCumulativeSquaredMultiplier;
    [JsonProperty][SerializeField] private int gemCostCumulativeSingleMultiplier;
    [JsonProperty][SerializeField] private int gemCostFixed;
    [JsonProperty][SerializeField] private int transactionRefreshInterval;
    
    protected override void Awake()
    {
        base.Awake();

        SecondsToRefresh = 0;
        NumTransactions = 0;
    }

    private void Start()
    {
        var rm = gameObject.AddComponent<RealtimeManager>();
        // The countdown advances by whatever integer the added manager passes to this delegate.
        rm.Add(DecrementSecondsToRefresh);
    }

    private void DecrementSecondsToRefresh(int seconds)
    {
        // Counting runs only while time is left. The transaction count clears when the subtraction
        // lands exactly on zero: starting from 2 with two calls of 1, the second call clears it.
        if (SecondsToRefresh > 0)
        {
            SecondsToRefresh -= seconds;

            if (SecondsToRefresh == 0)
            {
                NumTransactions = 0;
            }
        }
    }


    public void Pull(Action on_pulled = null)
    {
        // A callback marks a user-facing pull. The overlay is pushed here and popped in the
        // response handler, and the callback runs last, after every field is set.
        if (on_pulled != null)
        {
            ConnectingUI.Instance.Push();
        }

        string uri = string.Format("v1/player/goldconversion?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
        HTTPRequest req = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (request, response) =>
        {
            if (on_pulled != null)
            {
                ConnectingUI.Instance.Pop();
            }

            Debug.Log("Pull gold conversion results:");
            Debug.Log(response.DataAsText);
            // The body must be a flat JSON object of integers. A missing key makes its indexer
            // read below throw KeyNotFoundException, which leaves the later fields and Multipliers
            // unchanged.
            Dictionary<string, int> json = JsonConvert.DeserializeObject<Dictionary<string, int>>(response.DataAsText);

            NumTransactions = json["transactions"];
            MaxTransactions = json["maxTransactions"];
            SecondsToRefresh = json["seconds_to_refresh"];
            GemCostSingle = json["gemCostSingle"];
            GemToGoldRatio = json["gemToGoldRatio"];
            MultiUseMultiplier = json["multiUseMultiplier"];

            List<int> multipliers = new List<int>();
            int val = 0;
            // Reads multipliers_0, multipliers_1 and so on up to the first gap, then appends 1 and
            // reverses. Server values 2 and 5 give [2, 5, 1], reversed to [1, 5, 2], so 1 always
            // comes first.
            while (json.TryGetValue("multipliers_" + multipliers.Count, out val))
            {
                multipliers.Add(val);
            }

            multipliers.Add(1);
            multipliers.Reverse();

            Multipliers = multipliers.ToArray();
            

            if (on_pulled != null)
            {
                on_pulled();
            }
        });

        HTTPRequestManager.Instance.AddRequest(req, true);
    }

    private void Convert(string mode)
    {
        // The overlay pushed here is popped inside validate once the server answers. The response
        // is an array whose first entry holds this command's result under resp.
        ConnectingUI.Instance.Push();
        
        CommandManager.Command comm = new CommandManager.Command();
        comm.cmd = "convert_gems_to_gold";
        comm.args.Add("mode", mode);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(comm);
        packet.validate = response =>
        {
            Newtonsoft.Json.Linq.JArray packetResponses = response as Newtonsoft.Json.Linq.JArray;
            Newtonsoft.Json.Linq.JObject commResponse = packetResponses[0]["resp"] as Newtonsoft.Json.Linq.JObject;
            // The server's current single cost replaces the local one, so later cost checks and
            // cost text use it.
            GemCostSingle = (int)commResponse["gemCostSingle"];

            int server_gold = (int)commResponse["gold"];
            int gems = (int)commResponse["gems"];
            Newtonsoft.Json.Linq.JArray executions = commResponse["executions"] as Newtonsoft.Json.Linq.JArray;
            Debug.Log("Gold: " + server_gold);
            Debug.Log("Gems: " + gems);
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
            foreach (Newtonsoft.Json.Linq.JToken t in executions)
            {
                Newtonsoft.Json.Linq.JObject obj = t as Newtonsoft.Json.Linq.JObject;
                // Each pair is (base gold, multiplier), and the UI gives one reel result per pair,
                // in order.
                pairs.Add(new KeyValuePair<int, int>((int)obj["gold"], (int)obj["multi"]));
                Debug.Log("Execution: " + obj["gold"] + " x " + obj["multi"]);
            }

            // update gems
            Session.Instance.Player.Gems -= gems;
            // The gems value is the amount the server charged: it is subtracted from the balance
            // and added to the lifetime total.
            Session.Instance.Player.TotalGemsSpent += gems;

            Analytics.OnGoldConversion(mode, server_gold, gems);

            ConnectingUI.Instance.Pop();
            SingletonConfig<QuestManager>.Instance.OnConvertGold(mode == "multi");

            // While the screen is open, the gold credit is handed to it and applied only when its
            // reel display completes. Otherwise the gold is added at once. The transaction is
            // counted in both cases.
            if(ui != null)
            {
                ui.OnConvert(pairs, GemCostSingle, () =>
                {
                    Session.Instance.Player.Gold += server_gold;
                    Session.Instance.Player.TotalGoldBought += server_gold;
                });
            }
            else
            {
                Session.Instance.Player.Gold += server_gold;
                Session.Instance.Player.TotalGoldBought += server_gold;
            }
            ++NumTransactions;

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    public void SingleConvert()
    {
        // Sends nothing when the local gem balance is below the cost.
        if (Session.Instance.Player.Gems >= GemCostSingle)
            Convert("single");
    }

    public void MultiConvert()
    {
        if (Session.Instance.Player.Gems >= GemCostMulti)
            Convert("multi");
    }

    public string NoTransactionLeft()
    {
        // The remaining countdown becomes a TimeSpan for the localized format; 3725 seconds is 1
        // hour, 2 minutes and 5 seconds.
        TimeSpan ts = new TimeSpan(0, 0, SingletonConfig<GoldConversion>.Instance.SecondsToRefresh);
        return string.Format("GOLD_CONVERSION_NO_TRANSACTIONS_LEFT".Localise(), ts);
    }

    public bool IsOpen()
    {
        // Unity's overloaded equality reports a destroyed component as null, so this turns false
        // once Close's Destroy has taken effect.
        return ui != null;
    }

    public void Open()
    {
        if(!ui)
        {
            Pull(() =>
            {
                // The limit checked here is the value last pulled from the server.
                if (NumTransactions < MaxTransactions)
                {
                    // The screen goes on the front end's shop layer if one exists, otherwise on
                    // the game's main canvas. With neither, nothing is created and ui stays null.
                    Transform parent = null;
                    if (FrontEnd.Instance)
                        parent = FrontEnd.Instance.ShopUILayer;
                    else if (Game.Instance)
                        parent = Game.Instance.MainCanvas.transform;
                    
                    if (parent != null)
                    {
                        GameObject go_ui = GameObject.Instantiate(uiPrefab.gameObject);
                        go_ui.transform.SetParent(parent, false);

                        ui = go_ui.GetComponent<GoldConversionUI>();
                    }
                }
                else
                {
                    // The condition passed with the message becomes true once the countdown has
                    // run out.
                    MessageBoxManager.Instance.Enqueue(
                        NoTransactionLeft
                        , true
                        , new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }
                        , () => { return SecondsToRefresh <= 0; });
                }
            });
        }
    }

    public void Close()
    {
        if (ui != null)
        {
            // The ui field keeps its reference and reads as null through Unity's equality once the
            // object is destroyed.
            GameObject.Destroy(ui.gameObject);
        }
    }
}
