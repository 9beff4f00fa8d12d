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
	/// One real Server on a free loopback port over a site folder of its own, at a virtual path
	/// below the root so that the path mapping meets one, serves all the tests:
	/// Mono can fail a request, or hang, when it creates an application domain while another one
	/// unloads, so the tests start the application once and replace it only where a test means to.
	/// </summary>
	public sealed class ServerTests : IClassFixture<ServerTests.Site>
	{
		private Site _site;

		public ServerTests(Site site)
		{
			_site = site;
		}

		public sealed class Site : IDisposable
		{
			private Server _server;

			internal string Folder { get; private set; }
			internal int Port { get; private set; }

			public Site()
			{
				Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
				Directory.CreateDirectory(Path.Combine(Folder, "sub.d"));
				File.WriteAllText(Path.Combine(Folder, "page.aspx"), "<%@ Page Language=\"C#\" %><%= Request.QueryString[\"q\"] %>|<%= Request.Form[\"f\"] %>|<%= Request.FilePath %>|<%= Request.PathInfo %>|<%= Request.UserAgent %>|<%= Request.Headers[\"X-Custom\"] %>|<%= AppDomain.CurrentDomain.Id %>");
				File.WriteAllText(Path.Combine(Folder, "sub.d", "a"), "static text");
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				_server = new Server(Port, "/app", Folder);
				_server.Start();
			}

			public void Dispose()
			{
				_server.Stop();
				Directory.Delete(Folder, true);
			}
		}

		private string Send(string request)
		{
			using (var client = new TcpClient("127.0.0.1", _site.Port) { ReceiveTimeout = 30000 })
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
			string response = Send("GET /app/page.aspx?q=hello HTTP/1.0\r\n\r\n");
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", response);
			Assert.Contains("\r\nContent-Type: text/html", response);
			Assert.Contains("\r\n\r\nhello||/app/page.aspx||", response);
		}

		[Fact]
		public void PostHandsFormToPage()
		{
			string response = Send("POST /app/page.aspx HTTP/1.0\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 8\r\n\r\nf=posted");
			Assert.Contains("\r\n\r\n|posted|/app/page.aspx|", response);
		}

		[Fact]
		public void GetServesStaticFileInSubfolder()
		{
			string response = Send("GET /app/sub.d/a HTTP/1.0\r\n\r\n");
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", response);
			Assert.EndsWith("\r\n\r\nstatic text", response);
		}

		[Fact]
		public void PathAfterPageBecomesPathInfo()
		{
			Assert.Contains("||/app/page.aspx|/extra|", Send("GET /app/page.aspx/extra HTTP/1.0\r\n\r\n"));
			Assert.Contains("||/app/page.aspx|/extra/more|", Send("GET /app/page.aspx/extra/more HTTP/1.0\r\n\r\n"));
		}

		[Fact]
		public void RequestHeadersReachPage()
		{
			Assert.Contains("|agent/1.0|custom value|", Send("GET /app/page.aspx HTTP/1.0\r\nUser-Agent: agent/1.0\r\nX-Custom: custom value\r\n\r\n"));
		}

		[Fact]
		public void MalformedRequestGetsBadRequestAndServerGoesOn()
		{
			Assert.StartsWith("HTTP/1.0 400 Bad Request\r\n", Send("GARBAGE\r\n\r\n"));
			Assert.StartsWith("HTTP/1.0 400 Bad Request\r\n", Send("GET /page.aspx HTTP/1.0\r\nNoColon\r\n\r\n"));
			Assert.StartsWith("HTTP/1.0 200 OK\r\n", Send("GET /app/page.aspx HTTP/1.0\r\n\r\n"));
		}

		[Fact]
		public void RewrittenWebConfigIsServedByNewApplication()
		{
			string before = Send("GET /app/page.aspx HTTP/1.0\r\n\r\n");
			File.WriteAllText(Path.Combine(_site.Folder, "web.config"), "<configuration />");
			for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); )
			{
				string after = Send("GET /app/page.aspx HTTP/1.0\r\n\r\n");
				// The page ends with its domain's id, which changes once a new domain serves it.
				if (after.StartsWith("HTTP/1.0 200 OK\r\n") && after.Substring(after.LastIndexOf('|')) != before.Substring(before.LastIndexOf('|')))
					return;
			}
			Assert.Fail("no new application served the page");
		}
	}
}
