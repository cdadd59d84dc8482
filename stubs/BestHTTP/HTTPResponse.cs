// Stand-in for BestHTTP's HTTPResponse (plugin not available here): status, headers and body of a finished request.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace BestHTTP
{
	public class HTTPResponse
	{
		string dataAsText;

		/// <summary>
		/// Built from a finished HttpResponseMessage and its already read body, unlike BestHTTP,
		/// which parses the reply from its own connection stream.
		/// </summary>
		internal HTTPResponse(HttpResponseMessage reply, byte[] data)
		{
			StatusCode = (int)reply.StatusCode;
			Message = reply.ReasonPhrase ?? string.Empty;
			Data = data ?? Array.Empty<byte>();
			Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, IEnumerable<string>> h in reply.Headers)
				AddHeaderValues(h.Key, h.Value);
			foreach (KeyValuePair<string, IEnumerable<string>> h in reply.Content.Headers)
				AddHeaderValues(h.Key, h.Value);
		}

		public int StatusCode { get; }
		public string Message { get; }
		public byte[] Data { get; }
		public Dictionary<string, List<string>> Headers { get; }
		public bool IsSuccess => (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304;
		public string DataAsText => dataAsText ??= Encoding.UTF8.GetString(Data);

		public string GetFirstHeaderValue(string name)
		{
			return Headers.TryGetValue(name, out List<string> values) && values.Count > 0 ? values[0] : null;
		}

		void AddHeaderValues(string name, IEnumerable<string> values)
		{
			if (!Headers.TryGetValue(name, out List<string> list))
				Headers[name] = list = new List<string>();
			list.AddRange(values);
		}
	}
}
