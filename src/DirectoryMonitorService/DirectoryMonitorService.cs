/*
 * Runs the directory monitoring engine as a Topshelf-hosted Windows service and handles start,
 * stop, pause, continue, shutdown and numbered custom commands. StartMonitoring builds the events
 * manager, monitor manager and control host once, and LoadMonitoring loads monitors through the
 * monitor manager and can start them. Pause stops and disposes every monitor, then arms the
 * monitoring watchdog, which resumes through Continue once the monitoring control process is gone
 * or has been seen six times. While running, the service watchdog asks the monitor manager to
 * check availability every 30 seconds. Stop, Pause, Continue and the service watchdog serialize on
 * one static lock, and the isPaused and isDisposed flags gate every path.
 */
namespace SyroNor.DirectoryMonitor.Service
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Security;
    using System.Text;
    using System.Threading;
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
    using Topshelf.HostConfigurators;
    using Topshelf.Runtime;
    using Timer = System.Timers.Timer;

    public sealed class DirectoryMonitorService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        /// <summary>
        /// Custom command codes start at 128, the lowest value Windows passes to a service as a
        /// custom command, so the four codes are 128 to 131.
        /// </summary>
        private const int CustomCommandStart = 128;
        private const int CustomCommandRestore = CustomCommandStart + 1;
        private const int CustomCommandPause = CustomCommandRestore + 1;
        private const int CustomCommandResume = CustomCommandPause + 1;

        /// <summary>
        /// Both watchdog timers tick every 30 seconds.
        /// </summary>
        private const int WatchdogInterval = 30 * 1000;

        /// <summary>
        /// The monitoring watchdog counts or makes a resume attempt only when the last attempt is
        /// at least 3.5 seconds old.
        /// </summary>
        private const int MonitoringControlTimeout = 3500;

        /// <summary>
        /// After six counted attempts the monitoring watchdog resumes even though a monitoring
        /// control process is still present.
        /// </summary>
        private const byte MaxResumeAttempts = 6;

        private readonly HostSettings hostSettings;

        private readonly Timer serviceWatchdogTimer = new Timer(WatchdogInterval);
        private readonly Timer monitoringWatchdogTimer = new Timer(WatchdogInterval);

        /// <summary>
        /// Static, so every instance of the service in the process shares one lock.
        /// </summary>
        private static readonly object Locker = new object();

        private PathHelper pathHelper;
        private MonitorManager monitorManager;
        private EventsManager eventsManager;
        private MonitoringControlHost controlHost;

        /// <summary>
        /// Counts monitoring watchdog ticks that found a control process still present. Continue
        /// sets it back to zero, and so does any tick that finds the service running.
        /// </summary>
        private byte resumeAttempts;
        private DateTime lastResumeAttempt = DateTime.Now;

        private bool isPaused;
        private bool isDisposed;

        /// <summary>
        /// Hooks process-wide exception handlers and both timer callbacks. The timers are created
        /// stopped and start only in StartMonitoring, Continue or Pause.
        /// </summary>
        public DirectoryMonitorService(HostSettings settings)
        {
            hostSettings = settings;

            AppDomain.CurrentDomain.UnhandledException += this.OnCurrentDomainUnhandledException;

            TaskScheduler.UnobservedTaskException += this.OnTaskSchedulerUnobservedTaskException;

            this.serviceWatchdogTimer.Elapsed += this.OnServiceWatchdogTimerElapsed;
            this.monitoringWatchdogTimer.Elapsed += this.OnMonitoringWatchdogTimerElapsed;
        }

        public bool Start(HostControl hostControl)
        {
            // Test mode is read before the marker file is removed. In test mode no monitoring is
            // built, but the service still reports that it started.
            var isTestMode = File.Exists(PathHelper.TestModeFile);

            RemoveTestModeFile();

            Log.Info(LoggingMessages.StartingService, this.hostSettings.DisplayName, isTestMode ? "in Test Mode" : string.Empty);

            this.pathHelper = new PathHelper(this.hostSettings.InstanceName);

            ProxyConfig.Load(this.pathHelper.ProxySettingsFile);

            // With an invalid license, Start returns false and Topshelf treats the start as
            // failed. No monitors or timers have been created at that point.
            if (LicenseChecker.IsLicenseValid(PathHelper.UnlockKeysFile))
            {
                // The elapsed time logged below covers only StartMonitoring, so it is near zero in
                // test mode.
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    if (!isTestMode)
                    {
                        this.StartMonitoring(isStarting: true);
                    }
                }
                catch (Exception exception)
                {
                    Log.Fatal(exception, LoggingMessages.FailedToStartService, this.hostSettings.DisplayName);
                    throw;
                }

                Log.Info(
                    LoggingMessages.StartedService,
                    this.hostSettings.DisplayName,
                    isTestMode ? "in Test Mode" : string.Empty,
                    Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
                    System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    Environment.Is64BitProcess ? "x64" : "x86",
                    Environment.OSVersion.VersionString,
                    Environment.NewLine);

                // Removes the marker again in case it reappeared during start-up.
                RemoveTestModeFile();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds the shared lock so disposal cannot overlap a pause, a resume or a service watchdog
        /// tick. Errors are logged as fatal and rethrown to the host.
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
            Log.Info(LoggingMessages.StoppingService, this.hostSettings.DisplayName);

            var lockTaken = false;
            try
            {
                Monitor.Enter(Locker, ref lockTaken);

                RemoveTestModeFile();

                try
                {
                    this.Dispose();
                }
                catch (Exception exception)
                {
                    Log.Fatal(exception, LoggingMessages.FailedToStopService, this.hostSettings.DisplayName);
                    throw;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(Locker);
                }
            }

            Log.Info(LoggingMessages.StoppedService, this.hostSettings.DisplayName);
            return true;
        }

        /// <summary>
        /// Resumes after a pause. It is called by the host, by the resume custom command and by the
        /// monitoring watchdog with a null host control. When the service is not paused, it only
        /// makes sure the managers exist, stops the monitoring watchdog and clears the attempt
        /// counter.
        /// </summary>
        public bool Continue(HostControl hostControl)
        {
            var lockTaken = false;
            try
            {
                Monitor.Enter(Locker, ref lockTaken);

                if (this.isDisposed)
                {
                    return true;
                }

                // Builds the managers if Start skipped them in test mode. Because isPaused is
                // still true here, LoadMonitoring inside it loads nothing; loading happens below
                // once the flag is cleared.
                this.StartMonitoring(isStarting: false);

                this.monitoringWatchdogTimer.Stop();
                this.resumeAttempts = 0;

                if (this.isPaused)
                {
                    this.isPaused = false;

                    Log.Info(LoggingMessages.ResumingService, this.hostSettings.DisplayName);

                    // Proxy settings and the license are read again so changes made while paused
                    // take effect on resume.
                    ProxyConfig.Load(this.pathHelper.ProxySettingsFile);

                    if (LicenseChecker.IsLicenseValid(PathHelper.UnlockKeysFile))
                    {
                        try
                        {
                            if (this.monitorManager != null)
                            {
                                // Pause disposed every monitor, so the configuration is loaded
                                // again before each monitor is started in the loop below.
                                this.LoadMonitoring(isStarting: false);

                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info(LoggingMessages.EnablingMonitoringOfSpecificPath, monitor.PathToMonitor);
                                    monitor.StartMonitoring();
                                }
                            }

                            this.serviceWatchdogTimer.Start();
                        }
                        catch (Exception exception)
                        {
                            // Puts the flag back so the service stays paused if resuming fails,
                            // and a later Continue can try again.
                            this.isPaused = true;

                            Log.Fatal(exception, LoggingMessages.FailedToResumeService, this.hostSettings.DisplayName);
                            throw;
                        }
                    }
                    else
                    {
                        // The host control is null when the monitoring watchdog calls this, so
                        // only a host-initiated resume can ask the host to stop.
                        if (hostControl != null)
                        {
                            hostControl.Stop();
                        }

                        this.isPaused = true;
                        return false;
                    }

                    Log.Info(LoggingMessages.ResumedService, this.hostSettings.DisplayName);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(Locker);
                }
            }

            return true;
        }

        /// <summary>
        /// Stops all monitoring while keeping the managers and control host alive, then arms the
        /// monitoring watchdog to resume later. A second call while paused does nothing and returns
        /// true.
        /// </summary>
        public bool Pause(HostControl hostControl)
        {
            var lockTaken = false;
            try
            {
                Monitor.Enter(Locker, ref lockTaken);

                if (this.isDisposed)
                {
                    return true;
                }

                // Builds the managers first if they are missing. LoadMonitoring then loads the
                // configuration but starts no monitors, because isStarting is false.
                this.StartMonitoring(isStarting: false);

                if (!this.isPaused)
                {
                    // The flag is set before the monitors are stopped. From that point,
                    // ReloadMonitoring and LoadMonitoring skip loading.
                    this.isPaused = true;

                    Log.Info(LoggingMessages.PausingService, this.hostSettings.DisplayName);

                    if (LicenseChecker.IsLicenseValid(PathHelper.UnlockKeysFile))
                    {
                        try
                        {
                            this.serviceWatchdogTimer.Stop();

                            if (this.monitorManager != null)
                            {
                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info(LoggingMessages.DisablingMonitoringOfSpecificPath, monitor.PathToMonitor);
                                    // Each monitor is stopped and then disposed. Continue has to
                                    // reload the configuration to get working monitors again.
                                    monitor.StopMonitoring(monitor.Disabled);
                                    monitor.Dispose();
                                }
                            }

                            EventLogUserDetection.Shutdown();
                        }
                        catch (Exception exception)
                        {
                            // Puts the flag back so a failed pause leaves the service counted as
                            // running.
                            this.isPaused = false;

                            Log.Fatal(exception, LoggingMessages.FailedToPauseService, this.hostSettings.DisplayName);
                            throw;
                        }
                    }
                    else
                    {
                        if (hostControl != null)
                        {
                            hostControl.Stop();
                        }

                        this.isPaused = false;
                        return false;
                    }

                    // Armed only after a successful pause. Each tick of this timer may end in
                    // Continue.
                    this.monitoringWatchdogTimer.Start();

                    Log.Info(LoggingMessages.PausedService, this.hostSettings.DisplayName);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(Locker);
                }
            }

            return true;
        }

        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128", Justification = "Not sure how to overcome this warning.")]
        public void CustomCommand(HostControl hostControl, int command)
        {
            if (!this.isDisposed)
            {
                switch (command)
                {
                    case DirectoryMonitorService.CustomCommandStart:
                        break;

                    // Pauses if needed, then restarts the resume countdown. The monitoring
                    // watchdog then resumes once the control process has gone, or after six more
                    // ticks.
                    case DirectoryMonitorService.CustomCommandRestore:
                        if (!this.isPaused)
                        {
                            Log.Info(LoggingMessages.RestartingService, this.hostSettings.DisplayName);
                            this.Pause(hostControl);
                        }

                        this.lastResumeAttempt = DateTime.Now;
                        this.resumeAttempts = 0;
                        break;

                    case DirectoryMonitorService.CustomCommandPause:
                        Log.Info(LoggingMessages.ReceivedPauseCommand, this.hostSettings.DisplayName);
                        this.Pause(hostControl);
                        break;

                    case DirectoryMonitorService.CustomCommandResume:
                        Log.Info(LoggingMessages.ReceivedResumeCommand, this.hostSettings.DisplayName);
                        this.Continue(hostControl);
                        break;

                    default:
                        Log.Warn(LoggingMessages.UnhandledCommand, command, this.hostSettings.DisplayName);
                        break;
                }
            }
        }

        public void Shutdown(HostControl hostControl)
        {
            Log.Info(LoggingMessages.ComputerShuttingDown, this.hostSettings.DisplayName);
            this.Stop(hostControl);
        }

        /// <summary>
        /// Runs once: the first call sets isDisposed, which later calls and every other entry point
        /// check. Timers are disposed first so no watchdog tick starts during teardown. The control
        /// host is disposed before the monitor manager it was given.
        /// </summary>
        public void Dispose()
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true;

                if (this.serviceWatchdogTimer != null)
                {
                    this.serviceWatchdogTimer.Dispose();
                }

                if (this.monitoringWatchdogTimer != null)
                {
                    this.monitoringWatchdogTimer.Dispose();
                }

                if (this.controlHost != null)
                {
                    this.controlHost.Dispose();
                    this.controlHost = null;
                }

                if (this.monitorManager != null)
                {
                    this.monitorManager.Dispose();
                    this.monitorManager = null;
                }

                if (this.eventsManager != null)
                {
                    this.eventsManager.Dispose();
                    this.eventsManager = null;
                }
            }
        }

        /// <summary>
        /// Failing to delete the marker is only logged as a warning, so start and stop carry on.
        /// Other exception types propagate.
        /// </summary>
        private static void RemoveTestModeFile()
        {
            if (File.Exists(PathHelper.TestModeFile))
            {
                try
                {
                    File.Delete(PathHelper.TestModeFile);
                }
                catch (IOException exception)
                {
                    Log.Warn(exception, LoggingMessages.FailedToRemoveTestModeFile);
                }
                catch (UnauthorizedAccessException exception)
                {
                    Log.Warn(exception, LoggingMessages.FailedToRemoveTestModeFile);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds between StartMonitoring or Continue and
        /// Pause. It takes the shared lock so the availability check never runs during a pause or
        /// stop.
        /// </summary>
        private void OnServiceWatchdogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (Locker)
            {
                if (!this.isDisposed)
                {
                    if (this.monitorManager != null)
                    {
                        this.monitorManager.CheckAvailability();
                    }
                }
            }
        }

        /// <summary>
        /// Decides, on each tick while paused, whether to resume. If a monitoring control process
        /// is present, the tick counts an attempt; if none is found, or six attempts have been
        /// counted, it calls Continue. For example, with the control process open the whole time,
        /// ticks 1 to 6 raise the counter to 6 and tick 7, about 210 seconds after the pause,
        /// resumes anyway. The check runs without the lock; Continue takes it.
        /// </summary>
        private void OnMonitoringWatchdogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!this.isDisposed)
            {
                if (this.isPaused)
                {
                    if (this.lastResumeAttempt <= DateTime.Now.AddMilliseconds(-MonitoringControlTimeout))
                    {
                        if (this.resumeAttempts >= MaxResumeAttempts)
                        {
                            Log.Warn(LoggingMessages.AttemptingToResumeDespiteActiveMonitoringControl, TimeSpan.FromMilliseconds(WatchdogInterval).TotalSeconds);
                            this.Continue(null);
                        }
                        else if (ProcessChecker.IsAlreadyRunning(AppInfo.MonitoringControlProcessName, this.hostSettings.InstanceName))
                        {
                            this.lastResumeAttempt = DateTime.Now;
                            this.resumeAttempts++;

                            Log.Debug(LoggingMessages.MonitoringWatchdogTimerElapsed, this.resumeAttempts);
                        }
                        else
                        {
                            var controlProcesses = Process.GetProcessesByName(AppInfo.MonitoringControlProcessName);
                            var controlProcess = controlProcesses.FirstOrDefault();
                            try
                            {
                                if (controlProcess != null && !controlProcess.HasExited)
                                {
                                    this.lastResumeAttempt = DateTime.Now;
                                    this.resumeAttempts++;

                                    Log.Debug(LoggingMessages.MonitoringWatchdogTimerElapsed_2, controlProcess.Id, this.resumeAttempts);

                                    if (!controlProcess.Responding)
                                    {
                                        Log.Warn(LoggingMessages.MonitoringWatchdogTimerElapsed_3);
                                    }
                                }
                                else
                                {
                                    Log.Warn(LoggingMessages.MonitoringWatchdogTimerElapsed_4, this.hostSettings.DisplayName);
                                    this.Continue(null);
                                }
                            }
                            finally
                            {
                                // Every process handle returned by the lookup is disposed, not
                                // only the one that was inspected.
                                foreach (var process in controlProcesses)
                                {
                                    process.Dispose();
                                }
                            }
                        }
                    }

                    return;
                }
            }

            // Reached when the service is disposed or not paused, so a stale count never carries
            // into the next pause.
            this.resumeAttempts = 0;
        }

        /// <summary>
        /// Creates the three components only when none of them exists, so repeated calls from Pause
        /// and Continue are no-ops. The events manager comes first because the monitoring callback
        /// saves into it. The configuration is loaded before the watchdog and the control host
        /// start.
        /// </summary>
        private void StartMonitoring(bool isStarting)
        {
            if (this.eventsManager == null)
            {
                if (this.monitorManager == null && this.controlHost == null)
                {
                    this.eventsManager = new EventsManager(this.pathHelper, LocalDatabaseType.LogEventDb);
                    
                    this.monitorManager = new MonitorManager(this.pathHelper, this.ReloadMonitoring, null);

                    // The channel name includes the instance name, so instance "Main" uses
                    // "ControlPluginCommunication_Main".
                    this.controlHost = new MonitoringControlHost(string.Format("ControlPluginCommunication_{0}", this.hostSettings.InstanceName), this.monitorManager);

                    this.LoadMonitoring(isStarting);

                    this.serviceWatchdogTimer.Start();

                    this.controlHost.StartControlHost();
                }
            }
        }

        /// <summary>
        /// Loads the monitor configuration through the monitor manager and, when isStarting is
        /// true, starts every monitor. Nothing happens when the service is disposed or paused.
        /// </summary>
        private void LoadMonitoring(bool isStarting)
        {
            var configErrors = new StringBuilder();

            if (!this.isDisposed)
            {
                if (!this.isPaused)
                {
                    try
                    {
                        this.monitorManager.Load(this.OnFileSystemMonitorMonitoring, OnPluginLoadError);
                    }
                    catch (System.Reflection.ReflectionTypeLoadException exception)
                    {
                        foreach (var exceptionItem in exception.LoaderExceptions)
                        {
                            if (exceptionItem != null)
                            {
                                configErrors.AppendLine(exceptionItem.ToString());
                            }
                        }

                        Log.Error(exception, LoggingMessages.FailedToLoadMonitoringConfig, configErrors.ToString());
                    }

                    Log.Info(LoggingMessages.AttemptingToLoadMonitoringConfigFrom, this.monitorManager.Monitors.Count(), this.pathHelper.MonitoringSettingsFile);

                    if (isStarting)
                    {
                        // Monitors start concurrently, so one slow path does not hold up the
                        // others. Each result is logged by OnFileSystemMonitorStartMonitoring.
                        Parallel.ForEach(this.monitorManager.Monitors, OnFileSystemMonitorStartMonitoring);
                    }
                }
            }
        }

        private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error(e.ExceptionObject as Exception, LoggingMessages.UnhandledCurrentDomainException);

            if (e.IsTerminating)
            {
                Log.Error(LoggingMessages.IsTerminating);
            }

            // A ManagementException with status InvalidQuery is only logged, never submitted. Any
            // other exception is passed to the error helper.
            var exception = e.ExceptionObject as ManagementException;
            if (exception == null || exception.ErrorCode != ManagementStatus.InvalidQuery)
            {
                ExceptionlessHelper.SubmitError(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), LicenseChecker.GetLicenseDetails(PathHelper.UnlockKeysFile), string.Format("Service - {0}", e.IsTerminating ? "is terminating" : string.Empty), e.ExceptionObject as Exception);
            }
        }

        private void OnTaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, LoggingMessages.UnobseredTaskException);

            // Marks the exception as observed so the runtime's unobserved-task policy does not
            // escalate it after it has been logged.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), LicenseChecker.GetLicenseDetails(PathHelper.UnlockKeysFile), LoggingMessages.TaskSchedulerException, e.Exception);
        }

        /// <summary>
        /// Called back by the monitor manager to reload configuration. Monitors are started only
        /// when the service is not paused. The disposed case passes true, but LoadMonitoring
        /// returns at once when disposed.
        /// </summary>
        private void ReloadMonitoring()
        {
            var isStarting = true;

            if (!this.isDisposed)
            {
                isStarting = this.isPaused == false;
            }

            this.LoadMonitoring(isStarting);
        }
        
        /// <summary>
        /// Handles only events that pass the IsAccess check, and only while the events manager
        /// exists. The cancel flag comes from HandleUniqueEvent, and the event is saved whatever
        /// that returns.
        /// </summary>
        private void OnFileSystemMonitorMonitoring(object sender, MonitoringEventArgs e)
        {
            if (BaseFileSystemMonitor.IsAccess
                .Invoke(e)
                && this.eventsManager != null)
            {
                e.Cancel = this.eventsManager.HandleUniqueEvent(e);

                this.eventsManager.Save(e);
            }
        }

        private static void OnPluginLoadError(object sender, PluginErrorEventArgs args)
        {
            Log.Error(args.Error, LoggingMessages.UnableToLoadPlugin);
        }

        /// <summary>
        /// Called in parallel by LoadMonitoring. A monitor whose StartMonitoring returns false is
        /// logged as a warning and left stopped.
        /// </summary>
        private static void OnFileSystemMonitorStartMonitoring(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info(LoggingMessages.EnablingMonitoringOfSpecificPath, monitor.PathToMonitor);
            }
            else
            {
                Log.Warn(LoggingMessages.CannotEnableMonitoringOfSpecificPath, monitor.PathToMonitor, 3);
            }
        }
    }
}
