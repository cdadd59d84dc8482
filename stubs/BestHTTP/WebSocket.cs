// Stand-in for BestHTTP's WebSocket (plugin not available here): real traffic through ClientWebSocket on
// background tasks; events run on the frame loop's thread.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketOpenDelegate(WebSocket webSocket);
	public delegate void OnWebSocketMessageDelegate(WebSocket webSocket, string message);
	public delegate void OnWebSocketClosedDelegate(WebSocket webSocket, ushort code, string message);
	public delegate void OnWebSocketErrorDelegate(WebSocket webSocket, Exception ex);

	public class WebSocket
	{
		readonly object gate = new object();
		ClientWebSocket socket;
		CancellationTokenSource cancel;
		Task chain = Task.CompletedTask;
		bool closeReported;

		public WebSocket(Uri uri)
		{
			Uri = uri;
		}

		public Uri Uri { get; }
		public bool StartPingThread { get; set; }
		public TimeSpan PingFrequency { get; set; } = TimeSpan.FromSeconds(10);
		public bool IsOpen { get; private set; }
		public OnWebSocketOpenDelegate OnOpen;
		public OnWebSocketMessageDelegate OnMessage;
		public OnWebSocketClosedDelegate OnClosed;
		public OnWebSocketErrorDelegate OnError;

		public void Open()
		{
			if (socket != null)
				return;
			Uri target;
			try
			{
				target = HTTPManager.Rewrite(Uri, true);
			}
			catch (Exception e)
			{
				Report(() => OnError?.Invoke(this, e));
				return;
			}
			socket = new ClientWebSocket();
			socket.Options.Proxy = null;
			socket.Options.KeepAliveInterval = StartPingThread ? PingFrequency : TimeSpan.Zero;
			cancel = new CancellationTokenSource();
			ClientWebSocket ws = socket;
			CancellationToken token = cancel.Token;
			Task connect = ws.ConnectAsync(target, token);
			lock (gate)
				chain = connect;
			Task.Run(async () =>
			{
				try
				{
					await connect.ConfigureAwait(false);
				}
				catch (Exception e)
				{
					Report(() => OnError?.Invoke(this, e));
					return;
				}
				Report(() =>
				{
					IsOpen = true;
					OnOpen?.Invoke(this);
				});
				await Receive(ws, token).ConfigureAwait(false);
			});
		}

		async Task Receive(ClientWebSocket ws, CancellationToken token)
		{
			byte[] buffer = new byte[8192];
			MemoryStream message = new MemoryStream();
			try
			{
				while (true)
				{
					WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						if (ws.State == WebSocketState.CloseReceived)
							await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
						ReportClosed((ushort)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure), result.CloseStatusDescription ?? string.Empty);
						return;
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						string text = Encoding.UTF8.GetString(message.ToArray());
						message.SetLength(0);
						// Binary messages are read to the end and then dropped, with no event.
						// BestHTTP hands them to an OnBinary event, which this stub does not have.
						if (result.MessageType == WebSocketMessageType.Text)
							Report(() => OnMessage?.Invoke(this, text));
					}
				}
			}
			catch (Exception) when (token.IsCancellationRequested)
			{
				ReportClosed((ushort)WebSocketCloseStatus.NormalClosure, "closed");
			}
			catch (Exception e)
			{
				Report(() =>
				{
					IsOpen = false;
					OnError?.Invoke(this, e);
				});
			}
		}

		// Messages go out in call order, after the connection is made.
		public void Send(string message)
		{
			ClientWebSocket ws = socket;
			if (ws == null)
				return;
			byte[] bytes = Encoding.UTF8.GetBytes(message);
			lock (gate)
			{
				chain = chain.ContinueWith(previous =>
				{
					if (previous.IsFaulted || previous.IsCanceled || ws.State != WebSocketState.Open)
						return Task.CompletedTask;
					return ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
				}, TaskScheduler.Default).Unwrap();
			}
		}

		public void Close()
		{
			ClientWebSocket ws = socket;
			if (ws == null)
				return;
			lock (gate)
			{
				chain = chain.ContinueWith(async previous =>
				{
					try
					{
						if (ws.State == WebSocketState.Open)
							await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
					}
					catch (WebSocketException)
					{
						// Already dropped by the other side; the receive loop reports the close.
					}
					cancel.CancelAfter(TimeSpan.FromSeconds(2));
				}, TaskScheduler.Default).Unwrap();
			}
		}

		void ReportClosed(ushort code, string text)
		{
			Report(() =>
			{
				IsOpen = false;
				if (closeReported)
					return;
				closeReported = true;
				OnClosed?.Invoke(this, code, text);
			});
		}

		void Report(Action action)
		{
			HTTPManager.Begin();
			HTTPManager.Deliver(action);
		}
	}
}
