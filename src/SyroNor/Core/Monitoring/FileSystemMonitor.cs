using System;
using System.IO;
using SyroNor.Core.Plugin;

namespace SyroNor.Core.Monitoring
{
	public class FileSystemMonitor : IDisposable
	{
		private readonly Func<object, MonitoringEventArgs, bool> _monitoringHandler;
		private readonly EventHandler<PluginErrorEventArgs> _pluginErrorHandler;
		private readonly object _lock = new object();
		private FileSystemWatcher _watcher;

		public FileSystemMonitor( string directoryPath, Func<object, MonitoringEventArgs, bool> monitoringHandler, EventHandler<PluginErrorEventArgs> pluginErrorHandler )
		{
			DirectoryPath = directoryPath;
			_monitoringHandler = monitoringHandler;
			_pluginErrorHandler = pluginErrorHandler;
		}

		public string DirectoryPath { get; }

		public bool IsMonitoring
		{
			get { return _watcher != null; }
		}

		// Watches the directory and its subdirectories; false when the directory does not exist.
		public bool StartMonitoring()
		{
			lock ( _lock )
			{
				if ( _watcher != null )
				{
					return true;
				}

				if ( Directory.Exists( DirectoryPath ) == false )
				{
					return false;
				}

				var watcher = new FileSystemWatcher( DirectoryPath ) { IncludeSubdirectories = true };

				watcher.Created += OnChanged;
				watcher.Changed += OnChanged;
				watcher.Deleted += OnChanged;
				watcher.Renamed += OnChanged;
				watcher.Error += ( sender, e ) => _pluginErrorHandler( this, new PluginErrorEventArgs( e.GetException() ) );
				watcher.EnableRaisingEvents = true;

				_watcher = watcher;

				return true;
			}
		}

		public void StopMonitoring()
		{
			lock ( _lock )
			{
				if ( _watcher != null )
				{
					_watcher.Dispose();
					_watcher = null;
				}
			}
		}

		public void Dispose()
		{
			StopMonitoring();
		}

		private void OnChanged( object sender, FileSystemEventArgs e )
		{
			try
			{
				_monitoringHandler( this, new MonitoringEventArgs( e.ChangeType, e.FullPath ) );
			}
			catch ( Exception ex )
			{
				_pluginErrorHandler( this, new PluginErrorEventArgs( ex ) );
			}
		}
	}
}
