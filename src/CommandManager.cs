/*
 * Batches commands into packets and posts them as JSON to the server's packet-execute endpoint,
 * along with the session's player id and session key. Queued packets are flushed once per second
 * by a repeating invoke started in Start, while SendImmediate posts a single packet straight away.
 * When the response arrives, each result is matched back to its packet by id and passed to that
 * packet's optional validate callback. A failed check sends a Failure event to the session's
 * StateMachine.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class CommandManager : Singleton<CommandManager>
{
	private List<Packet> packets = new List<Packet> ();

	public void AddPacket(Packet packet)
	{
		this.packets.Add (packet);
	}

	private void Start()
	{
		// The flush starts with no delay and repeats every second. SendPackets is looked up by its
		// name string, so renaming the method stops the flush.
		this.InvokeRepeating ("SendPackets", 0f, 1f);
	}

	public void SendImmediate(Packet packet)
	{
		PacketPayload payload = new PacketPayload ();
		payload.player = Singleton<Session>.Instance.PlayerId;
		payload.sessionKey = Singleton<Session>.Instance.SessionKey;
		payload.packets.Add (packet);
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest (this.CreateRequest (payload), true);
	}

	private HTTPRequest CreateRequest(PacketPayload payload)
	{
		HTTPRequest httpRequest = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/packet/execute")), HTTPMethods.Post, (request, response) => {
			Debug.Log ("SuperPacket response:");
			Debug.Log (response.DataAsText);
			// The response is read as a JSON object whose keys are packet ids and whose values are
			// the results for those packets.
			Dictionary<string, object> results = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			foreach (string key in results.Keys) {
				Debug.Log ("Packet: " + key);
				// A key that matches no sent packet is only logged. A packet without a validate
				// callback, or without a result key, is never checked.
				Packet packet = payload.packets.Find (x => x.id == key);
				if (packet == null) {
					Debug.LogError ("Couldn't find packet with id " + key + " - this is BAD");
				}
				else if (packet.validate != null && !packet.validate (results[key])) {
					Debug.Log ("Packet failed to validate - consistency failure!!");
					foreach (Command command in packet.commands) {
						Debug.Log (command.cmd);
					}
					Singleton<Session>.Instance.GetComponent<StateMachine> ().SendEvent ("Failure");
				}
			}
		});
		httpRequest.RawData = Encoding.UTF8.GetBytes (JsonConvert.SerializeObject (payload));
		Debug.Log ("Sending command to server:");
		Debug.Log (JsonConvert.SerializeObject (payload.packets));
		httpRequest.AddHeader ("Content-Type", "application/json");
		return httpRequest;
	}

	private void SendPackets()
	{
		if (this.packets.Count == 0) {
			return;
		}
		PacketPayload payload = new PacketPayload ();
		payload.player = Singleton<Session>.Instance.PlayerId;
		payload.sessionKey = Singleton<Session>.Instance.SessionKey;
		foreach (Packet packet in this.packets) {
			payload.packets.Add (packet);
		}
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest (this.CreateRequest (payload), true);
		// The queue is emptied once its contents are copied into the payload, so each queued
		// packet goes out in one request only.
		this.packets.Clear ();
	}

	public class PacketPayload
	{
		public string player;
		public string sessionKey;
		public List<Packet> packets = new List<Packet> ();
	}

	public class Packet
	{
		/// <summary>
		/// validate is kept out of the request body and runs only locally, on the server's result
		/// for this packet.
		/// </summary>
		[JsonIgnore]
		public Func<object, bool> validate;
		/// <summary>
		/// Each packet gets a new GUID string as its id, and CreateRequest matches server results
		/// back to packets by this id.
		/// </summary>
		public string id = Guid.NewGuid ().ToString ();
		public List<Command> commands = new List<Command> ();
	}

	public class Command
	{
		public string cmd;
		public Dictionary<string, object> args = new Dictionary<string, object> ();
	}
}
