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
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.Utility;
using Exceptionless;
using Topshelf;
using Topshelf.Runtime;

namespace SyroNor.DirectoryMonitorService
{
	/// <summary>
	/// Windows service that hosts the directory monitors and supports pause, continue,
	/// shutdown and custom commands.
	/// </summary>
	public sealed class WindowsService : ServiceControl, ServiceSuspend, ServiceShutdown,
		 ServiceCustomCommand, IDisposable
	{
		/// <summary>
		/// System.Timers.Timer repeats by default. Neither timer runs until Start is called.
		/// </summary>
		private readonly Timer _availabilityTimer = new Timer(MillisecondsBetweenAvailabilityChecks);
		private readonly Timer _checkResumeTimer = new Timer(MillisecondsBetweenResumeChecks);
		private DateTime _lastCheckDateTime = DateTime.Now;
		private byte _monitorResumeAttemptCount;

		/// <summary>
		/// The lock is static, so it is shared by every instance in the process.
		/// </summary>
		private static readonly object _lock = new object();
		private readonly HostSettings _settings;
		private bool _isDisposed;
		private PathHelper _pathHelper;
		private bool _isPaused;
		private MonitorManager _monitorManager;
		private EventsManager _eventsManager;
		private MonitoringControlHost _monitoringControlHost;
		private const byte MonitorResumeMaxAttempts = 6;
		private const int MillisecondsBetweenAvailabilityChecks = 30000;
		private const int MillisecondsBetweenResumeChecks = 3500;

		/// <summary>
		/// Constructs the WindowsService
		/// </summary>
		/// <param name="settings">the settings provided by the host when it starts</param>
		public WindowsService(HostSettings settings)
		{
			_settings = settings;
			// These handlers are registered at construction, so faults before Start are also
			// reported.
			AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
			_availabilityTimer.Elapsed += OnAvailabilityTimerElapsed;
			_checkResumeTimer.Elapsed += OnMonitorResumeTimerElapsed;
		}

		/// <summary>
		/// When a Start command is called by the Topshelf host Windows Service Control
		/// Manager
		/// </summary>
		/// <param name="hostControl"></param>
		/// <returns></returns>
		public bool Start(HostControl hostControl)
		{
			// Test mode must be read before DeleteTestModeFile runs, because the check would
			// always be false once the file is gone.
			var isTestModeActive = File.Exists(PathHelper.TestModeFile);

			DeleteTestModeFile();

			Log.Info("Start().  Display name '{0}'{1}", _settings.DisplayName,
			         isTestModeActive ? " (TEST MODE ACTIVE - MONITORS WILL NOT RUN)" : String.Empty);

			_pathHelper = new PathHelper(_settings.InstanceName);

			// Load the proxy settings
			ProxyConfig.Load(_pathHelper.ProxySettingsFile);

			// Without generated keys nothing is started and Start reports failure to the host.
			if (CoreAssembly.ContainsGeneratedKeys(PathHelper.UnlockKeysFile))
			{
				var timer = Stopwatch.StartNew();

				var cert =
					 new Mono.Security.Authenticode.AuthenticodeDeformatter(
						  Path.Combine(
								Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
								"DirMonitor.exe")).SigningCertificate;

				if (cert == null || cert.IsSelfSigned)
				{
					// If the file has been tampered with then exit.
					ExceptionlessClient.Default.CreateFeatureUsage("Signing Check")
						 .SetUserIdentity(PathHelper.UnlockKeysFile, IdentityHelper.GetCurrentUserName())
						 .Submit();

					// Send the queued usage event now, because Environment.Exit ends the process
					// right after.
					ExceptionlessClient.Default.ProcessQueue();

					Environment.Exit(128);
				}

				try
				{
					if (!isTestModeActive)
					{
						StartMonitors();
					}
				}
				catch (Exception ex)
				{
					Log.Fatal(ex,
								 "Service '{0}' experienced a fatal error while starting.  The service is exiting.  See the error log for details.",
								 _settings.DisplayName);
					// Rethrow so the host sees that start failed.
					throw;
				}

				// The placeholders are not in order: {2} is the elapsed time rounded to two
				// places, so 1.2345 s is logged as 1.23.
				Log.Info(
					 "Service '{0}' has successfully set up monitors in {2}s.  Test mode: '{1}', Directory Monitor Version '{3}', BIT-{4}, OS Version:{5}{6}",
					 _settings.DisplayName,
					 isTestModeActive ? "Yes" : "No",
					 Math.Round(timer.Elapsed.TotalSeconds, 2),
					 Assembly.GetEntryAssembly().GetName().Version.ToString(),
					 Environment.Is64BitProcess ? "64" : "86",
					 Environment.OSVersion.VersionString,
					 Environment.NewLine);

				DeleteTestModeFile();

				return true;
			}

			Log.Error("Directory Monitor encountered a runtime exception when starting and is exiting.");
			return false;
		}

		/// <summary>
		/// When a Stop command is called by the Topshelf host Windows Service Control
		/// Manager
		/// </summary>
		/// <param name="hostControl"></param>
		/// <returns></returns>
		public bool Stop(HostControl hostControl)
		{
			Log.Info("Stop().  Display name '{0}'", _settings.DisplayName);
			// Dispose runs under the same lock as Pause, Continue and the availability check, so
			// none of them use a disposed manager.
			lock (_lock)
			{
				DeleteTestModeFile();

				try
				{
					// Dispose returns at once if it has already run, so Shutdown followed by Stop
					// is harmless.
					Dispose();
				}
				catch (Exception ex)
				{
					Log.Fatal(ex, "Service '{0}' experienced a fatal error while stopping.  The service is exiting.  See the error log for details.", _settings.DisplayName);
					throw;
				}
			}

			Log.Info("Service '{0}' has stopped.", _settings.DisplayName);
			return true;
		}

		// ReSharper disable MethodTooLong
		/// <summary>
		/// When a Continue command is called by the Topshelf host Windows Service Control
		/// Manager or the monitors need to resume from a pause state.
		/// </summary>
		/// <param name="hostControl"></param>
		/// <returns></returns>
		public bool Continue(HostControl hostControl)
		{
			lock (_lock)
			{
				// ReSharper restore MethodTooLong
				if (!_isDisposed)
				{
					DeleteTestModeFile();

					// Stop the resume timer and clear its attempt count before resuming, so a tick
					// cannot start a second Continue.
					_checkResumeTimer.Stop();
					_monitorResumeAttemptCount = 0;

					if (_isPaused)
					{
						_isPaused = false;

						Log.Info("Resuming processing of monitors under service '{0}'", _settings.DisplayName);

						try
						{
							// Reload the proxy settings
							ProxyConfig.Load(_pathHelper.ProxySettingsFile);

							if (CoreAssembly.ContainsGeneratedKeys(PathHelper.UnlockKeysFile))
							{
								try
								{
									if (_monitorManager != null)
									{
										// Resume base and system plugins
										StartPlugins(false);

										foreach (var plugin in _monitorManager.SystemPlugins)
										{
											plugin.ResumeProcessing();
										}

										foreach (var monitor in _monitorManager.Monitors)
										{
											Log.Info("Starting system monitor for '{0}'", monitor.PathToMonitor);
											monitor.StartMonitoring();
										}
									}

									_availabilityTimer.Start();
								}
								catch (Exception ex)
								{
									// Put the paused flag back on failure so that a later Continue
									// runs the resume steps again.
									_isPaused = true;
									Log.Fatal(ex,
								 "Service '{0}' experienced a fatal exception and the windows service will now exit.",
								 _settings.DisplayName);
									throw;
								}
							}
							else
							{
								// hostControl is null when the resume timer calls this method.
								// Without generated keys the service is stopped and left paused.
								if (hostControl != null)
								{
									hostControl.Stop();
								}
								_isPaused = true;
								return true;
							}

							Log.Info("Service '{0}' has resumed monitoring.", _settings.DisplayName);
						}
						catch (Exception ex)
						{
							_isPaused = true;
							Log.Fatal(ex, "Service '{0}' experienced a fatal error while resuming.  The service is exiting.  See the error log for details.", _settings.DisplayName);
							throw;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// When Pause is called by the Topshelf host Windows Service Control Manager or the
		/// monitors are stopped due to a failure.
		/// </summary>
		/// <param name="hostControl"></param>
		/// <returns></returns>
		public bool Pause(HostControl hostControl)
		{
			lock (_lock)
			{
				if (!_isDisposed)
				{
					DeleteTestModeFile();
				}

				// A second Pause while already paused does nothing, and nothing runs after
				// disposal.
				if (!_isDisposed && !_isPaused)
				{
					_isPaused = true;

					Log.Info("Pausing processing of monitors under service '{0}'", _settings.DisplayName);

					if (CoreAssembly.ContainsGeneratedKeys(PathHelper.UnlockKeysFile))
					{
						try
						{
							_availabilityTimer.Stop();

							if (_monitorManager != null)
							{
								foreach (var monitor in _monitorManager.Monitors)
								{
									Log.Info("Stopping system monitor for '{0}'", monitor.PathToMonitor);
									monitor.StopMonitoring(monitor.Disabled);
									monitor.Dispose();
								}
							}

							EventLogUserDetection.Shutdown();

							if (_monitorManager != null)
							{
								foreach (var plugin in _monitorManager.SystemPlugins)
								{
									plugin.PauseProcessing();
								}
							}
						}
						catch (Exception ex)
						{
							// Clear the paused flag on failure so that a later Pause runs the
							// pause steps again.
							_isPaused = false;
							Log.Fatal(ex, "Service '{0}' experienced a fatal error while resuming.  The service is exiting.  See the error log for details.", _settings.DisplayName);
							throw;
						}
					}
					else
					{
						if (hostControl != null)
						{
							hostControl.Stop();
						}
						_isPaused = false;

						return true;
					}

					// The resume watchdog runs only after a successful pause and polls every 3500
					// ms.
					_checkResumeTimer.Start();

					Log.Info("Service '{0}' has paused monitoring.", _settings.DisplayName);
				}
			}

			return true;
		}

		/// <summary>
		/// When a CustomCommand is called by the Topshelf host Windows Service Control
		/// Manager  128-255 are flexible values to use.
		/// </summary>
		/// <param name="hostControl"></param>
		/// <param name="command"></param>
		[SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128", Justification = "Not sure how to overcome this warning.")]
		public void CustomCommand(HostControl hostControl, int command)
		{
			// Custom commands are ignored after disposal. Windows passes custom service codes in
			// the range 128 to 255.
			if (!_isDisposed)
			{
				switch (command)
				{
					case 128:
						break;
					case 129:
						// Pause command.
						if (!_isPaused)
						{
							Log.Info("CC 128.  Pause command.  Display name '{0}'", _settings.DisplayName);
							Pause(hostControl);
						}
						// Resetting the check time keeps the resume timer from acting for at least
						// another 30 seconds from now.
						_lastCheckDateTime = DateTime.Now;
						_monitorResumeAttemptCount = 0;
						break;
					case 130:
						Log.Info("CC 128.  Resume command.  Display name '{0}'", _settings.DisplayName);
						Pause(hostControl);
						break;
					case 131:
						Log.Info("CC 129.  Terminal command.  Display name '{0}'", _settings.DisplayName);
						Continue(hostControl);
						break;
					default:
						Log.Warn("CC {0}.  Custom command is not recognized for display name '{1}'.", command, _settings.DisplayName);
						break;
				}
			}
		}

		/// <summary>
		/// When a Shutdown command is called by the Topshelf host Windows Service Control
		/// Manager when the host is being shutdown because of a reboot.
		/// </summary>
		/// <param name="hostControl"></param>
		public void Shutdown(HostControl hostControl)
		{
			Log.Info("Shutdown().  Display name '{0}'", _settings.DisplayName);
			Stop(hostControl);
		}

		/// <summary>
		/// Cleans up the WindowsService instance.
		/// </summary>
		public void Dispose()
		{
			if (!_isDisposed)
			{
				_isDisposed = true;

				if (_availabilityTimer != null)
				{
					_availabilityTimer.Dispose();
				}

				if (_checkResumeTimer != null)
				{
					_checkResumeTimer.Dispose();
				}

				if (_monitoringControlHost != null)
				{
					_monitoringControlHost.Dispose();
					_monitoringControlHost = null;
				}

				if (_monitorManager != null)
				{
					_monitorManager.Dispose();
					_monitorManager = null;
				}

				if (_eventsManager != null)
				{
					_eventsManager.Dispose();
					_eventsManager = null;
				}
			}
		}

		/// <summary>
		/// Delete the test mode file that places the monitors in a do not record events state.
		/// </summary>
		private static void DeleteTestModeFile()
		{
			if (File.Exists(PathHelper.TestModeFile))
			{
				try
				{
					File.Delete(PathHelper.TestModeFile);
				}
				catch (IOException ex)
				{
					Log.Warn(ex, "Unable to delete test mode file.");
				}
				catch (UnauthorizedAccessException ex)
				{
					Log.Warn(ex, "Unable to delete test mode file.");
				}
			}
		}

		/// <summary>
		/// On every interval (30000 or 5min.) check to see if the monitors are still
		/// available.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnAvailabilityTimerElapsed(object sender, ElapsedEventArgs e)
		{
			lock (_lock)
			{
				if (!_isDisposed && _monitorManager != null)
				{
					_monitorManager.CheckAvailability();
				}
			}
		}

		/// <summary>
		/// On a forced interval (defaulted to 3.5 seconds for now) check and see if the
		/// monitors are paused.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnMonitorResumeTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// This handler does not take _lock; Continue takes it when it is called from here.
			if (!_isDisposed)
			{
				if (_isPaused)
				{
					// Go on only when the last check is at least 30000 ms old. For example, a
					// check 31 seconds ago passes and one 10 seconds ago waits, so the 3.5 s ticks
					// in between do nothing.
					if (DateTime.Compare(_lastCheckDateTime,
												DateTime.Now.AddMilliseconds(-MillisecondsBetweenAvailabilityChecks)) <= 0)
					{
						// After 6 postponed attempts, resume no matter what. The warning shows
						// 30000 * (6 + 1) = 210000 ms, or 210 seconds.
						if (_monitorResumeAttemptCount >= MonitorResumeMaxAttempts)
						{
							Log.Warn(
								"Monitors paused for more than '{0}' seconds.  Taking a BIG HAMMER action to force the monitors to restart.",
								TimeSpan.FromMilliseconds(MillisecondsBetweenAvailabilityChecks * (MonitorResumeMaxAttempts + 1)).TotalSeconds);

							Continue(null);
						}
						else
						{
							// Another running instance postpones the resume by resetting the check
							// time and counting one attempt.
							if (ProcessChecker.IsAlreadyRunning(ProductInfo.FileName, _settings.InstanceName))
							{
								_lastCheckDateTime = DateTime.Now;
								_monitorResumeAttemptCount++;
								Log.Debug("Process did not actually pause.  Will try again soon.  Attempt #{0}",
											 _monitorResumeAttemptCount);
							}
							else
							{
								// Check to see if the process that triggered the pause is still running.
								var processes = Process.GetProcessesByName(ProductInfo.FileName);
								// Only the first matching process is inspected, but every returned
								// Process object is disposed in the finally block.
								var process = processes.FirstOrDefault();
								try
								{
									if (process != null && !process.HasExited)
									{
										_lastCheckDateTime = DateTime.Now;
										_monitorResumeAttemptCount++;
										Log.Debug("Attached process '{0}' has NOT exited.  Will try again soon.  Attempt #{1}", process.Id, _monitorResumeAttemptCount);

										if (!process.Responding)
										{
											Log.Warn("Attached process '{0}' is not responding to Windows.  Will continue retries to surpress monitor.", process.Id);
										}
									}
									else
									{
										Log.Warn("Monitors paused under '{0}'.  Attempting to resume monitoring.",
													_settings.DisplayName);
										Continue(null);
									}
								}
								finally
								{
									foreach (var each in processes)
									{
										each.Dispose();
									}
								}
							}
						}
					}
				}
				else
				{
					// Always zero out the timer attempt counter if the monitorServices is not paused.
					_monitorResumeAttemptCount = 0;
				}
			}
		}

		/// <summary>
		/// Starts the events manager, monitor manager and communication host
		/// </summary>
		/// <param name="forceLoadPlugins">forces the plugins to load - used during stop and start of
		/// the service</param>
		private void StartMonitors(bool forceLoadPlugins = true)
		{
			// Builds the managers only once; later calls do nothing while any of them exists.
			if (_eventsManager == null && _monitorManager == null && _monitoringControlHost == null)
			{
				_eventsManager = new EventsManager(_pathHelper, LocalDatabaseType.Client);
				_monitorManager = new MonitorManager(_pathHelper, UpdateCheckPropertyClientPlugins, null);
				// The instance name in the pipe address lets several instances run side by side.
				_monitoringControlHost = new MonitoringControlHost(String.Format("net.pipe://localhost/{0}/services", _settings.InstanceName), _monitorManager);

				StartPlugins(forceLoadPlugins);

				// The availability timer starts before the control host begins accepting calls.
				_availabilityTimer.Start();
				_monitoringControlHost.StartControlHost();
			}
		}

		// ReSharper disable MethodTooLong
		private void StartPlugins(bool forceLoadPlugins)
		{
			// ReSharper restore MethodTooLong
			if (!_isDisposed && (forceLoadPlugins || !_isPaused))
			{
				// A type load failure is logged and ignored, and the service keeps running with
				// whatever plugins did load.
				try
				{
					_monitorManager.Load(PluginEventHandler, (ex, args) => Log.Error(args.Error, "Error patching monitor service type.  We are going to ignore this error and keep running."));
				}
				catch (ReflectionTypeLoadException ex)
				{
					var exceptionBuilder = new StringBuilder();

					foreach (var loaderException in ex.LoaderExceptions)
					{
						// LoaderExceptions can contain null entries.
						if (loaderException != null)
						{
							exceptionBuilder.AppendLine(loaderException.ToString());
						}
					}

					Log.Error(ex, "Error loading plugins from Reflection Type Exception.  Original message '{0}'", exceptionBuilder.ToString());
				}
				Log.Info("Loaded {0} monitored directories in directory monitor service from '{1}'", _monitorManager.Monitors.Count(), _pathHelper.MonitoringSettingsFile);

				if (forceLoadPlugins)
				{
					// Monitors start concurrently, so StartMonitoring and its logging run on
					// several threads at once.
					Parallel.ForEach(_monitorManager.Monitors, monitor =>
					{
						if (monitor.StartMonitoring())
						{
							Log.Info("Starting monitor for '{0}'", monitor.PathToMonitor);
						}
						else
						{
							Log.Warn("Encountered issues starting monitor for '{0}'.", monitor.PathToMonitor);
						}
					});
				}
			}
		}

		/// <summary>
		/// Handle any unhandled exception event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Error(ConvertHelper.ConvertToException(e.ExceptionObject), "OnCurrentDomainUnhandledException.");

			if (e.IsTerminating)
			{
				Log.Error("OnCurrentDomainUnhandledException.  Process terminating.");
			}

			var exception = ConvertHelper.ConvertToManagementException(e.ExceptionObject);

			// Access-denied management errors are logged locally but not submitted.
			if (exception == null || exception.ErrorCode != ManagementStatus.AccessDenied)
			{
				ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
														  PathHelper.UnlockKeysFile,
														  String.Format("Received an UnhandledExceptionEventArgs {0}",
																		  e.IsTerminating ? "(Process Terminating)" : String.Empty),
														  ConvertHelper.ConvertToException(e.ExceptionObject));
			}
		}

		/// <summary>
		/// Handles exceptions that are unhandled by the task exception.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Log.Error(e.Exception, "OnUnobservedTaskException.");

			// Marking the exception observed stops the task runtime from escalating it.
			e.SetObserved();

			ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
													  PathHelper.UnlockKeysFile,
													  "Received an UnobservedTaskExceptionEventArgs", e.Exception);
		}

		/// <summary>
		/// Updates the check property for plugins that should run client side.
		/// </summary>
		private void UpdateCheckPropertyClientPlugins()
		{
			var startPlugins = false;

			if (!_isDisposed)
			{
				// Plugins reload only when the service is not disposed and not paused. Monitors
				// are never started from here, because this path passes false.
				startPlugins = (_isPaused == false);
			}

			StartPlugins(startPlugins);
		}

		/// <summary>
		/// Handles the filtering and local database records changes.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PluginEventHandler(object sender, MonitoringEventArgs e)
		{

			// Events whose Dirty set contains True are neither checked for uniqueness nor saved.
			if (!e.Dirty.Contains(EventFilterDispositions.True))
			{
				// Cancel comes from the uniqueness check, but the event is saved either way.
				e.Cancel = _eventsManager.HandleUniqueEvent(e);

				_eventsManager.Save(e);
			}
		}
	}
}
