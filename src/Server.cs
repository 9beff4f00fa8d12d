using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValreLia.WebServer.Protocol;

namespace ValreLia.WebServer
{
	/// <summary>
	/// Accepts connections and hands each one's single request to the ASP.NET application, as
	/// the HTTP/1.0 responses promise.
	/// </summary>
	internal sealed class Server
	{
		private int _port;
		private string _virtualPath;
		private string _physicalPath;
		private TcpListener _listener;
		private object _hostLock = new object();

		internal Server(int port, string virtualPath, string physicalPath)
		{
			_port = port;
			_virtualPath = virtualPath;
			_physicalPath = physicalPath;
		}

		internal void Start()
		{
			_listener = new TcpListener(IPAddress.Any, _port);
			_listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		internal void Stop()
		{
			_listener.Stop();
			lock (_hostLock)
				ApplicationHost.CreateInstance(_virtualPath, _physicalPath).Shutdown();
		}

		private void Accept()
		{
			try
			{
				for (;;)
				{
					var socket = _listener.AcceptSocket();
					ThreadPool.QueueUserWorkItem(state => Serve(socket));
				}
			}
			catch (SocketException)
			{
				// Stop closed the listener.
			}
		}

		private void Serve(Socket socket)
		{
			try
			{
				var connection = new HttpConnection(socket);
				HttpResponse response;
				try
				{
					var request = connection.ReadRequest();
					ApplicationHost host;
					// Asked for each request, since ASP.NET replaces the application's domain when
					// web.config changes and a host kept from before fails from then on; asked one
					// request at a time, since Mono's ApplicationManager is not thread-safe and
					// requests asking at once would each start an application of their own.
					lock (_hostLock)
						host = ApplicationHost.CreateInstance(_virtualPath, _physicalPath);
					response = host.ProcessRequest(connection, request);
				}
				catch (ProtocolViolationException)
				{
					response = new HttpResponse(HttpVersion.Version10, HttpStatusCode.BadRequest, "Bad Request", null, false);
				}
				using (var stream = new NetworkStream(socket))
					response.WriteTo(stream);
			}
			catch (Exception)
			{
				// A failed exchange, such as a client that went away, ends its own connection only.
			}
			finally
			{
				socket.Close();
			}
		}
	}
}
