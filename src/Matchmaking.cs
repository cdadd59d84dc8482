/*
 * Fetches the player's current arena enemies with a GET to v1/player/arena, then builds an
 * Opponent per entry in a coroutine, deserializing each enemy's player data into a new
 * playerPrefab instance under this object. Opponents is replaced only after all are built, and the
 * ConnectingUI pushed at the start is popped just before on_found runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json.Linq;

/// <summary>
/// Finds arena opponents: reads the enemies the server matched for the player and builds a Player
/// for each.
/// </summary>
public class Matchmaking : Singleton<Matchmaking>
{
	/// <summary>
	/// A found opponent with the scores a win or a loss against it would give.
	/// </summary>
	public class Opponent
	{
		public Player player;
		public string playerId;
		public string playerTitle;
		public Arena.MatchDifficulty difficulty;
		public int opponentScore;
		public int winScore;
		public int loseScore;
	}

	public Player playerPrefab;

	public List<Opponent> Opponents { get; private set; }

	public void FindMatches(Action on_found)
	{
		ConnectingUI.Instance.Push();
		// The player id and session key are sent as query parameters.
		string uri = string.Format("v1/player/arena?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, response) =>
		{
			StartCoroutine(ReadOpponents(JObject.Parse(response.DataAsText)["currentEnemies"] as JArray, on_found));
		});
		HTTPRequestManager.Instance.AddRequest(request);
	}

	IEnumerator ReadOpponents(JArray enemies, Action on_found)
	{
		List<Opponent> found = new List<Opponent>();
		foreach (JObject e in enemies)
		{
			Opponent opponent = new Opponent();
			opponent.playerId = e.Value<string>("playerId");
			opponent.playerTitle = e.Value<string>("playerTitle");
			// A missing difficulty defaults to Normal.
			opponent.difficulty = e["difficulty"] != null ? e["difficulty"].ToObject<Arena.MatchDifficulty>() : Arena.MatchDifficulty.Normal;
			opponent.opponentScore = e.Value<int>("opponentScore");
			opponent.winScore = e.Value<int>("winScore");
			opponent.loseScore = e.Value<int>("loseScore");
			GameObject go = Instantiate(playerPrefab.gameObject);
			go.transform.SetParent(transform);
			// Each Deserialize finishes before the next starts, so opponents are built one at a
			// time in server order.
			yield return StartCoroutine(go.GetComponent<Player>().Deserialize(e["player"].ToString(), false));
			opponent.player = go.GetComponent<Player>();
			found.Add(opponent);
		}
		// Assigned only after the loop, so Opponents keeps the previous results until every
		// opponent is ready.
		Opponents = found;
		ConnectingUI.Instance.Pop();
		on_found();
	}
}
