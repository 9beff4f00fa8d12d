/*
 * Splits a request line and its header lines into method, target, path, query, version and
 * headers, throwing ProtocolViolationException for any malformed line so the caller can answer
 * 400.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ValreLia.WebServer.Protocol
{
	/// <summary>
	/// Parsed in the server's domain and copied into the ASP.NET domain, where the worker request
	/// reads it.
	/// </summary>
	[Serializable]
	internal sealed class HttpRequest
	{
		internal HttpRequest(string requestLine, IEnumerable<string> headerLines)
		{
			string[] parts = requestLine.Split(' ');
			Version version;
			// Needs exactly three space-separated parts and an HTTP/ prefix: "GET /a HTTP/1.0"
			// yields version 1.0, while "GARBAGE" has one part and throws.
			if (parts.Length != 3 || !parts[2].StartsWith("HTTP/") || !Version.TryParse(parts[2].Substring(5), out version))
				throw new ProtocolViolationException(requestLine);

			HttpMethod = parts[0];
			RequestUri = parts[1];
			HttpVersion = version;
			int index = RequestUri.IndexOf('?');
			// Only the part before the first '?' is unescaped, so "/app/page.aspx?q=hello" gives
			// path "/app/page.aspx" and query "q=hello", left escaped.
			AbsolutePath = Uri.UnescapeDataString(index < 0 ? RequestUri : RequestUri.Substring(0, index));
			QueryString = index < 0 ? String.Empty : RequestUri.Substring(index + 1);

			Headers = new WebHeaderCollection();
			foreach (string line in headerLines)
			{
				// Splits at the first colon, so any colons inside the value are kept.
				int separatorIndex = line.IndexOf(':');
				if (separatorIndex < 0)
					throw new ProtocolViolationException(line);
				Headers.Add(line.Substring(0, separatorIndex), line.Substring(separatorIndex + 1).Trim());
			}
		}

		internal string HttpMethod { get; private set; }

		internal string RequestUri { get; private set; }

		internal string AbsolutePath { get; private set; }

		internal string QueryString { get; private set; }

		internal Version HttpVersion { get; private set; }

		internal WebHeaderCollection Headers { get; private set; }
	}
}
