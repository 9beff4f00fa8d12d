using System.Configuration;
using System.IO;
using System.ServiceProcess;

namespace ValreLia.WebServer
{
	internal static class Program
	{
		private static void Main()
		{
			var settings = ConfigurationManager.AppSettings;
			// A relative folder is taken from the program's folder, since a service does not start
			// in it.
			string physicalPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), settings["PhysicalPath"]);
			var server = new Server(int.Parse(settings["Port"]), settings["VirtualPath"], physicalPath);
			ServiceBase.Run(new Service(server));
		}
	}
}
