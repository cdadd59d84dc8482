// Stand-in for the game's guild chat server (not available here): WebSockets grouped by channel; each
// text message a client sends is stamped (id, time, channel) and relayed to every client of its channel.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class Chat
	{
		class Client
		{
			public WebSocket Socket;
			public string Channel;
			public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
		}

		readonly List<Client> clients = new List<Client>();
		readonly Func<DateTimeOffset> clock;
		readonly Action<string> log;

		public Chat(Func<DateTimeOffset> clock, Action<string> log)
		{
			this.clock = clock;
			this.log = log;
		}

		// Runs until the socket closes.
		public async Task Serve(WebSocket socket, string channel, CancellationToken token)
		{
			Client client = new Client { Socket = socket, Channel = channel ?? string.Empty };
			lock (clients)
				clients.Add(client);
			byte[] buffer = new byte[8192];
			List<byte> message = new List<byte>();
			try
			{
				while (socket.State == WebSocketState.Open)
				{
					WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
						break;
					}
					message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
					if (result.EndOfMessage)
					{
						if (result.MessageType == WebSocketMessageType.Text)
							await Relay(client.Channel, Stamp(Encoding.UTF8.GetString(message.ToArray()), client.Channel)).ConfigureAwait(false);
						message.Clear();
					}
				}
			}
			catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is ObjectDisposedException)
			{
			}
			finally
			{
				lock (clients)
					clients.Remove(client);
				socket.Dispose();
			}
		}

		string Stamp(string text, string channel)
		{
			try
			{
				JObject m = JObject.Parse(text);
				if (string.IsNullOrEmpty((string)m["id"]))
					m["id"] = Guid.NewGuid().ToString("N");
				m["timestamp"] = clock().ToUnixTimeMilliseconds();
				m["guildId"] = channel;
				return m.ToString(Newtonsoft.Json.Formatting.None);
			}
			catch (Newtonsoft.Json.JsonException)
			{
				return text;
			}
		}

		async Task Relay(string channel, string text)
		{
			List<Client> targets;
			lock (clients)
				targets = clients.FindAll(c => c.Channel == channel);
			log?.Invoke("[GameServer] chat " + channel + " -> " + targets.Count + " client(s): " + text);
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			foreach (Client c in targets)
			{
				await c.Sending.WaitAsync().ConfigureAwait(false);
				try
				{
					if (c.Socket.State == WebSocketState.Open)
						await c.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
				}
				catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
				{
				}
				finally
				{
					c.Sending.Release();
				}
			}
		}

		public void CloseAll()
		{
			List<Client> all;
			lock (clients)
				all = new List<Client>(clients);
			foreach (Client c in all)
				c.Socket.Abort();
		}
	}
}
