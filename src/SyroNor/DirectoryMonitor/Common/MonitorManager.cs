using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;

namespace SyroNor.DirectoryMonitor.Common
{
	public class MonitorManager : IDisposable
	{
		private readonly PathHelper _pathHelper;
		private readonly Action _reload;
		private readonly object _lock = new object();
		private string _settingsFile;
		private DateTime _settingsFileWriteTime;

		public MonitorManager( PathHelper pathHelper, Action reload )
		{
			_pathHelper = pathHelper;
			_reload = reload;
			Monitors = new List<FileSystemMonitor>();
		}

		public IEnumerable<FileSystemMonitor> Monitors { get; private set; }

		// Makes one monitor, not started, for each directory path line of the settings file (null: the instance's).
		public void Load( Func<object, MonitoringEventArgs, bool> monitoringHandler, EventHandler<PluginErrorEventArgs> pluginErrorHandler, string settingsFile )
		{
			lock ( _lock )
			{
				DisposeMonitors();

				_settingsFile = settingsFile ?? _pathHelper.MonitoringSettingsFile;
				_settingsFileWriteTime = File.GetLastWriteTimeUtc( _settingsFile );

				var lines = File.Exists( _settingsFile ) ? File.ReadAllLines( _settingsFile ) : new string[0];

				Monitors = lines
					.Where( line => string.IsNullOrWhiteSpace( line ) == false )
					.Select( line => new FileSystemMonitor( line, monitoringHandler, pluginErrorHandler ) )
					.ToList();
			}
		}

		// Reloads when the settings file has changed since Load; otherwise starts and stops the monitors
		// as their directories come and go.
		public void CheckAvailability( object state )
		{
			lock ( _lock )
			{
				if ( File.GetLastWriteTimeUtc( _settingsFile ) != _settingsFileWriteTime )
				{
					_reload();

					return;
				}

				foreach ( var monitor in Monitors )
				{
					var exists = Directory.Exists( monitor.DirectoryPath );

					if ( exists && monitor.IsMonitoring == false )
					{
						monitor.StartMonitoring();
					}
					else if ( exists == false && monitor.IsMonitoring )
					{
						monitor.StopMonitoring();
					}
				}
			}
		}

		public void Dispose()
		{
			lock ( _lock )
			{
				DisposeMonitors();
			}
		}

		private void DisposeMonitors()
		{
			foreach ( var monitor in Monitors )
			{
				monitor.Dispose();
			}
		}
	}
}
