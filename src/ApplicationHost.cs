/*
 * Hosts an ASP.NET application in its own application domain and runs HTTP requests through the
 * ASP.NET runtime. CreateInstance sets up that domain and returns a cross-domain reference to an
 * ApplicationHost created inside it, on which ProcessRequest is then called once per request.
 * ProcessRequest either answers a folder path lacking its trailing slash with a redirect, or wraps
 * the connection and request in a WorkerRequest. The WorkerRequest answers the runtime's questions
 * about the request and collects status, headers and a body in a temp file until CreateResponse
 * turns them into an HttpResponse. The host registers with the hosting environment when
 * constructed and unregisters in Stop.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Reflection;
using ValreLia.WebServer.Protocol;
using HttpRequest = ValreLia.WebServer.Protocol.HttpRequest;
using HttpResponse = ValreLia.WebServer.Protocol.HttpResponse;

namespace ValreLia.WebServer
{
	internal sealed class ApplicationHost : MarshalByRefObject, IRegisteredObject
	{
		/// <summary>
		/// Returns null if the application manager, the BuildManagerHost type or the first created
		/// object is missing. The id is lower-cased, so the same virtual and physical path pair in
		/// a different letter case yields the same id and so the same application.
		/// </summary>
		internal static ApplicationHost CreateInstance(string virtualPath, string physicalPath, bool failIfExists = false)
		{
			string id = (virtualPath + " => " + physicalPath).ToLower();

			var manager = ApplicationManager.GetApplicationManager();
			if (manager == null)
				return null;

			var type = typeof(HttpRuntime).Assembly.GetType("System.Web.Compilation.BuildManagerHost");
			if (type == null)
				return null;

			// A BuildManagerHost is created first and passed this assembly's full name and
			// location through its non-public RegisterAssembly. Only after that is
			// ApplicationHost, a type from this assembly, created under the same id.
			var obj = manager.CreateObject(id, type, virtualPath, physicalPath, failIfExists);
			if (obj == null)
				return null;

			type.InvokeMember("RegisterAssembly", BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.NonPublic, null, obj, new object[] { typeof(ApplicationHost).Assembly.FullName, typeof(ApplicationHost).Assembly.Location });

			return (ApplicationHost)manager.CreateObject(id, typeof(ApplicationHost), virtualPath, physicalPath, failIfExists);
		}

		public ApplicationHost()
		{
			// Registering lets the hosting environment call Stop when the application shuts down.
			HostingEnvironment.RegisterObject(this);
		}

		internal string AppId
		{
			get { return HostingEnvironment.ApplicationID; }
		}

		internal string VirtualPath
		{
			get { return HostingEnvironment.ApplicationVirtualPath; }
		}

		internal string PhysicalPath
		{
			get { return HostingEnvironment.ApplicationPhysicalPath; }
		}

		internal void Shutdown()
		{
			HostingEnvironment.InitiateShutdown();
		}

		/// <summary>
		/// A mapped folder requested without a trailing slash gets a 302 to the same path plus "/",
		/// so "/docs" becomes "/docs/". Every other request goes through the ASP.NET pipeline, and
		/// its response is built from what the pipeline wrote into the worker request.
		/// </summary>
		internal HttpResponse ProcessRequest(HttpConnection connection, HttpRequest request)
		{
			string requestPath = HostingEnvironment.MapPath(request.AbsolutePath);
			if (Directory.Exists(requestPath) && !request.AbsolutePath.EndsWith("/"))
			{
				var response = new HttpResponse(HttpVersion.Version10, HttpStatusCode.Found, HttpStatusCode.Found.ToString(), null, false);
				response.Headers[HttpResponseHeader.Location] = request.AbsolutePath + "/";
				return response;
			}

			var workerRequest = new WorkerRequest(connection, request);
			HttpRuntime.ProcessRequest(workerRequest);
			return workerRequest.CreateResponse();
		}

		public override object InitializeLifetimeService()
		{
			return null;	// live forever
		}

		public void Stop(bool immediate)
		{
			HostingEnvironment.UnregisterObject(this);
		}

		/// <summary>
		/// Buffers everything ASP.NET sends: the status stays 200 until SendStatus, headers go into
		/// a header collection, and body bytes are appended to a temp file in call order.
		/// </summary>
		private sealed class WorkerRequest : HttpWorkerRequest
		{
			private int _statusCode;
			private string _statusDescription;
			private WebHeaderCollection _responseHeaders;
			private string _bodyTempFileName;
			private string _filePath;
			private string _filePathTranslated;
			private string _pathInfo;

			internal HttpConnection Connection { get; private set; }
			internal HttpRequest Request { get; private set; }

			internal WorkerRequest(HttpConnection connection, HttpRequest request)
			{
				if (connection == null || request == null)
					throw new ArgumentNullException();

				Connection = connection;
				Request = request;
				_statusCode = 200;
				_statusDescription = null;
				_responseHeaders = new WebHeaderCollection();
				// GetTempFileName creates the empty file here, and CopyFrom later opens it in
				// Append mode.
				_bodyTempFileName = Path.GetTempFileName();

				// Splits off path info at the first slash after a dotted name that is not a folder,
				// so "/a.aspx/extra/more" gives file path "/a.aspx" and path info "/extra/more";
				// "/dir/page" and "/dir.v1/page" keep the whole path as the file path.
				int index = request.AbsolutePath.IndexOf('.');
				int separatorIndex = index < 0 ? -1 : request.AbsolutePath.IndexOf('/', index);
				// A dotted segment that maps to an existing folder is skipped, and the search
				// moves on to the next dot. For "/dir.v1/a.aspx/x" the slash at 7 gives the folder
				// "/dir.v1", the next dot is at 9 and the slash at 14, so the file path is
				// "/dir.v1/a.aspx" and the path info is "/x".
				while (separatorIndex >= 0 && Directory.Exists(MapPath(request.AbsolutePath.Substring(0, separatorIndex))))
				{
					index = request.AbsolutePath.IndexOf('.', separatorIndex);
					separatorIndex = index < 0 ? -1 : request.AbsolutePath.IndexOf('/', index);
				}
				if (separatorIndex >= 0)
				{
					_filePath = request.AbsolutePath.Substring(0, separatorIndex);
					_pathInfo = request.AbsolutePath.Substring(separatorIndex);
				}
				else
				{
					_filePath = request.AbsolutePath;
					_pathInfo = String.Empty;
				}

				_filePathTranslated = MapPath(_filePath);
			}

			/// <summary>
			/// Maps a path onto the application's physical folder by dropping the application's
			/// virtual path and the slash after it and switching to backslashes, since Path.Combine
			/// discards the base for a rooted second part; Mono maps every path of the request
			/// through here.
			/// </summary>
			public override string MapPath(string virtualPath)
			{
				// With application path "/app", "/app/x/y.aspx" becomes "~/x/y.aspx", then
				// "x\y.aspx", under the physical folder.
				return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, VirtualPathUtility.ToAppRelative(virtualPath).TrimStart('~', '/').Replace("/", "\\"));
			}

			/// <summary>
			/// Sets the source's Position, so the source must be seekable. It copies up to length
			/// bytes in 1 KB blocks and stops early if the source runs out.
			/// </summary>
			private void CopyFrom(Stream source, long offset, long length)
			{
				using (var stream = new FileStream(_bodyTempFileName, FileMode.Append))
				{
					byte[] buffer = new byte[1024];
					source.Position = offset;
					for (long remaining = length; remaining > 0L; )
					{
						int size = remaining > buffer.Length ? buffer.Length : (int)remaining;
						int read = source.Read(buffer, 0, size);
						if (read == 0)
							break;
						remaining -= read;
						stream.Write(buffer, 0, read);
					}
				}
			}

			internal HttpResponse CreateResponse()
			{
				// The response is always HTTP/1.0, and its body is the temp file the Send methods
				// filled.
				var response = new HttpResponse(HttpVersion.Version10, (HttpStatusCode)_statusCode, _statusDescription, _bodyTempFileName, true);
				foreach (var name in _responseHeaders.AllKeys)
					response.Headers[name] = _responseHeaders[name];
				return response;
			}

			/// <summary>
			/// Left empty: the body stays in the temp file until CreateResponse hands it over.
			/// </summary>
			public override void EndOfRequest()
			{
			}

			public override void FlushResponse(bool finalFlush)
			{
			}

			public override string GetHttpVerbName()
			{
				return Request.HttpMethod;
			}

			public override string GetHttpVersion()
			{
				// A request version of 1.1 gives "HTTP/1.1".
				return String.Format("HTTP/{0}.{1}", Request.HttpVersion.Major, Request.HttpVersion.Minor);
			}

			public override string GetLocalAddress()
			{
				return Connection.LocalAddress;
			}

			public override int GetLocalPort()
			{
				return Connection.LocalPort;
			}

			public override string GetQueryString()
			{
				return Request.QueryString;
			}

			public override string GetRawUrl()
			{
				return Request.RequestUri;
			}

			public override string GetRemoteAddress()
			{
				return Connection.RemoteAddress;
			}

			public override int GetRemotePort()
			{
				return Connection.RemotePort;
			}

			public override string GetUriPath()
			{
				return Request.AbsolutePath;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				// The cast relies on ASP.NET's known response header indices matching
				// HttpResponseHeader's values. Setting a header again replaces its earlier value.
				_responseHeaders[(HttpResponseHeader)index] = value;
			}

			public override void SendResponseFromFile(IntPtr handle, long offset, long length)
			{
				// ownsHandle is false, so disposing the stream leaves the caller's handle open.
				using (var stream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
					CopyFrom(stream, offset, length);
			}

			public override void SendResponseFromFile(string filename, long offset, long length)
			{
				using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
					CopyFrom(stream, offset, length);
			}

			public override void SendResponseFromMemory(byte[] data, int length)
			{
				using (var stream = new MemoryStream(data))
					CopyFrom(stream, 0L, length);
			}

			public override void SendStatus(int statusCode, string statusDescription)
			{
				_statusCode = statusCode;
				_statusDescription = statusDescription;
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				_responseHeaders[name] = value;
			}

			public override string GetKnownRequestHeader(int index)
			{
				return Request.Headers[GetKnownRequestHeaderName(index)];
			}

			/// <summary>
			/// ASP.NET reads the headers it has no index for through this, not through
			/// GetUnknownRequestHeader.
			/// </summary>
			public override string[][] GetUnknownRequestHeaders()
			{
				// GetKnownRequestHeaderIndex returns a negative value for names outside the known
				// set. Each result entry is a two-element name and value pair.
				return Request.Headers.AllKeys.Where(name => GetKnownRequestHeaderIndex(name) < 0).Select(name => new[] { name, Request.Headers[name] }).ToArray();
			}

			public override string GetUnknownRequestHeader(string name)
			{
				return Request.Headers[name];
			}

			public override int ReadEntityBody(byte[] buffer, int size)
			{
				// Returns however many bytes the connection gave back, which may be fewer than
				// size.
				var chunk = Connection.ReadBytes(size);				
				Buffer.BlockCopy(chunk, 0, buffer, 0, chunk.Length);
				return chunk.Length;
			}

			public override void CloseConnection()
			{
				Connection.Close();
				base.CloseConnection();
			}

			public override string GetAppPath()
			{
				return HostingEnvironment.ApplicationVirtualPath;
			}

			public override string GetAppPathTranslated()
			{
				return HostingEnvironment.ApplicationPhysicalPath;
			}

			public override string GetFilePath()
			{
				return _filePath;
			}

			public override string GetFilePathTranslated()
			{
				return _filePathTranslated;
			}

			public override string GetPathInfo()
			{
				return _pathInfo;
			}
		}
	}
}
