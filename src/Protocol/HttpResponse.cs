using System;
using System.IO;
using System.Net;
using System.Text;

namespace ValreLia.WebServer.Protocol
{
	/// <summary>
	/// Built in the ASP.NET domain and copied back to the server, which writes it out; the body
	/// stays in a file, so it never passes through remoting.
	/// </summary>
	[Serializable]
	internal sealed class HttpResponse
	{
		private Version _version;
		private HttpStatusCode _statusCode;
		private string _statusDescription;
		private string _bodyFileName;
		private bool _deleteBodyFile;

		internal HttpResponse(Version version, HttpStatusCode statusCode, string statusDescription, string bodyFileName, bool deleteBodyFile)
		{
			_version = version;
			_statusCode = statusCode;
			_statusDescription = statusDescription;
			_bodyFileName = bodyFileName;
			_deleteBodyFile = deleteBodyFile;
			Headers = new WebHeaderCollection();
		}

		internal WebHeaderCollection Headers { get; private set; }

		internal void WriteTo(Stream stream)
		{
			// The header collection writes itself as header lines and the blank line that ends them.
			byte[] head = Encoding.ASCII.GetBytes(String.Format("HTTP/{0}.{1} {2} {3}\r\n{4}", _version.Major, _version.Minor, (int)_statusCode, _statusDescription, Headers));
			stream.Write(head, 0, head.Length);
			if (_bodyFileName == null)
				return;

			try
			{
				using (var body = File.OpenRead(_bodyFileName))
					body.CopyTo(stream);
			}
			finally
			{
				if (_deleteBodyFile)
					File.Delete(_bodyFileName);
			}
		}
	}
}
