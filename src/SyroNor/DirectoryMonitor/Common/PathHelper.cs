using System;
using System.IO;

namespace SyroNor.DirectoryMonitor.Common
{
	public class PathHelper
	{
		// The folder of the service started without -instance.
		private const string DefaultInstanceName = "Default";

		public PathHelper( string instanceName )
		{
			var instanceDirectory = Path.Combine( AppContext.BaseDirectory, "Instances", instanceName ?? DefaultInstanceName );

			Directory.CreateDirectory( instanceDirectory );

			MonitoringSettingsFile = Path.Combine( instanceDirectory, "MonitoringSettings.txt" );
			EventsFile = Path.Combine( instanceDirectory, "Events.txt" );
		}

		// The licence file, one for all instances.
		public static string UnlockKeysFile
		{
			get { return Path.Combine( AppContext.BaseDirectory, "UnlockKeys.dat" ); }
		}

		public string MonitoringSettingsFile { get; }

		public string EventsFile { get; }
	}
}
