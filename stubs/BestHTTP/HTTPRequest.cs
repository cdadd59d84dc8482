// Stand-in for BestHTTP's HTTPRequest (plugin not available here): real HTTP through System.Net.Http on a
// background task; the callback runs on the frame loop's thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP
{
	/// <summary>
	/// BestHTTP's HTTPMethods also has Merge and Options; this stub leaves them out, so code that
	/// uses those values will not compile against it.
	/// </summary>
	public enum HTTPMethods
	{
		Get,
		Head,
		Post,
		Put,
		Delete,
		Patch
	}

	// Order matters: callers test State < Finished for "not done yet".
	public enum HTTPRequestStates
	{
		Initial,
		Queued,
		Processing,
		Finished,
		Error,
		Aborted,
		ConnectionTimedOut,
		TimedOut
	}

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public class HTTPRequest
	{
		readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
		int attempt;
		CancellationTokenSource cancel;

		public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			MethodType = methodType;
			Callback = callback;
		}

		public Uri Uri { get; set; }
		// The address as the code named it (redirects are not followed, and the GAME_SERVER rewrite
		// happens only on the wire).
		public Uri CurrentUri => Uri;
		public HTTPMethods MethodType { get; set; }
		public OnRequestFinishedDelegate Callback { get; set; }
		public HTTPRequestStates State { get; private set; }
		public HTTPResponse Response { get; private set; }
		public Exception Exception { get; private set; }
		public byte[] RawData { get; set; }
		public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
		/// <summary>
		/// This stub stores the flag but never reads it. In BestHTTP, setting it makes the request
		/// use the plugin's own TLS implementation in place of the platform's.
		/// </summary>
		public bool UseAlternateSSL { get; set; }

		public void AddField(string fieldName, string value)
		{
			fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
		}

		public void AddHeader(string name, string value)
		{
			headers.Add(new KeyValuePair<string, string>(name, value));
		}

		public void SetHeader(string name, string value)
		{
			headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
			AddHeader(name, value);
		}

		// The body exactly as sent: RawData if set, otherwise the url-encoded form fields.
		public byte[] GetEntityBody()
		{
			return RawData ?? Encoding.UTF8.GetBytes(FormText());
		}

		string FormText()
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> f in fields)
			{
				if (sb.Length > 0)
					sb.Append('&');
				sb.Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value));
			}
			return sb.ToString();
		}

		// Starts (or, after a finished or failed attempt, starts again) the request.
		public void Send()
		{
			if (State == HTTPRequestStates.Queued || State == HTTPRequestStates.Processing)
				return;
			int current = ++attempt;
			State = HTTPRequestStates.Processing;
			Response = null;
			Exception = null;
			cancel = new CancellationTokenSource();
			HTTPManager.Begin();

			HttpRequestMessage message;
			try
			{
				message = BuildMessage();
			}
			catch (Exception e)
			{
				Finish(current, HTTPRequestStates.Error, null, e);
				return;
			}
			CancellationToken token = cancel.Token;
			TimeSpan timeout = Timeout;
			Task.Run(async () =>
			{
				using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(token);
				if (timeout > TimeSpan.Zero)
					timer.CancelAfter(timeout);
				try
				{
					using HttpResponseMessage reply = await HTTPManager.Client.SendAsync(message, timer.Token).ConfigureAwait(false);
					byte[] data = await reply.Content.ReadAsByteArrayAsync(timer.Token).ConfigureAwait(false);
					Finish(current, HTTPRequestStates.Finished, new HTTPResponse(reply, data), null);
				}
				catch (Exception e) when (token.IsCancellationRequested)
				{
					Finish(current, HTTPRequestStates.Aborted, null, e);
				}
				catch (OperationCanceledException e)
				{
					Finish(current, HTTPRequestStates.TimedOut, null, e);
				}
				catch (Exception e)
				{
					bool connectTimeout = false;
					for (Exception x = e; x != null; x = x.InnerException)
						connectTimeout |= x is ConnectTimeoutException;
					Finish(current, connectTimeout ? HTTPRequestStates.ConnectionTimedOut : HTTPRequestStates.Error, null, e);
				}
				finally
				{
					message.Dispose();
				}
			});
		}

		HttpRequestMessage BuildMessage()
		{
			Uri target = Uri;
			bool bodyless = MethodType == HTTPMethods.Get || MethodType == HTTPMethods.Head;
			if (bodyless && fields.Count > 0)
			{
				UriBuilder withQuery = new UriBuilder(target);
				string query = withQuery.Query.TrimStart('?');
				withQuery.Query = query.Length > 0 ? query + "&" + FormText() : FormText();
				target = withQuery.Uri;
			}
			target = HTTPManager.Rewrite(target, false);

			HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), target);
			message.Options.Set(HTTPManager.ConnectTimeoutKey, ConnectTimeout);
			if (!bodyless)
			{
				message.Content = new ByteArrayContent(GetEntityBody());
				if (RawData == null)
					message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
			}
			foreach (KeyValuePair<string, string> h in headers)
			{
				if (message.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
				{
					message.Content.Headers.Remove(h.Key);
					message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
				}
				else
				{
					message.Headers.TryAddWithoutValidation(h.Key, h.Value);
				}
			}
			return message;
		}

		// Stops the request; its callback still runs once (State Aborted, no response).
		public void Abort()
		{
			if (State >= HTTPRequestStates.Finished)
				return;
			int current = ++attempt;
			cancel?.Cancel();
			State = HTTPRequestStates.Aborted;
			HTTPManager.Begin();
			Finish(current, HTTPRequestStates.Aborted, null, null);
		}

		void Finish(int current, HTTPRequestStates state, HTTPResponse response, Exception exception)
		{
			HTTPManager.Deliver(() =>
			{
				if (current != attempt)
					return;
				State = state;
				Response = response;
				Exception = exception;
				Callback?.Invoke(this, response);
			});
		}
	}
}
