// Stand-in for BestHTTP's HTTPManager (plugin not available here): the shared client, the address
// setting and the hand-over of finished callbacks to the frame loop's thread.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace BestHTTP
{
	public static class HTTPManager
	{
		// Setting: the address of this machine's game server stand-in, e.g. "http://127.0.0.1:5080".
		public const string GameServerVariable = "GAME_SERVER";

		static int pending;
		static HttpClient client;

		internal static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeoutKey = new HttpRequestOptionsKey<TimeSpan>("BestHTTP.ConnectTimeout");

		// Requests and sockets whose results have not been delivered to the frame loop yet.
		public static int Pending => Volatile.Read(ref pending);

		internal static void Begin() => Interlocked.Increment(ref pending);

		internal static void Deliver(Action action)
		{
			UnityEngine.StandIn.Engine.Post(() =>
			{
				Interlocked.Decrement(ref pending);
				action();
			});
		}

		// Points every host at GAME_SERVER (scheme, host and port replaced, path and query kept).
		// Without it only loopback addresses may be used; nothing may leave this machine.
		internal static Uri Rewrite(Uri uri, bool webSocket)
		{
			string server = Environment.GetEnvironmentVariable(GameServerVariable);
			Uri target = uri;
			if (!string.IsNullOrEmpty(server))
			{
				Uri baseUri = new Uri(server);
				string scheme = baseUri.Scheme;
				if (webSocket)
					scheme = scheme == "https" || scheme == "wss" ? "wss" : "ws";
				target = new UriBuilder(uri) { Scheme = scheme, Host = baseUri.Host, Port = baseUri.Port }.Uri;
			}
			if (!IsLoopback(target))
			{
				string reason = string.IsNullOrEmpty(server) ? GameServerVariable + " is not set" : GameServerVariable + " is not a loopback address";
				throw new InvalidOperationException(reason + ": request to " + uri.Host + " not sent (no traffic may leave this machine)");
			}
			return target;
		}

		static bool IsLoopback(Uri uri)
		{
			if (uri.IsLoopback)
				return true;
			return IPAddress.TryParse(uri.Host.Trim('[', ']'), out IPAddress ip) && IPAddress.IsLoopback(ip);
		}

		internal static HttpClient Client
		{
			get
			{
				if (client == null)
				{
					SocketsHttpHandler handler = new SocketsHttpHandler
					{
						UseProxy = false,
						AllowAutoRedirect = false,
						UseCookies = false,
						ConnectCallback = Connect
					};
					Interlocked.CompareExchange(ref client, new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }, null);
				}
				return client;
			}
		}

		static async System.Threading.Tasks.ValueTask<System.IO.Stream> Connect(SocketsHttpConnectionContext context, CancellationToken token)
		{
			context.InitialRequestMessage.Options.TryGetValue(ConnectTimeoutKey, out TimeSpan timeout);
			using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
			if (timeout > TimeSpan.Zero)
				cts.CancelAfter(timeout);
			Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
			try
			{
				await socket.ConnectAsync(context.DnsEndPoint, cts.Token).ConfigureAwait(false);
				return new NetworkStream(socket, true);
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested)
			{
				socket.Dispose();
				throw new ConnectTimeoutException(context.DnsEndPoint + " did not answer within " + timeout);
			}
			catch
			{
				socket.Dispose();
				throw;
			}
		}
	}

	internal sealed class ConnectTimeoutException : TimeoutException
	{
		public ConnectTimeoutException(string message) : base(message) { }
	}
}
