/*
 * Runs directory monitoring as a Topshelf service for one host instance. The constructor builds a
 * path helper, a monitor manager and an events manager, plus a 30-second timer that asks the
 * manager to recheck availability. Start, Pause and Continue first verify the unlock keys license
 * file. Start loads and starts all monitors before the timer, Pause stops the timer before the
 * monitors, and Continue restarts the monitors before the timer. Stop disposes the timer and then
 * the manager, and Shutdown delegates to Stop; lifecycle failures are logged as fatal and rethrown
 * to the host.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Topshelf;
using Topshelf.Runtime;

namespace SyroNor.DirectoryMonitor.Service
{
	public class DirectoryMonitorServiceComponent : ServiceControl, ServiceShutdown, ServiceSuspend
	{
		private readonly PathHelper _pathHelper;
		private readonly MonitorManager _monitorManager;
		private readonly EventsManager _eventsManager;
		/// <summary>
		/// System.Timers.Timer intervals are in milliseconds, so this fires every 30 seconds once
		/// started.
		/// </summary>
		private readonly Timer _timer = new Timer( 30000.0 );
		private readonly HostSettings _host;

		public DirectoryMonitorServiceComponent( HostSettings host )
		{
			_host = host;

			_pathHelper = new PathHelper( _host.InstanceName );
			// LoadMonitors is handed over as a delegate, but it uses _eventsManager, which is
			// assigned only on the next line.
			_monitorManager = new MonitorManager( _pathHelper, LoadMonitors );
			_eventsManager = new EventsManager( _pathHelper );

			// With no SynchronizingObject, Elapsed runs on a thread-pool thread, so checks can
			// overlap with Pause or Stop.
			_timer.Elapsed +=
				( sender, e ) =>
				_monitorManager.CheckAvailability( null );
		}

		public bool Start( HostControl hostControl )
		{
			Log.InfoFormat( Resources.ServiceStarting, _host.DisplayName );

			// On a failed license check Start returns false without loading monitors or starting
			// the timer, which tells Topshelf the start failed.
			if ( LicenseChecker.VerifyLicenseFile( PathHelper.UnlockKeysFile, string.Empty ) )
			{
				try
				{
					LoadMonitors();

					_timer.Start();
				}
				catch ( Exception ex )
				{
					Log.FatalFormat( ex, Resources.ServiceErrorStarting, _host.DisplayName );

					throw;
				}

				Log.InfoFormat(
					Resources.ServiceStarted,
					_host.DisplayName,
					Assembly.GetEntryAssembly().GetName().Version.ToString(),
					Environment.Is64BitProcess ? "64-bit" : "32-bit",
					Environment.OSVersion.VersionString );

				return true;
			}

			return false;
		}

		public bool Stop( HostControl hostControl )
		{
			Log.InfoFormat( Resources.ServiceStopping, _host.DisplayName );

			try
			{
				// The timer is disposed before the manager so no new availability checks are
				// scheduled against a disposed manager.
				_timer.Dispose();
				_monitorManager.Dispose();
			}
			catch ( Exception ex )
			{
				Log.FatalFormat( ex, Resources.ServiceErrorStopping, _host.DisplayName );

				throw;
			}

			Log.InfoFormat( Resources.ServiceStopped, _host.DisplayName );

			return true;
		}

		public bool Continue( HostControl hostControl )
		{
			Log.InfoFormat( Resources.ServiceContinuing, _host.DisplayName );

			if ( LicenseChecker.VerifyLicenseFile( PathHelper.UnlockKeysFile, string.Empty ) )
			{
				try
				{
					foreach ( var monitoring in _monitorManager.Monitors )
					{
						Log.InfoFormat( Resources.AttemptReestablishingMonitoring, monitoring.DirectoryPath );

						monitoring.StartMonitoring();
					}

					_timer.Start();
				}
				catch ( Exception ex )
				{
					Log.FatalFormat( ex, Resources.ServiceErrorContinuing, _host.DisplayName );

					throw;
				}
			}
			else
			{
				// Unlike Start, a failed license check here also asks the host to stop the
				// service.
				hostControl.Stop();
				return false;
			}

			Log.InfoFormat( Resources.ServiceContinued, _host.DisplayName );

			return true;
		}

		public bool Pause( HostControl hostControl )
		{
			Log.InfoFormat( Resources.ServicePausing, _host.DisplayName );

			if ( LicenseChecker.VerifyLicenseFile( PathHelper.UnlockKeysFile, string.Empty ) )
			{
				try
				{
					_timer.Stop();

					foreach ( var monitoring in _monitorManager.Monitors )
					{
						Log.InfoFormat( Resources.StoppingMonitoring, monitoring.DirectoryPath );

						monitoring.StopMonitoring();
					}
				}
				catch ( Exception ex )
				{
					Log.FatalFormat( ex, Resources.ServiceErrorPausing, _host.DisplayName );

					throw;
				}
			}
			else
			{
				hostControl.Stop();
				return false;
			}

			Log.InfoFormat( Resources.ServicePaused, _host.DisplayName );

			return true;
		}

		public void Shutdown( HostControl hostControl )
		{
			Log.InfoFormat( Resources.ServiceShutdown, _host.DisplayName );

			// The bool from Stop is ignored, but any exception it rethrows still reaches the host.
			Stop( hostControl );
		}

		private void LoadMonitors()
		{
			// Loads ALL plug-ins
			_monitorManager.Load(
				( sender, e ) => { return _eventsManager.Save( e ); }, ( sender, e ) => { Log.Error( Resources.PluginError, e.Error ); }, null );

			// Count() enumerates Monitors once here, and the loop below enumerates it again.
			Log.InfoFormat( Resources.MonitorsLoaded, _monitorManager.Monitors.Count(), _pathHelper.MonitoringSettingsFile );

			// Monitors start concurrently; one whose StartMonitoring returns false is only logged
			// as a warning, and Start still reports success.
			Parallel.ForEach(
				_monitorManager.Monitors, monitor =>
				{
					if ( monitor.StartMonitoring() )
					{
						Log.InfoFormat( Resources.MonitoringDirectory, monitor.DirectoryPath );
					}
					else
					{
						Log.WarnFormat( Resources.UnableToMonitorDirectory, monitor.DirectoryPath, 30.0 );
					}
				} );
		}
	}
}
