// Stand-in for the game's server (not available here): a local HTTP server answering the client's
// endpoints by path from in-memory players, signing every reply as HTTPRequestManager checks it, and
// serving the guild chat WebSocket on the same port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		const string SignHeader = "X-APP-Sign";

		readonly byte[] key;
		readonly Action<string> log;
		readonly Content content;
		readonly Commands commands;
		readonly Chat chat;
		readonly object gate = new object();
		HttpListener listener;
		CancellationTokenSource cancel;
		Task loop;
		int port;

		public Server(int port, string signingKey, string contentPath, Action<string> log = null)
		{
			this.port = port;
			this.log = log;
			key = Encoding.UTF8.GetBytes(signingKey ?? string.Empty);
			content = new Content(contentPath, log);
			Store = new Store(content, () => Clock());
			commands = new Commands(Store, content, log, new Random());
			chat = new Chat(() => Clock(), log);
		}

		public string Address => "http://127.0.0.1:" + port;
		public Store Store { get; }
		// Tests: the lock the server's threads hold while they read, change and save the store; a test holds it to
		// read or change the store while the game's requests are answered.
		public object Gate => gate;
		public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
		// Requests whose X-APP-Sign does not match are answered 439.
		public bool CheckRequestSignatures { get; set; } = true;
		// Tests: while nonzero every request is answered with this status (503: down for maintenance, which the
		// submission-version service also reports); MinVersion overrides the rules' minVersion; Rules are the content's.
		public int ForcedStatus { get; set; }
		public string MinVersion { get; set; }
		public JObject Rules => content.Rules;

		// A file that keeps the players and their devices between runs (none: they live only in memory).
		public string SavePath { get; set; }

		public void Start()
		{
			if (SavePath != null)
				Store.Load(SavePath);
			if (listener != null)
				return;
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			listener = new HttpListener();
			listener.Prefixes.Add(Address + "/");
			listener.Start();
			cancel = new CancellationTokenSource();
			loop = Task.Run(Loop);
			log?.Invoke("[GameServer] listening on " + Address);
		}

		public void Stop()
		{
			if (listener == null)
				return;
			cancel.Cancel();
			chat.CloseAll();
			listener.Close();
			loop.Wait(TimeSpan.FromSeconds(5));
			listener = null;
			log?.Invoke("[GameServer] stopped");
		}

		public string Sign(string text)
		{
			using HMACSHA256 hmac = new HMACSHA256(key);
			return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}

		async Task Loop()
		{
			while (!cancel.IsCancellationRequested)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (Exception) when (cancel.IsCancellationRequested)
				{
					break;
				}
				catch (HttpListenerException e)
				{
					log?.Invoke("[GameServer] " + e.Message);
					continue;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		async Task Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			string raw = request.RawUrl ?? "/";
			int q = raw.IndexOf('?');
			string path = (q < 0 ? raw : raw.Substring(0, q)).Trim('/');
			Dictionary<string, string> args = Parse(q < 0 ? string.Empty : raw.Substring(q + 1));
			try
			{
				if (path == "chat" && request.IsWebSocketRequest)
				{
					await HandleChat(context, args).ConfigureAwait(false);
					return;
				}
				if (path == "prod/submissionversion")
				{
					// The version in store submission, as plain text (none: the client stays on production).
					await Reply(context, 200, ForcedStatus == 503 ? "maintenance" : (string)content.Rules["submissionVersion"] ?? string.Empty).ConfigureAwait(false);
					return;
				}
				string body;
				using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
					body = await reader.ReadToEndAsync().ConfigureAwait(false);
				int status;
				JToken reply;
				string note = string.Empty;
				string file = path.Substring(path.LastIndexOf('/') + 1);
				byte[] bundle = request.HttpMethod == "GET" && !path.StartsWith("v1/") ? content.Bundle(file) : null;
				if (bundle != null)
				{
					// An asset bundle, from the asset server's folder (any path but an endpoint's, ending in its name).
					await Reply(context, 200, bundle, "application/octet-stream").ConfigureAwait(false);
					log?.Invoke("[GameServer] GET /" + path + " -> 200 (" + bundle.Length + " bytes)");
					return;
				}
				if (file.Equals("bundle_sizes.json", StringComparison.OrdinalIgnoreCase))
				{
					(status, reply) = (200, content.BundleSizes());
				}
				else if (ForcedStatus != 0)
				{
					(status, reply) = (ForcedStatus, new JObject { ["error"] = "server unavailable" });
				}
				else if (CheckRequestSignatures && request.Headers[SignHeader] != Sign(request.HttpMethod == "GET" ? raw : body))
				{
					(status, reply) = (439, new JObject { ["error"] = "wrong signature" });
				}
				else
				{
					JObject json = null;
					if (request.HttpMethod != "GET" && body.TrimStart().StartsWith("{"))
						json = JObject.Parse(body);
					else if (request.HttpMethod != "GET")
						foreach (KeyValuePair<string, string> field in Parse(body))
							args[field.Key] = field.Value;
					lock (gate)
					{
						(status, reply) = Route(path, args, json, ref note);
						if (SavePath != null)
							Store.Save(SavePath);
					}
				}
				await Reply(context, status, reply.ToString(Formatting.None)).ConfigureAwait(false);
				log?.Invoke("[GameServer] " + request.HttpMethod + " /" + path + note + " -> " + status);
			}
			catch (Exception e)
			{
				log?.Invoke("[GameServer] " + request.HttpMethod + " /" + path + " failed: " + e);
				try
				{
					await Reply(context, 500, new JObject { ["error"] = e.Message }.ToString(Formatting.None)).ConfigureAwait(false);
				}
				catch (Exception)
				{
				}
			}
		}

		Task Reply(HttpListenerContext context, int status, string text)
		{
			context.Response.StatusCode = status;
			if (status == 439)
				context.Response.StatusDescription = "Rejected";
			context.Response.Headers[SignHeader] = Sign(text);
			return Reply(context, status, Encoding.UTF8.GetBytes(text), "application/json");
		}

		async Task Reply(HttpListenerContext context, int status, byte[] bytes, string type)
		{
			HttpListenerResponse response = context.Response;
			response.StatusCode = status;
			response.ContentType = type;
			response.ContentLength64 = bytes.Length;
			await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
			response.Close();
		}

		async Task HandleChat(HttpListenerContext context, Dictionary<string, string> args)
		{
			bool valid;
			lock (gate)
				valid = Store.BySession(Arg(args, "player_id"), Arg(args, "session_key")) != null;
			if (!valid)
			{
				await Reply(context, 403, "{\"error\":\"invalid session\"}").ConfigureAwait(false);
				log?.Invoke("[GameServer] GET /chat -> 403");
				return;
			}
			HttpListenerWebSocketContext ws = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
			log?.Invoke("[GameServer] GET /chat channel " + Arg(args, "channel") + " -> 101");
			await chat.Serve(ws.WebSocket, Arg(args, "channel"), cancel.Token).ConfigureAwait(false);
		}

		static Dictionary<string, string> Parse(string encoded)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			foreach (string pair in encoded.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
				// Later values win: the client appends a renewed sessionKey to a queued form.
				result[name] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
			}
			return result;
		}

		static string Arg(Dictionary<string, string> args, string name) => args.TryGetValue(name, out string v) ? v : null;

		static (int, JToken) Ok(JToken reply) => (200, reply);

		(int, JToken) Route(string path, Dictionary<string, string> args, JObject json, ref string note)
		{
			DateTimeOffset now = Store.Now;
			switch (path)
			{
				case "ping":
					return Ok(new JObject { ["time"] = now.ToUnixTimeSeconds() });
				case "v1/config/patch":
					return Ok(commands.WithEventDates(content.Rules["configPatches"]?.DeepClone() as JObject ?? new JObject()));
				case "v1/check/version":
				{
					string min = MinVersion ?? (string)content.Rules["minVersion"] ?? "0.0.0";
					bool ok = Version.TryParse(Arg(args, "version"), out Version v) && v >= Version.Parse(min);
					return ok ? Ok(new JObject { ["version"] = v.ToString() }) : (406, new JObject { ["error"] = "version below " + min });
				}
				case "v1/auth/deviceexists":
				{
					List<string> ids = Store.PlayersOfDevice(Arg(args, "deviceId"));
					if (ids.Count == 0)
						return Ok(new JObject { ["exists"] = false });
					return Ok(new JObject { ["exists"] = true, ["data"] = new JObject { ["players"] = new JArray(ids) } });
				}
				case "v1/auth/new":
				{
					string device = Arg(args, "deviceId");
					if (string.IsNullOrEmpty(device))
						return (400, new JObject { ["error"] = "deviceId missing" });
					PlayerState created = Store.NewPlayer(device, Arg(args, "name"));
					note = " new player " + created.Id;
					return Ok(new JObject { ["playerId"] = created.Id });
				}
				case "v1/auth/devicelogin":
				{
					PlayerState p = Store.Get(Arg(args, "playerId"));
					if (p == null || !Store.PlayersOfDevice(Arg(args, "deviceId")).Contains(p.Id))
						return (401, new JObject { ["error"] = "unknown player for this device" });
					string session = Store.NewSession(p);
					JObject abtesting = content.Rules["abtesting"]?.DeepClone() as JObject ?? new JObject();
					abtesting["patches"] = abtesting["patches"] ?? new JObject();
					abtesting["experiments"] = abtesting["experiments"] ?? new JObject();
					note = " player " + p.Id;
					return Ok(new JObject { ["sessionKey"] = session, ["abtesting"] = abtesting, ["subscriptions"] = commands.StoreFront.Subscriptions(p), ["numSessions"] = p.NumSessions });
				}
				case "v1/auth/socialaccountexists":
				{
					string device = Store.DeviceOfSocialAccount(Arg(args, "userId"));
					List<string> ids = Store.PlayersOfDevice(device);
					if (ids.Count == 0)
						return Ok(new JObject { ["exists"] = false });
					JArray players = new JArray(ids.Select(id => Store.Get(id).Profile).Select(pr => new JObject { ["id"] = pr["id"], ["name"] = pr["name"], ["fameLevel"] = pr["fameLevel"] }));
					return Ok(new JObject { ["exists"] = true, ["data"] = new JObject { ["deviceId"] = device, ["players"] = players } });
				}
				case "v1/auth/socialaccountassoc":
					if (Arg(args, "userId") == null || Arg(args, "deviceId") == null)
						return (400, new JObject { ["error"] = "userId and deviceId needed" });
					Store.Associate(Arg(args, "userId"), Arg(args, "deviceId"));
					return Ok(new JObject { ["success"] = true });
				case "v1/rategame/get":
				{
					PlayerState p = Store.Get(Arg(args, "player"));
					int after = content.Rule("rateAfterDungeons", 0);
					// The prompt's config: no prompt within its cooldown after a "later", nor once put off its maximum times.
					JObject config = content.Find("cfg-rating-prompt") ?? new JObject();
					bool due = p != null && p.RatingLaters < ((int?)config["maximum"] ?? int.MaxValue) && (now - p.RatingLaterAt).TotalMilliseconds >= ((long?)config["cooldownMS"] ?? 0);
					bool allowed = due && !p.Rated && after > 0 && p.List("completedDungeons").Count >= after;
					return Ok(new JObject { ["allowed"] = allowed });
				}
				case "v1/rategame/later":
				case "v1/rategame/rate":
				case "v1/rategame/feedback":
				{
					PlayerState p = Store.Get(Arg(args, "player"));
					if (p == null)
						return (404, new JObject { ["error"] = "unknown player" });
					p.Rated |= path != "v1/rategame/later";
					if (path == "v1/rategame/later")
					{
						p.RatingLaters++;
						p.RatingLaterAt = now;
					}
					p.Rating = path == "v1/rategame/rate" && int.TryParse(Arg(args, "rating"), out int stars) ? stars : p.Rating;
					p.Feedback = path == "v1/rategame/feedback" ? Arg(args, "feedback") : p.Feedback;
					return Ok(new JObject { ["success"] = true });
				}
			}
			return RouteSession(path, args, json, ref note);
		}

		// Endpoints of a logged-in player: a wrong or old session key is answered 403.
		(int, JToken) RouteSession(string path, Dictionary<string, string> args, JObject json, ref string note)
		{
			bool known = path.StartsWith("v1/player/") || path.StartsWith("v1/guild/") || path.StartsWith("v1/guildwars/") || path == "v1/packet/execute" || path == "v1/ranking/getrange";
			if (!known)
				return (404, new JObject { ["error"] = "no such endpoint: " + path });
			PlayerState p = Store.BySession((string)json?["player"] ?? Arg(args, "player"), (string)json?["sessionKey"] ?? Arg(args, "sessionKey"));
			if (p == null)
				return (403, new JObject { ["error"] = "invalid session" });
			p.LastHeartbeat = Store.Now;
			JToken pvp = RoutePvp(p, path, args);
			if (pvp != null)
				return Ok(pvp);
			JToken war = commands.RouteGuildWar(p, path, args);
			if (war != null)
				return Ok(war);
			switch (path)
			{
				case "v1/player/get":
					return Ok(Store.Profile(p));
				case "v1/player/getplayerinfo":
				{
					PlayerState other = Store.Get(Arg(args, "id_requested_player"));
					return other == null ? (404, new JObject { ["error"] = "unknown player" }) : Ok(Store.Profile(other));
				}
				case "v1/player/stamina":
					Store.RefreshStamina(p);
					return Ok(new JObject { ["stamina"] = p.Int("stamina"), ["secondsToMoreStamina"] = Store.SecondsToMoreStamina(p), ["energyOffers"] = p.Profile["energyOffers"] });
				case "v1/player/regeneratesession":
					p.Regenerations++;
					return Ok(new JObject { ["success"] = true });
				case "v1/player/heartbeat":
				{
					p.Heartbeats++;
					string guild = (string)p.Profile["guildId"];
					int active = string.IsNullOrEmpty(guild) ? 1 : Store.Players.Count(x => (string)x.Profile["guildId"] == guild && (Store.Now - x.LastHeartbeat).TotalSeconds < 120);
					return Ok(new JObject { ["active_guild_members"] = active });
				}
				case "v1/player/kongplayerid":
					p.KongregateId = Arg(args, "kong_player_id");
					return Ok(new JObject { ["success"] = true });
				case "v1/player/pushnotifications":
				{
					int recipients = (json?["player_ids"] as JArray)?.Count(id => Store.Get((string)id) != null) ?? 0;
					return Ok(new JObject { ["success"] = true, ["num_recipients"] = recipients });
				}
				case "v1/player/shop":
					return Ok(commands.StoreFront.List(p));
				case "v1/player/goldconversion":
					return Ok(commands.GoldConversionState(p));
				case "v1/player/challenges":
					return Ok(new JObject());
				case "v1/packet/execute":
					return Ok(Execute(p, json, ref note));
			}
			return (404, new JObject { ["error"] = "no such endpoint: " + path });
		}

		// { "<packet id>": [ {"resp": {...}} per command ] }; a packet id seen before gets its first reply again.
		JObject Execute(PlayerState p, JObject json, ref string note)
		{
			JObject result = new JObject();
			List<string> names = new List<string>();
			foreach (JObject packet in (json?["packets"] as JArray ?? new JArray()).OfType<JObject>())
			{
				string id = (string)packet["id"] ?? Guid.NewGuid().ToString();
				bool repeated = p.Replies.TryGetValue(id, out JArray replies);
				names.AddRange((packet["commands"] as JArray ?? new JArray()).Select(c => (string)c["cmd"] + (repeated ? " (repeated)" : string.Empty)));
				if (!repeated)
				{
					replies = new JArray();
					foreach (JObject command in (packet["commands"] as JArray ?? new JArray()).OfType<JObject>())
					{
						string cmd = (string)command["cmd"];
						JObject resp;
						try
						{
							resp = commands.Execute(p, cmd, command["args"] as JObject);
						}
						catch (Exception e)
						{
							log?.Invoke("[GameServer] command " + cmd + " failed: " + e.Message);
							resp = new JObject { ["error"] = e.Message };
						}
						replies.Add(new JObject { ["resp"] = resp });
					}
					p.Replies[id] = replies;
					p.ReplyOrder.Enqueue(id);
					if (p.ReplyOrder.Count > 500)
						p.Replies.Remove(p.ReplyOrder.Dequeue());
				}
				result[id] = replies.DeepClone();
			}
			note = " [" + string.Join(", ", names) + "]";
			return result;
		}
	}
}
