using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ValreLia.WebServer.Tests
{
	/// <summary>
	/// Each test runs a real Server on a free loopback port over a site folder of its own.
	/// </summary>
	public sealed class ServerTests : IDisposable
	{
		private string _site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private int _port;
		private Server _server;

		public ServerTests()
		{
			Directory.CreateDirectory(Path.Combine(_site, "sub"));
			File.WriteAllText(Path.Combine(_site, "page.aspx"), "<%@ Page Language=\"C#\" %><%= Request.QueryString[\"q\"] %>|<%= Request.Form[\"f\"] %>|<%= Request.FilePath %>|<%= Request.PathInfo %>|<%= Request.UserAgent %>|<%= Request.Headers[\"X-Custom\"] %>|<%= AppDomain.CurrentDomain.Id %>");
			File.WriteAllText(Path.Combine(_site, "sub", "a.txt"), "static text");
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			_port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			_server = new Server(_port, "/", _site);
			_server.Start();
		}

		public void Dispose()
		{
			_server.Stop();
			Directory.Delete(_site, true);
		}

		private string Send(string request)
		{
			using (var client = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 30000 })
			{
				var stream = client.GetStream();
				byte[] bytes = Encoding.ASCII.GetBytes(request);
				stream.Write(bytes, 0, bytes.Length);
				return new StreamReader(stream).ReadToEnd();
			}
		}

		[Fact]
		public void GetServesPageWithQueryString()
		{
			string response = Send("GET /page.aspx?q=hello HTTP/1.0\r\n\r\n");
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", response);
			Assert.Contains("\r\nContent-Type: text/html", response);
			Assert.Contains("\r\n\r\nhello||/page.aspx||", response);
		}

		[Fact]
		public void PostHandsFormToPage()
		{
			string response = Send("POST /page.aspx HTTP/1.0\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 8\r\n\r\nf=posted");
			Assert.Contains("\r\n\r\n|posted|/page.aspx|", response);
		}

		[Fact]
		public void GetServesStaticFileInSubfolder()
		{
			string response = Send("GET /sub/a.txt HTTP/1.0\r\n\r\n");
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", response);
			Assert.EndsWith("\r\n\r\nstatic text", response);
		}

		[Fact]
		public void PathAfterPageBecomesPathInfo()
		{
			Assert.Contains("||/page.aspx|/extra|", Send("GET /page.aspx/extra HTTP/1.0\r\n\r\n"));
		}

		[Fact]
		public void RequestHeadersReachPage()
		{
			Assert.Contains("|agent/1.0|custom value|", Send("GET /page.aspx HTTP/1.0\r\nUser-Agent: agent/1.0\r\nX-Custom: custom value\r\n\r\n"));
		}

		[Fact]
		public void MalformedRequestGetsBadRequestAndServerGoesOn()
		{
			Assert.StartsWith("HTTP/1.0 400 Bad Request\r\n", Send("GARBAGE\r\n\r\n"));
			Assert.StartsWith("HTTP/1.0 400 Bad Request\r\n", Send("GET /page.aspx HTTP/1.0\r\nNoColon\r\n\r\n"));
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", Send("GET /page.aspx HTTP/1.0\r\n\r\n"));
		}

		[Fact]
		public void RewrittenWebConfigIsServedByNewApplication()
		{
			string before = Send("GET /page.aspx HTTP/1.0\r\n\r\n");
			File.WriteAllText(Path.Combine(_site, "web.config"), "<configuration />");
			for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); )
			{
				string after = Send("GET /page.aspx HTTP/1.0\r\n\r\n");
				// The page ends with its domain's id, which changes once a new domain serves it.
				if (after.StartsWith("HTTP/1.0 200 OK\r\n") && after.Substring(after.LastIndexOf('|')) != before.Substring(before.LastIndexOf('|')))
					return;
			}
			Assert.Fail("no new application served the page");
		}
	}
}
