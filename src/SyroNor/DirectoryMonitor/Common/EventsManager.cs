using System;
using System.Globalization;
using System.IO;
using SyroNor.Core.Monitoring;

namespace SyroNor.DirectoryMonitor.Common
{
	public class EventsManager
	{
		private readonly PathHelper _pathHelper;
		private readonly object _lock = new object();

		public EventsManager( PathHelper pathHelper )
		{
			_pathHelper = pathHelper;
		}

		// Appends one line to the events file: local time, change type and full path, tab-separated.
		public bool Save( MonitoringEventArgs e )
		{
			var line = string.Join(
				"\t",
				DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ),
				e.ChangeType,
				e.FullPath ) + Environment.NewLine;

			lock ( _lock )
			{
				File.AppendAllText( _pathHelper.EventsFile, line );
			}

			return true;
		}
	}
}
