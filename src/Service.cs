/*
 * Runs the web server as a Windows service named by Name, where the service's start and stop calls
 * start and stop the wrapped Server, with AutoLog writing event log entries.
 */
using System;
using System.ServiceProcess;

namespace ValreLia.WebServer
{
	internal sealed class Service : ServiceBase
	{
		internal const string Name = "jlWebServer";
		private Server _server;

		internal Service(Server server)
		{
			if (server == null)
				throw new ArgumentNullException();
			_server = server;
			AutoLog = true;
			ServiceName = Name;
		}

		protected override void OnStart(string[] args)
		{
			_server.Start();
			base.OnStart(args);
		}

		protected override void OnStop()
		{
			_server.Stop();
			base.OnStop();
		}
	}
}
