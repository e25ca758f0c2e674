/*
 * Runs a directory-monitoring system as a Topshelf Windows service and handles its start, pause,
 * resume, stop and custom commands. Start needs the unlock-keys file and a signing certificate
 * that is not self-signed before PerformStartupProcessing builds the events manager, monitor
 * manager and control host, each only once. Pause disposes the monitors and starts the resume
 * timer, whose handler counts crash checks and calls Continue to reload and restart the monitors,
 * giving up after six. Pause, Continue and Stop share the _Paused and _Disposed flags and
 * serialise on the static _SynchRoot lock. The CODE_ANALYSIS symbol is defined so that the
 * conditional SuppressMessage attribute is kept in the compiled output.
 */
#define CODE_ANALYSIS

using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Exceptionless;
using SyroNor.Utility;
using SyroNor.Core.Plugin;
using Mono.Security.Authenticode;
using Topshelf;
using Topshelf.Runtime;

namespace DEN
{
	/// <summary>
	/// Provides Directory Monitor Windows Service functionality.
	/// </summary>
	public sealed class DirectoryMonitorWindowsService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
	{
		#region Private Fields

		/// <summary>
		/// Tick period of the resume timer, 30 seconds. The timer only runs while the service is
		/// paused.
		/// </summary>
		private const int ResumeCheckInterval = 30000;
		/// <summary>
		/// Tick period of the availability timer, 3.5 seconds. Each tick asks the monitor manager
		/// to check availability.
		/// </summary>
		private const int AvailabilityCheckInterval = 3500;
		/// <summary>
		/// Once _Crashes reaches this count, the resume timer stops and the service stays paused
		/// until Continue is called.
		/// </summary>
		private const byte MaximumConsecutiveCrashes = 6;
		/// <summary>
		/// Static, so every instance in the process shares one lock around Pause, Continue and
		/// Stop.
		/// </summary>
		private static readonly object _SynchRoot = new object();
		private readonly HostSettings _Settings;
		/// <summary>
		/// Both timers are created stopped. System.Timers.Timer repeats by default and raises
		/// Elapsed on thread-pool threads, so the handlers can run while another thread holds
		/// _SynchRoot.
		/// </summary>
		private readonly System.Timers.Timer _AvailabilityTimer = new System.Timers.Timer(AvailabilityCheckInterval);
		private readonly System.Timers.Timer _ResumeTimer = new System.Timers.Timer(ResumeCheckInterval);
		private PathHelper _Path;
		private MonitorManager _MonitorManager;
		private EventsManager _EventsManager;
		private MonitoringControlHost _CmdHost;
		/// <summary>
		/// The resume handler acts only once ServiceConstants.CrashCheckInterval milliseconds have
		/// passed since this time. Each crash check and custom command 129 moves it forward.
		/// </summary>
		private DateTime _CrashCheckTime = DateTime.Now;
		/// <summary>
		/// Counts resume checks that found the service process still starting or still running. It
		/// is reset by Continue and by any resume tick that runs while the service is not paused.
		/// </summary>
		private byte _Crashes = default;
		private bool _Paused = default;
		private bool _Disposed = default;

		#endregion Private Fields

		#region Public Constructor

		/// <summary>
		/// Constructs a new instance of <see cref="DirectoryMonitorWindowsService"/>.
		/// </summary>
		/// <param name="p_Setting">A <see cref="HostSettings"/> object containing Topshelf service initialization settings.</param>
		public DirectoryMonitorWindowsService(HostSettings p_Setting)
		{
			// The handlers are wired here, but neither timer is started until startup processing
			// or Continue starts them.
			_Settings = p_Setting;
			AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
			TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;
			this._AvailabilityTimer.Elapsed += _AvailabilityTimer_Elapsed;
			this._ResumeTimer.Elapsed += _ResumeTimer_Elapsed;
		}

		#endregion Public Constructors

		#region Windows Service Handler Methods

		/// <summary>
		/// Handles the Windows service startup.
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the Windows service.
		/// </param>
		/// <returns>True if the Windows service starts, otherwise False.</returns>
		public bool Start(HostControl hostControl)
		{
			// Read before the deletion on the next line, because the flag file is the only sign of
			// test mode.
			bool l_IsTestMode = File.Exists(PathHelper.TestModeFile); // If Test Mode is active.
			DeleteTestModeFileOnServiceStartup(); // Delete the test mode file if Test Mode is active.
			Log.Info(ServiceConstants.StartingServiceLogEntry, _Settings.DisplayName, l_IsTestMode ? ServiceConstants.TestModeServiceNameExtension : string.Empty);

            // Must be set before PerformStartupProcessing and the later proxy reloads in Continue,
            // which use _Path.
            _Path = new PathHelper(_Settings.InstanceName);
            ProxyConfig.Load(_Path.ProxySettingsFile);

            // Without the unlock-keys file, Start does nothing more and returns false.
            if (File.Exists(PathHelper.UnlockKeysFile))
            {
                var l_Stopwatch = Stopwatch.StartNew();
                // Reads the Authenticode signing certificate of the signed assembly that sits next
                // to the executing assembly.
                var l_Certificate = new AuthenticodeDeformatter(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ServiceConstants.SignedAssemblyFileName)).SigningCertificate;
                if (l_Certificate is null || l_Certificate.IsSelfSigned)
                {
                    // Unauthorized user.
                    ExceptionlessClient.Default.CreateFeatureUsage(ServiceConstants.UnauthorizedUsageFeature).SetUserIdentity(Path.GetFileNameWithoutExtension(PathHelper.UnlockKeysFile), IdentityHelper.GetCurrentUserName()).Submit();
                    // Flushes the queued usage event before Environment.Exit ends the process, so
                    // Start never returns in this branch.
                    ExceptionlessClient.Default.ProcessQueue();
                    Environment.Exit(-1);
                }
                try
                {
                    // In test mode, no managers or monitors are built here. A later Pause or
                    // Continue builds them through PerformStartupProcessing(false).
                    if (!l_IsTestMode) { 
                        PerformStartupProcessing(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, ServiceConstants.ServiceStartFailedLogEntry, _Settings.DisplayName);
                    // Rethrown after logging so the host sees the startup failure.
                    throw;
                }
                // The start time is rounded to two decimals, so an elapsed time of 1.2345 seconds
                // is logged as 1.23.
                Log.Info(
                    ServiceConstants.ServiceStartedLogEntry,
                    _Settings.DisplayName,
                    l_IsTestMode ? ServiceConstants.TestModeServiceNameExtension : string.Empty,
                    Math.Round(l_Stopwatch.Elapsed.TotalSeconds, 2),
                    Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    Environment.Is64BitProcess ? ServiceConstants.BinaryType64 : ServiceConstants.BinaryType32,
                    Environment.OSVersion.VersionString,
                    Environment.NewLine);
                DeleteTestModeFileOnServiceStartup();
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Handles the shutdown request to stop the Windows service.
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the Windows service.
		/// </param>
		/// <returns>True if the Windows service is stopped, otherwise False.</returns>
		public bool Stop(HostControl hostControl)
		{
			Log.Info("Shutting down {0} on {ServiceMachineName}!", _Settings.DisplayName);

			// Holding the lock keeps disposal from interleaving with a Pause or Continue that is
			// running.
			lock (_SynchRoot)
			{
				DeleteTestModeFileOnServiceStartup();

				try
				{
					// Dispose returns at once if it already ran, so a Shutdown followed by a Stop
					// disposes only once.
					this.Dispose();
				}
				catch (Exception ex)
				{
					Log.Fatal(ex, "Error while disposing {0} during shutdown on {ServiceMachineName}.", _Settings.DisplayName);
					throw;
				}
			}

			Log.Info("Service {0} successfully shut down on {ServiceMachineName}.", _Settings.DisplayName);
			return true;
		}

		/// <summary>
		/// Handles the Windows service when the service transitions from <see cref="TargetState.ServiceSuspended"/> to
		/// <see cref="TargetState.ServiceRunning"/>.
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the Windows service.
		/// </param>
		/// <returns>True if the Windows service continues successfully, otherwise False.</returns>
		public bool Continue(HostControl hostControl)
		{
			lock (_SynchRoot)
			{
				if (!_Disposed)
				{
					// Builds the managers if they do not exist yet, without starting monitors.
					// Because _Paused may still be true here, LoadMonitoringSystem inside it can
					// skip loading.
					PerformStartupProcessing(false);
                    _ResumeTimer.Stop();
                    // A successful resume clears the crash count, so the limit of six applies to
                    // consecutive failed checks.
                    _Crashes = default;
                    // If the service is not paused, Continue only stops the resume timer and
                    // returns true.
                    if (_Paused)
                    {
                        // Cleared before LoadMonitoringSystem, which does nothing while _Paused is
                        // true.
                        _Paused = false;
                        Log.Info("Recycling {0} on {ServiceMachineName}.", _Settings.DisplayName);
                        ProxyConfig.Load(_Path.ProxySettingsFile);
                        if (File.Exists(PathHelper.UnlockKeysFile))
                        {
                            try
                            {
                                if (_MonitorManager != null)
                                {
                                    // The monitors were disposed by Pause, so the system is
                                    // reloaded first, then the plugins resume and each monitor is
                                    // started.
                                    LoadMonitoringSystem(false);
                                    foreach (var l_Plugin in _MonitorManager.SystemPlugins)
                                    {
                                        l_Plugin.ResumeProcessing();
                                    }
                                    foreach (var l_Monitor in _MonitorManager.Monitors)
                                    {
                                        Log.Info("Resuming monitor at {FullPath}", l_Monitor.PathToMonitor);
                                        l_Monitor.StartMonitoring();
                                    }
                                }
                                // Restarts the availability checks that Pause stopped.
                                _AvailabilityTimer.Start();
                            }
                            catch (Exception ex)
                            {
                                _Paused = false;
                                Log.Fatal(ex, "Error occurred resuming {0} on {ServiceMachineName}!", _Settings.DisplayName);
                                throw;
                            }
                        }
                        else
                        {
                            // When the resume timer calls Continue, hostControl is null, so the
                            // service is not stopped through the host.
                            hostControl?.Stop();
                            _Paused = false;
                            return false;
                        }
                        Log.Info("{0} resumed on {ServiceMachineName}.", _Settings.DisplayName);
                    }
                }
            }
            return true;
		}

		/// <summary>
		/// Handles the Windows service pause command to transition from <see cref="TargetState.ServiceRunning"/> to
		/// <see cref="TargetState.ServiceSuspended"/>.
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the Windows service.
		/// </param>
		/// <returns>True if the Windows service pauses successfully, otherwise False.</returns>
		public bool Pause(HostControl hostControl)
		{
			lock (_SynchRoot)
			{
				if (!_Disposed)
				{
					// Builds the managers if startup processing was skipped, as in test mode, so
					// that a pause has monitors to act on.
					PerformStartupProcessing(false);
				}
				// A second Pause while already paused changes nothing and returns true.
				if (!_Disposed && !_Paused)
				{
					_Paused = true;
					Log.Info("Pausing {0} on {ServiceMachineName}.", _Settings.DisplayName);
                    if (File.Exists(PathHelper.UnlockKeysFile))
                    {
                        try
                        {
                            // Availability checks stop before the monitors are stopped and
                            // disposed.
                            _AvailabilityTimer.Stop();
                            if (_MonitorManager != null)
                            {
                                foreach (var l_Monitor in _MonitorManager.Monitors)
                                {
                                    Log.Info("Pausing monitor at {FullPath}", l_Monitor.PathToMonitor);
                                    // Each monitor is stopped with its own Disabled flag, then
                                    // disposed.
                                    l_Monitor.StopMonitoring(l_Monitor.Disabled);
                                    l_Monitor.Dispose();
                                }
                            }
                            EventLogUserDetection.Shutdown();
                            foreach (var l_Plugin in _MonitorManager.SystemPlugins)
                            {
                                l_Plugin.PauseProcessing();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The flag is cleared on failure so that a later Pause can try again.
                            _Paused = false;
                            Log.Fatal(ex, "Error occurred pausing {0} on {ServiceMachineName}!", _Settings.DisplayName);
                            throw;
                        }
                    }
                    else
                    {
                        hostControl?.Stop();
                        _Paused = false;
                        return false;
                    }
                    // Starts the resume cycle, which calls Continue automatically once the
                    // crash-check conditions allow.
                    _ResumeTimer.Start();
                    Log.Info("Service {0} paused on {ServiceMachineName}.", _Settings.DisplayName);
                }
            }
            return true;
		}

		/// <summary>
		/// Handles the Windows service custom commands. 
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the windows service.
		/// </param>
		/// <param name="command">The command to be performed, indicated by an integer.</param>
		[SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128", Justification = "Not sure how to overcome this warning.")]
		public void CustomCommand(HostControl hostControl, int command)
		{
			if (!_Disposed)
			{
				// Windows custom control codes start at 128, so subtracting 128 maps 128 to a
				// no-op, 129 to the crash-report case, 130 to Pause and 131 to Continue. For
				// example, 131 - 128 = 3 resumes the service, while a code such as 200 gives 72
				// and reaches the warning below.
				switch (command - 128)
				{
					case 0:
						return;
					case 1:
						if (!_Paused)
						{
							Log.Info("User sent command to submit unhandled exception, providing details to Exceptionless for processing on {ServiceMachineName}.", _Settings.DisplayName);
							Pause(hostControl);
						}
						// Moving the check time forward delays the next automatic resume by at
						// least CrashCheckInterval.
						_CrashCheckTime = DateTime.Now;
						_Crashes = ServiceConstants.ResetCrashCountToChecked;
						return;
					case 2:
						Log.Info("User sent command to pause the Directory Monitor Service on {ServiceMachineName}.", _Settings.DisplayName);
						Pause(hostControl);
						return;
					case 3:
						Log.Info("User sent command to resume the Directory Monitor Service on {ServiceMachineName}.", _Settings.DisplayName);
						Continue(hostControl);
						return;
				}
				Log.Warn("Unknown custom control command received: {0} on {ServiceMachineName}.", command, _Settings.DisplayName);
			}
		}

		/// <summary>
		/// Handles the Windows service shutdown, performing any necessary cleanup and storing any persisted information.
		/// </summary>
		/// <param name="hostControl">
		/// A <see cref="HostControl"/> reference, allowing the consumer to manipulate the Windows service.
		/// </param>
		public void Shutdown(HostControl hostControl)
		{
			Log.Info("Service {0} shutting down on {ServiceMachineName}...", _Settings.DisplayName);
			// A system shutdown takes the same path as a Stop request.
			Stop(hostControl);
		}

		#endregion Windows Service Handler Methods

		#region IDisposable Implementation

		/// <summary>
		/// Performs any necessary service cleanup.
		/// </summary>
		public void Dispose()
		{
			if (!_Disposed)
			{
				// Set first, so timer handlers and other methods that check _Disposed stop acting
				// while the members are released.
				_Disposed = true;
				_AvailabilityTimer?.Dispose();
				_ResumeTimer?.Dispose();
				_CmdHost?.Dispose();
				// References are cleared after disposal. Once _Disposed is set,
				// PerformStartupProcessing never rebuilds them.
				_CmdHost = null;
				_MonitorManager?.Dispose();
				_MonitorManager = null;
				_EventsManager?.Dispose();
				_EventsManager = null;
			}
		}

		#endregion IDisposable Implementation

		#region Private Methods

		/// <summary>
		/// If "TEST MODE" is active by the existence of the test mode file, Delete it.
		/// </summary>
		private static void DeleteTestModeFileOnServiceStartup()
		{
			if (File.Exists(PathHelper.TestModeFile))
			{
				// Only IO and access errors are logged and ignored. Any other exception reaches
				// the caller.
				try
				{
					File.Delete(PathHelper.TestModeFile);
				}
				catch (IOException ioe)
				{
					Log.Warn(ioe, "Could not delete the TEST-MODE flag file at startup.");
				}
				catch (UnauthorizedAccessException uae)
				{
					Log.Warn(uae, "Could not delete the TEST-MODE flag file at startup.");
				}
			}
		}

		private void _AvailabilityTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!_Disposed)
			{
				// Skipped after disposal and while no monitor manager has been built.
				_MonitorManager?.CheckAvailability();
			}
		}

		private void _ResumeTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!_Disposed)
			{
				if (_Paused)
				{
					// Acts only after the crash-check interval has elapsed since the last check,
					// so with a 30-second tick some ticks pass without action.
					if (_CrashCheckTime < DateTime.Now.AddMilliseconds(-ServiceConstants.CrashCheckInterval))
					{
						// After six consecutive crash checks, the timer stops and automatic
						// recycling ends.
						if (_Crashes >= MaximumConsecutiveCrashes)
						{
							Log.Warn("{0} paused on {ServiceMachineName} because it cannot be recycled after {MaximumConsecutiveCrashes} consecutive attempts.  The service will not resume until {ServiceName} is manually restarted or the Monitor Service Control Page is used to force the restart.", _Settings.DisplayName, Environment.MachineName, MaximumConsecutiveCrashes, _Settings.ServiceName);
							_ResumeTimer.Stop();
						}
						else if (ProcessChecker.IsAlreadyRunning(ServiceConstants.ServiceName, _Settings.InstanceName, true))
						{
							// A service instance that is still starting counts as a crash and
							// restarts the interval wait.
							_CrashCheckTime = DateTime.Now;
							_Crashes++;
							Log.Debug("Monitor Service instance still starting up. Crash count is {Crashes}.", _Crashes);
						}
						else
						{
							// Only the first process found with the service name is examined.
							var l_Processes = Process.GetProcessesByName(ServiceConstants.ServiceName);
							var l_Process = l_Processes.FirstOrDefault();
							try
							{
								if (l_Process != null)
								{
									// A live process counts as a crash, and the method returns
									// without recycling. The finally block still disposes every
									// Process object.
									if (!l_Process.HasExited)
									{
										_CrashCheckTime = DateTime.Now;
										_Crashes++;
										Log.Debug("Monitor Service process with id {ProcessId} still running. Crash count is {Crashes}.", l_Process.Id, _Crashes);
										if (!l_Process.Responding)
										{
											Log.Warn("Service process is still running but is not responding. Manual service restart is required, or maximum consecutive crashes will be reached and service must be restarted.");
										}
										return;
									}
								}
							}
							finally
							{
								foreach (var l_Each in l_Processes)
								{
									l_Each.Dispose();
								}
							}
							Log.Warn("{0} is not running on {ServiceMachineName}! Attempting to recycle.", _Settings.DisplayName);
							// No running process was found, so the service is resumed in place.
							// hostControl is null in this call.
							Continue(null);
						}
					}
					// While paused, the method returns here so the crash count is kept.
					return;
				}
			}
			// Reached only when disposed or not paused, which clears any leftover crash count.
			_Crashes = default;
		}

        private void PerformStartupProcessing(bool p_StartMonitoring)
        {
            if (!_Disposed)
            {
                // All three members are built together only when all are null, so later calls from
                // Pause and Continue do nothing once they exist.
                if (this._EventsManager is null && this._MonitorManager is null && this._CmdHost is null)
                {
                    _EventsManager = new EventsManager(_Path, LocalDatabaseType.Alt);
                    _MonitorManager = new MonitorManager(_Path,
                        () =>
                        {
                            // When the monitor manager invokes this callback, the system is
                            // reloaded, and monitors start only if the service is neither disposed
                            // nor paused.
                            LoadMonitoringSystem(!_Disposed && !_Paused);
                        },
                        null);
                    _CmdHost = new MonitoringControlHost(
                        string.Format(ServiceConstants.ControlHostNameFormat, _Settings.InstanceName),
                        _MonitorManager);
                    // The monitors are loaded before availability checks begin and before the
                    // control host starts taking commands.
                    LoadMonitoringSystem(p_StartMonitoring);
                    _AvailabilityTimer.Start();
                    _CmdHost.StartControlHost();
                }
            }
        }

		private void LoadMonitoringSystem(bool p_StartMonitoring)
		{
			if (!_Disposed)
			{
				// Nothing is loaded or started while paused, which is why Continue clears _Paused
				// before calling here.
				if (!_Paused)
				{

					try
					{
						// Only a type-load failure is caught. Its loader exceptions are joined
						// into one log entry, skipping null entries, and execution continues. Any
						// other exception reaches the caller.
						_MonitorManager.Load(HandleMonitoringEvent, HandleMonitoringEventError);
					}
					catch (ReflectionTypeLoadException rtle)
					{
						var l_StringBuilder = new StringBuilder();
						var l_Exceptions = rtle.LoaderExceptions;
						for (var l_Counter = 0; l_Counter < l_Exceptions.Length; l_Counter++)
						{
							var l_Ex = l_Exceptions[l_Counter];
							if (l_Ex != null)
							{
								l_StringBuilder.AppendLine(l_Ex.ToString());
							}
						}
						Log.Error(rtle, "An error occurred loading the monitoring system. Additional information ==> {0}", l_StringBuilder.ToString());
					}
					// The monitor count is logged even after a load error.
					Log.Info(ServiceConstants.MonitorsLoadedLogEntry, _MonitorManager.Monitors.Count(), _Path.MonitoringSettingsFile);

					if (p_StartMonitoring)
					{
						// Monitors start in parallel, and the call returns only after every start
						// attempt has finished. A failed start is logged as a warning and does not
						// stop the others.
						Parallel.ForEach(_MonitorManager.Monitors,
							l_Monitor =>
							{
								if (l_Monitor.StartMonitoring())
								{
									Log.Info(ServiceConstants.MonitorStartedLogEntry, l_Monitor.PathToMonitor);
								}
								else
								{
									Log.Warn(ServiceConstants.MonitorStartFailedLogEntry, l_Monitor.PathToMonitor, 100);
								}
							});
					}
				}
			}
		}

		private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Error(e.ExceptionObject as Exception, ServiceConstants.UnhandledExceptionLogEntry);
			if (e.IsTerminating)
			{
				Log.Error(ServiceConstants.TerminatingLogEntry);
			}
			// Only a ManagementException whose error code is NoError is left unsubmitted. Every
			// other exception is sent to Exceptionless, with a suffix added when the runtime is
			// terminating.
			var l_ManagementException = e.ExceptionObject as ManagementException;
			if (l_ManagementException is null || l_ManagementException.ErrorCode != ManagementStatus.NoError)
			{
				ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), Path.GetFileNameWithoutExtension(PathHelper.UnlockKeysFile), $"{ServiceConstants.UnhandledExceptionSubmission}{(e.IsTerminating ? ServiceConstants.TerminatingSuffix : string.Empty)}", e.ExceptionObject as Exception);
			}
		}

		private void HandleUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Log.Error(e.Exception, ServiceConstants.UnobservedTaskExceptionLogEntry);
			// Marks the task exception as observed before reporting it to Exceptionless.
			e.SetObserved();
			ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), Path.GetFileNameWithoutExtension(PathHelper.UnlockKeysFile), ServiceConstants.UnobservedTaskExceptionSubmission, e.Exception);
		}

		private void HandleMonitoringEvent(object sender, MonitoringEventArgs e)
		{
			if (e != null)
            {
                // The event is cancelled when the events manager reports it as not unique. It is
                // saved either way.
                e.Cancel = !_EventsManager.HandleUniqueEvent(e);
                _EventsManager.Save(e);
            }
		}

		private static void HandleMonitoringEventError(object sender, PluginErrorEventArgs e)
		{
			// Plugin errors are only logged here and are not sent to Exceptionless.
			Log.Error(e.Error, ServiceConstants.PluginErrorLogEntry);
		}
		#endregion Private Methods
	}
}
