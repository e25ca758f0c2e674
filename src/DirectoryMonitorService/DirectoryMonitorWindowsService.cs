/*
 * Runs the directory monitoring as a Topshelf-hosted Windows service. Start checks the license key
 * file and the Authenticode signer of the service executable, then builds the events manager,
 * monitor manager and control host, loads the monitors and starts them. Pause stops and disposes
 * the monitors and pauses the system plugins, while Continue reloads the monitors, resumes the
 * plugins and restarts monitoring; custom commands route into these two. Two timers share the
 * instance: one periodically asks the monitor manager to check availability, and the other, while
 * paused, retries Continue once no other service process is busy or after a bounded number of
 * delays. Stop, Pause, Continue and the availability check serialize on one static lock, and
 * Dispose sets a flag that makes later timer ticks and commands do nothing.
 */
#define CODE_ANALYSIS

namespace SyroNor.DirectoryMonitor.Service
{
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

    using Core.Logging;
    using Core.Monitoring;
    using Core.Plugin;
    using Core.Plugin.Contracts;

    using Common;
    using Common.Communication;
    using Exceptionless;

    using Mono.Security.Authenticode;

    using Topshelf;
    using Topshelf.Runtime;

    using Utility;

    /// <summary>
    /// DirectoryMonitor windows service.
    /// </summary>
    public sealed class DirectoryMonitorWindowsService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        #region Constants
        /// <summary>
        /// Timer interval for create a check to the monitored folders in milliseconds.
        /// </summary>
        private const int CheckMonitorAvailabilityIntervalInMs = 30000;

        /// <summary>
        /// Timer interval for resuming the directory monitoring in milliseconds.
        /// </summary>
        private const int CheckMonitorPauseStatusIntervalInMs = 3500;

        /// <summary>
        /// Maximum monitor resume attempts.
        /// </summary>
        private const byte MaxResumeAttempts = 6;
        #endregion

        #region Fields
        /// <summary>
        /// Timer object for create a check to the monitored folders.
        /// </summary>
        private readonly Timer checkMonitorAvailabilityTimer = new Timer(CheckMonitorAvailabilityIntervalInMs);

        /// <summary>
        /// Timer object for resuming the directory monitoring.
        /// </summary>
        private readonly Timer checkMonitorResumeTimer = new Timer(CheckMonitorPauseStatusIntervalInMs);

        /// <summary>
        /// Lock for synchronization.
        /// </summary>
        private static readonly object Synchronize = new object();

        /// <summary>
        /// Host settings object.
        /// </summary>
        private readonly HostSettings hostSettings;

        /// <summary>
        /// Managed path object.
        /// </summary>
        private PathHelper paths;

        /// <summary>
        /// Monitor manager object.
        /// </summary>
        private MonitorManager monitorManager;

        /// <summary>
        /// Events manager object.
        /// </summary>
        private EventsManager eventsManager;

        /// <summary>
        /// Control host object.
        /// </summary>
        private MonitoringControlHost controlHost;

        /// <summary>
        /// Time of the last resume attempt.
        /// </summary>
        private DateTime lastResumeAttemptAt = DateTime.Now;

        /// <summary>
        /// Attempted resumes.
        /// </summary>
        private byte attemptedResumes = 0;

        /// <summary>
        /// Shows whether we are currently paused or not.
        /// </summary>
        private bool inPauseState;

        /// <summary>
        /// Inform whether the component has been disposed.
        /// </summary>
        private bool disposed;
        #endregion

        #region Events
        /// <summary>
        /// PluginErrorEventHandler vars.
        /// </summary>
        private static EventHandler<PluginErrorEventArgs> pluginErrorEventHandler;

        /// <summary>
        /// Parallel arguments.
        /// </summary>
        private static Action<FileSystemMonitor> parallelActions;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryMonitorWindowsService"/> class.
        /// </summary>
        /// <param name="hostSettings">The host settings object.</param>
        public DirectoryMonitorWindowsService(HostSettings hostSettings)
        {
            // Supplies the display and instance names used in every log line, in the monitor paths
            // and in the control host name.
            this.hostSettings = hostSettings;

            // These are process-wide hooks, so unhandled and unobserved task exceptions from
            // anywhere in the service are logged and submitted, not only those raised by this
            // class.
            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomainUnhandledExceptionRoutine;
            TaskScheduler.UnobservedTaskException += this.TaskSchedulerUnobservedTaskExceptionRoutine;

            // Both timers are created stopped; wiring the handlers here means they are in place
            // before InitializeManagers or Pause starts either timer.
            this.checkMonitorAvailabilityTimer.Elapsed += this.CheckMonitorAvailabilityTimerRoutine;
            this.checkMonitorResumeTimer.Elapsed += this.CheckMonitorResumeTimerRoutine;
        }

        #region ServiceBase methods

        /// <summary>
        /// Sets custom start options and start the directory monitoring.
        /// </summary>
        /// <param name="hostControl">Provides programmatic control of a running Service Host Controller.</param>
        /// <returns>True if succeeded; otherwise false.</returns>
        public bool Start(HostControl hostControl)
        {
            // Test mode is read before the marker file is removed; in test mode the managers are
            // not built here and are only created later by Pause or Continue.
            bool testModeActive = File.Exists(PathHelper.TestModeFile);

            // Removing the marker now means a restart after a crash runs in normal mode; it is
            // removed again after a successful start.
            TryRemoveTestModeFile();

            Log.Info("{{{0} Start}} - Starting {{{0}}}...", this.hostSettings.DisplayName, testModeActive ? "in Test Mode" : string.Empty);

            // Paths depend on the instance name, so every member that reads this.paths needs Start
            // to have run first.
            this.paths = new PathHelper(this.hostSettings.InstanceName);

            ProxyConfig.Load(this.paths.ProxySettingsFile);

            // Without an unlocked key file nothing is initialized and Start returns false, which
            // Topshelf treats as a failed start.
            if (LicenseHelper.IsKeyFileUnlocked(PathHelper.UnlockKeysFile, false))
            {
                var sw = Stopwatch.StartNew();
                // Reads the Authenticode signature of DirectoryMonitorService.exe in the directory
                // of the executing assembly; an unsigned or self-signed binary ends the process
                // below.
                var authCode = new AuthenticodeDeformatter(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DirectoryMonitorService.exe"));
                var signingCertificate = authCode.SigningCertificate;
                if (signingCertificate == null || signingCertificate.IsSelfSigned)
                {
                    // The usage event is submitted and the queue is processed before
                    // Environment.Exit(1), because exiting the process would otherwise leave
                    // queued events unsent.
                    ExceptionlessClient.Default.CreateFeatureUsage("self_signed_cert_found").SetUserIdentity(LicenseHelper.GetLicenseIdentifier(PathHelper.UnlockKeysFile), IdentityHelper.GetCurrentUserName()).Submit();
                    ExceptionlessClient.Default.ProcessQueue();
                    Environment.Exit(1);
                }

                try
                {
                    if (!testModeActive)
                    {
                        // Passing true makes ReloadMonitorManager start every loaded monitor in
                        // parallel as part of initialization.
                        this.InitializeManagers(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(
                        ex,
                        "{{{0} Start}} - Critical exception while initializing the directory monitors. This might lead the service crash!",
                        this.hostSettings.DisplayName);

                    // Rethrown after logging so the host sees the start as failed.
                    throw;
                }

                // The stopwatch spans the signature check and initialization, so the logged
                // seconds include both, rounded to three decimals (1.23456 s logs as 1.235).
                Log.Info("{{{0} Start}} - Successfuly initialized SyroNor Directory Monitor {{{1}}} service (Ver. {3}, {4}, {5}, Elapsed:{2}sec){6}", this.hostSettings.DisplayName, testModeActive ? "in Test Mode" : string.Empty, Math.Round(sw.Elapsed.TotalSeconds, 3), Assembly.GetEntryAssembly().GetName().Version.ToString(), Environment.Is64BitProcess ? "64 bits" : "32-bits", Environment.OSVersion.VersionString, Environment.NewLine);

                TryRemoveTestModeFile();

                return true;
            }

            // Reached only when the license key file is not unlocked.
            return false;
        }

        /// <summary>
        /// Stops the directory monitoring.
        /// </summary>
        /// <param name="hostControl">Provides programmatic control of a running Service Host Controller.</param>
        /// <returns>True if succeeded; otherwise false.</returns>
        public bool Stop(HostControl hostControl)
        {
            Log.Info("{{{0} Stop}} - Stopping {{{0}}}...", this.hostSettings.DisplayName);

            // Holding the shared lock means Dispose cannot run while Pause, Continue or an
            // availability check is in progress; those methods check disposed again once they get
            // the lock.
            lock (Synchronize)
            {
                TryRemoveTestModeFile();

                try
                {
                    // Dispose returns at once on a second call, so Shutdown followed by Stop
                    // releases resources only once.
                    this.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Fatal(
                        ex,
                        "{{{0} Stop}} - Critical exception was thrown while disposing all resources. This might lead the service crash!",
                        this.hostSettings.DisplayName);

                    throw;
                }
            }

            Log.Info("{{{0} Stop}} - Successfuly stopped SyroNor Directory Monitor {{{0}}}...", this.hostSettings.DisplayName);

            return true;
        }

        /// <summary>
        /// Continues the directory monitoring.
        /// </summary>
        /// <param name="hostControl">Provides programmatic control of a running Service Host Controller.</param>
        /// <returns>True if succeeded; otherwise false.</returns>
        public bool Continue(HostControl hostControl)
        {
            // Callers include the host, custom command 131 and the resume timer; the timer passes
            // a null hostControl.
            lock (Synchronize)
            {
                if (!this.disposed)
                {
                    // Creates the managers if Start skipped them in test mode, without starting
                    // monitors; it does nothing once they exist.
                    this.InitializeManagers(false);
                    // Stopping the resume timer and clearing the counter ends any automatic retry
                    // cycle, whether or not the service was paused.
                    this.checkMonitorResumeTimer.Stop();
                    this.attemptedResumes = 0;

                    // When not paused, Continue returns true without reloading anything.
                    if (this.inPauseState)
                    {
                        this.inPauseState = false;

                        Log.Info("{{{0} Continue}} - Starting SyroNor Directory Monitor {{{0}}}...", this.hostSettings.DisplayName);

                        // Proxy settings are read again so changes made while paused take effect.
                        ProxyConfig.Load(this.paths.ProxySettingsFile);

                        // On a lost license the host is stopped when one was passed; from the
                        // resume timer (null host) Continue just returns false, leaving the
                        // service out of pause with its monitors not restarted.
                        if (LicenseHelper.IsKeyFileUnlocked(PathHelper.UnlockKeysFile, false) == false)
                        {
                            if (hostControl != null)
                            {
                                hostControl.Stop();
                            }

                            this.inPauseState = false;

                            return false;
                        }

                        try
                        {
                            if (this.monitorManager != null)
                            {
                                // The pause flag is already cleared above, otherwise
                                // ReloadMonitorManager would return without loading; false reloads
                                // the monitor definitions without starting them, and the loop
                                // below starts each one after the system plugins resume.
                                this.ReloadMonitorManager(false);

                                foreach (var sysPlugin in this.monitorManager.SystemPlugins)
                                {
                                    sysPlugin.ResumeProcessing();
                                }

                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info("{{Continue}} - Starting directory monitor for {{{0}}}...", monitor.PathToMonitor);
                                    monitor.StartMonitoring();
                                }
                            }

                            // Availability checks restart only after the monitors are running
                            // again, since Pause stopped this timer.
                            this.checkMonitorAvailabilityTimer.Start();
                        }
                        catch (Exception ex)
                        {
                            // The flag stays false after a failure so the resume timer does not
                            // retry; the exception is left to the host.
                            this.inPauseState = false;
                            Log.Fatal(
                                ex,
                                "{{{0} Continue}} - Critical exception while trying to continue SyroNor Directory Monitor. This might lead the service crash!",
                                this.hostSettings.DisplayName);

                            throw;
                        }

                        Log.Info("{{{0} Continue}} - SyroNor Directory Monitor started!", this.hostSettings.DisplayName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pause the directory monitoring.
        /// </summary>
        /// <param name="hostControl">Provides programmatic control of a running Service Host Controller.</param>
        /// <returns>True if succeeded; otherwise false.</returns>
        public bool Pause(HostControl hostControl)
        {
            // Same lock and disposed check as Continue; a second Pause while already paused does
            // nothing.
            lock (Synchronize)
            {
                if (!this.disposed)
                {
                    // Ensures the managers exist even in test mode, so there is a monitor manager
                    // to stop.
                    this.InitializeManagers(false);

                    if (!this.inPauseState)
                    {
                        // The flag is set before the license check and is reverted on license
                        // failure or on an exception.
                        this.inPauseState = true;

                        Log.Info("{{{0} Pause}} - Pausing SyroNor Directory Monitor....", this.hostSettings.DisplayName);

                        if (LicenseHelper.IsKeyFileUnlocked(PathHelper.UnlockKeysFile, false) == false)
                        {
                            if (hostControl != null)
                            {
                                hostControl.Stop();
                            }

                            this.inPauseState = false;
                            return false;
                        }

                        try
                        {
                            // Availability checks are halted first so they do not probe monitors
                            // that are being disposed.
                            this.checkMonitorAvailabilityTimer.Stop();

                            if (this.monitorManager != null)
                            {
                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info("{{Pause}} - Stopping directory monitor for {{{0}}}...", monitor.PathToMonitor);

                                    // Monitors are stopped and then disposed here, and Continue
                                    // reloads them through the manager before monitoring starts
                                    // again.
                                    monitor.StopMonitoring(monitor.Disabled);
                                    monitor.Dispose();
                                }
                            }

                            EventLogUserDetection.Shutdown();

                            foreach (var sysPlugin in this.monitorManager.SystemPlugins)
                            {
                                sysPlugin.PauseProcessing();
                            }
                        }
                        catch (Exception ex)
                        {
                            this.inPauseState = false;
                            Log.Fatal(
                                ex,
                                "{{{0} Pause}}- Critical exception while trying to pause SyroNor Directory Monitor. This might lead service to crashing!",
                                this.hostSettings.DisplayName);

                            throw;
                        }

                        // Started only after a successful pause; its routine retries Continue on
                        // its own, as CheckMonitorResumeTimerRoutine describes.
                        this.checkMonitorResumeTimer.Start();

                        Log.Info("{{{0} Pause}} - SyroNor Directory Monitor paused!", this.hostSettings.DisplayName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Implements Custom options for stop, start and pause Service operations.
        /// </summary>
        /// <param name="hostControl">Provides programmatic control of a running Service Host Controller.</param>
        /// <param name="command">A value specifying the custom command to execute.</param>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128", Justification = "Not sure how to overcome this warning.")]
        public void CustomCommand(HostControl hostControl, int command)
        {
            // After Stop or Shutdown every custom command is ignored.
            if (this.disposed)
            {
                return;
            }

            // Windows delivers custom service control codes in the range 128 to 255; here 128 is
            // accepted without action, 129 to 131 act, and any other code is logged as unknown.
            switch (command)
            {
                case 128:
                    break;
                // 129 pauses if not already paused and then restarts the resume throttle:
                // lastResumeAttemptAt set to now with a zero count means the timer waits at least
                // 3.5 s before its first resume check.
                case 129:
                    if (!this.inPauseState)
                    {
                        Log.Info("{{{0} CustomCommand}} - Starting directory monitoring...", this.hostSettings.DisplayName);
                        this.Pause(hostControl);
                    }

                    this.lastResumeAttemptAt = DateTime.Now;
                    this.attemptedResumes = 0;
                    break;
                case 130:
                    Log.Info("{{{0} CustomCommand}} - Command for stop directory monitoring received...", this.hostSettings.DisplayName);
                    // Pause itself ignores the call when already paused.
                    this.Pause(hostControl);
                    break;
                case 131:
                    Log.Info("{{{0} CustomCommand}} - Command for continue directory monitoring received...", this.hostSettings.DisplayName);
                    // Resumes through the same path as a Continue from the host.
                    this.Continue(hostControl);
                    break;
                default:
                    Log.Warn("{{{1} CustomCommand}} - Unknown command {{{0}}} received...", command, this.hostSettings.DisplayName);
                    break;
            }
        }

        /// <summary>
        /// Shutdown the service.
        /// </summary>
        /// <param name="hostControl">Service control object.</param>
        public void Shutdown(HostControl hostControl)
        {
            Log.Info("{{{0} Shutdown}} - Command for shutdown received...", this.hostSettings.DisplayName);
            // Shutdown reuses Stop, so the same locking, disposal and logging apply.
            this.Stop(hostControl);
        }

        /// <summary>
        /// Dispose all resources currently been used by this service.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                // The flag is set before anything is released, so timer ticks that are already
                // queued see it and return.
                this.disposed = true;

                if (this.checkMonitorAvailabilityTimer != null)
                {
                    this.checkMonitorAvailabilityTimer.Dispose();
                }

                if (this.checkMonitorResumeTimer != null)
                {
                    this.checkMonitorResumeTimer.Dispose();
                }

                if (this.controlHost != null)
                {
                    // The control host is disposed before the monitor manager it was built with,
                    // and each reference is nulled so the null checks elsewhere, such as in the
                    // availability routine, skip it.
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
        #endregion

        /// <summary>
        /// Try to remove the test mode file.
        /// </summary>
        private static void TryRemoveTestModeFile()
        {
            // A file that cannot be deleted because of an IO error or denied access is only
            // logged, so Start and Stop carry on; other exceptions propagate.
            if (File.Exists(PathHelper.TestModeFile))
            {
                try
                {
                    File.Delete(PathHelper.TestModeFile);
                }
                catch (IOException ex)
                {
                    Log.Warn(ex, "{{DirectoryMonitorWindowsService.TryRemoveTestModeFile}} - Ignoring the exception: ");
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn(ex, "{{DirectoryMonitorWindowsService.TryRemoveTestModeFile}} - Ignoring the exception: ");
                }
            }
        }

        /// <summary>
        /// Check if the monitored directories are available based on the monitoring timer not in disposed state.
        /// </summary>
        /// <param name="sender">Timer checker.</param>
        /// <param name="e">Elapsed event argument.</param>
        private void CheckMonitorAvailabilityTimerRoutine(object sender, ElapsedEventArgs e)
        {
            // Checked before taking the lock so ticks after disposal do not wait on it;
            // monitorManager is checked again under the lock because Dispose nulls it.
            if (this.disposed)
            {
                return;
            }

            lock (Synchronize)
            {
                if (this.monitorManager != null)
                {
                    this.monitorManager.CheckAvailability();
                }
            }
        }

        /// <summary>
        /// Try to resume checking the directory monitor every 3.5 seconds up to 6 times before restart everything.
        /// </summary>
        /// <param name="sender">Timer checker.</param>
        /// <param name="e">Elapsed event argument.</param>
        private void CheckMonitorResumeTimerRoutine(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread pool thread every 3.5 s, and this routine takes no
            // lock itself; Continue takes the shared lock when it is called.
            if (!this.disposed && this.inPauseState)
            {
                // Throttle the resume requests
                if (this.lastResumeAttemptAt <= DateTime.Now.AddMilliseconds(-CheckMonitorPauseStatusIntervalInMs))
                {
                    // This branch runs only when at least 3.5 s have passed since
                    // lastResumeAttemptAt. After six recorded delays, each at least 3.5 s after
                    // the previous one (about 21 s or more in all), Continue is forced even if
                    // another process is still busy, and Continue then stops this timer and resets
                    // the counter.
                    if (this.attemptedResumes >= MaxResumeAttempts)
                    {
                        Log.Warn("{CheckMonitorResumeTimerRoutine} - Resume attempts has been exceeded. Attempting to continue the service again (action recommended: {0} seconds)...", TimeSpan.FromMilliseconds(CheckMonitorPauseStatusIntervalInMs).TotalSeconds);
                        this.Continue(null);
                        return;
                    }

                    // While ProcessChecker reports a matching instance, the attempt is recorded
                    // and the resume is left to a later tick.
                    if (ProcessChecker.IsAlreadyRunning("DirectoryMonitorService", this.hostSettings.InstanceName, false))
                    {
                        this.lastResumeAttemptAt = DateTime.Now;
                        this.attemptedResumes++;
                        Log.Debug("{CheckMonitorResumeTimerRoutine} - Delaying monitor resume for attempted remote or app connection (Elapsed Attempts: {0})...", this.attemptedResumes);
                        return;
                    }

                    // Any other process named DirectoryMonitorService, matched by name and
                    // excluding this process by id, also postpones the resume while it is still
                    // running.
                    var processes = Process.GetProcessesByName("DirectoryMonitorService");
                    var currentProcessId = Process.GetCurrentProcess().Id;
                    var process = processes.FirstOrDefault(candidate => candidate.Id != currentProcessId);
                    try
                    {
                        if (process != null && !process.HasExited)
                        {
                            this.lastResumeAttemptAt = DateTime.Now;
                            this.attemptedResumes++;
                            Log.Debug("{CheckMonitorResumeTimerRoutine} - Delaying monitor resume until completion of process {{{0}}} (Elapsed Attempts: {1})...", process.Id, this.attemptedResumes);

                            // An unresponsive process still counts as a delay; it only adds a
                            // warning.
                            if (!process.Responding)
                            {
                                Log.Warn(@"EXTEND MONITOR RESUME: Attempting to resume before Gategay is responding, if this continues, may want to look at setting a smaller number for SessionLocking -> AllowableSessionTimeDifference in our DalvoNex.ApplicationServer.exe.config");
                            }

                            return;
                        }
                    }
                    finally
                    {
                        // Every Process object from the lookup is disposed on all paths, including
                        // the early return.
                        foreach (var candidate in processes)
                        {
                            candidate.Dispose();
                        }
                    }

                    Log.Warn("{{{0} CheckMonitorResumeTimerRoutine}} - Trying to resume monitors automatically...", this.hostSettings.DisplayName);
                    // No other service process is running, so the monitors are resumed at once.
                    this.Continue(null);
                }
            }
            else
            {
                // Outside pause, or after disposal, the counter is held at zero so the next pause
                // starts a fresh cycle.
                this.attemptedResumes = 0;
            }
        }

        /// <summary>
        /// Creates the events manager, the monitor manager and the control host when none of them exists yet.
        /// </summary>
        /// <param name="loadSettings">Should load settings.</param>
        private void InitializeManagers(bool loadSettings)
        {
            // The managers are built only when all three are absent, so a partial set is never
            // rebuilt; after Dispose nulls them, Pause and Continue do not reach this call because
            // they check disposed first.
            if (this.eventsManager == null && this.monitorManager == null && this.controlHost == null)
            {
                // Events are stored in a local SQLite database, the monitor manager gets
                // LoadMonitors as its reload callback, and the control host wraps that manager
                // under an instance-specific name.
                this.eventsManager = new EventsManager(this.paths, LocalDatabaseType.SQLite);
                this.monitorManager = new MonitorManager(this.paths, this.LoadMonitors, null);
                this.controlHost = new MonitoringControlHost("MonitoringControlHost_" + this.hostSettings.InstanceName, this.monitorManager);

                // Monitors are loaded before the availability timer and the control host start, so
                // both see a populated manager.
                this.ReloadMonitorManager(loadSettings);

                this.checkMonitorAvailabilityTimer.Start();
                this.controlHost.StartControlHost();
            }
        }

        /// <summary>
        /// Reload all monitor managers.
        /// </summary>
        /// <param name="loadSettings">Should load settings.</param>
        private void ReloadMonitorManager(bool loadSettings)
        {
            // Nothing is loaded after disposal or while paused, which is why Continue clears the
            // pause flag before calling this.
            if (this.disposed)
            {
                return;
            }

            if (this.inPauseState)
            {
                return;
            }

            try
            {
                // The delegate is cached in a static field and created once, so the manager
                // receives the same handler instance on every reload.
                if (pluginErrorEventHandler == null)
                {
                    pluginErrorEventHandler = PluginErrorHandler;
                }

                // Monitoring events go to Monitor_MonitoringEvent and plugin errors go to
                // PluginErrorHandler.
                this.monitorManager.Load(this.Monitor_MonitoringEvent, pluginErrorEventHandler);
            }
            catch (ReflectionTypeLoadException rex)
            {
                // Only type-load failures are caught: each non-null loader exception is appended
                // on its own line for the log, and execution continues to the count log and the
                // optional start below. Any other exception reaches the caller.
                var loaderExceptions = new StringBuilder();
                foreach (var lex in rex.LoaderExceptions)
                {
                    if (lex != null)
                    {
                        loaderExceptions.AppendLine(lex.ToString());
                    }
                }

                Log.Error(rex, "{{DirectoryMonitorWindowsService.ReloadMonitorManager}} - Exception while trying to load the monitor objects {{{0}}}: ", loaderExceptions.ToString());
            }

            Log.Info(
                "{{ReloadMonitorManager}} - Loaded {{{0}}} directory monitor(s) via settings file {{{1}}}.",
                this.monitorManager.Monitors.Count(),
                this.paths.MonitoringSettingsFile);

            if (loadSettings)
            {
                if (parallelActions == null)
                {
                    parallelActions = AutomaticallyStartTheMonitor;
                }

                // Starts every monitor concurrently and blocks until all have returned; a monitor
                // that refuses to start is only logged.
                Parallel.ForEach(this.monitorManager.Monitors, parallelActions);
            }
        }

        /// <summary>
        /// CurrentDomain on unhandled exception.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Unhandled exception event arguments.</param>
        private void CurrentDomainUnhandledExceptionRoutine(object sender, UnhandledExceptionEventArgs e)
        {
            // Every unhandled exception is logged, and IsTerminating adds a second line when the
            // runtime is about to end the process.
            Log.Error((Exception)e.ExceptionObject, "{{DirectoryMonitorWindowsService.CurrentDomainUnhandledExceptionRoutine}} - Unhandled application error...");

            if (e.IsTerminating)
            {
                Log.Error("{DirectoryMonitorWindowsService.CurrentDomainUnhandledExceptionRoutine} - The runtime is about to terminate the process...");
            }

            // A ManagementException with status Unknown is only logged; any other exception is
            // also submitted with the entry assembly version and the license identifier.
            var mex = e.ExceptionObject as ManagementException;
            if (mex == null || mex.ErrorCode != ManagementStatus.Unknown)
            {
                ExceptionlessHelper.SubmitError(
                    Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    LicenseHelper.GetLicenseIdentifier(PathHelper.UnlockKeysFile),
                    "Unhandled application error. " + (e.IsTerminating ? "The application is about to be terminated!" : string.Empty),
                    (Exception)e.ExceptionObject);
            }
        }

        /// <summary>
        /// Triggered when the task scheduler finds an unobserved task exception.
        /// </summary>
        /// <param name="sender">Object that triggered this event.</param>
        /// <param name="e">Event argument with the unobserved exception.</param>
        private void TaskSchedulerUnobservedTaskExceptionRoutine(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "{{DirectoryMonitorWindowsService.TaskSchedulerUnobservedTaskExceptionRoutine}} - Unobserved task exception...");
            // SetObserved marks the exception as handled, so the runtime's unobserved-exception
            // policy does not escalate it; it is still logged and submitted.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(
                    Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    LicenseHelper.GetLicenseIdentifier(PathHelper.UnlockKeysFile),
                    "Unobserved task exception.",
                    e.Exception);
        }

        /// <summary>
        /// Load the monitors.
        /// </summary>
        private void LoadMonitors()
        {
            // This is the reload callback given to MonitorManager. The argument is true in every
            // case that gets past ReloadMonitorManager's early returns, so a reload triggered by
            // the manager also starts the monitors.
            this.ReloadMonitorManager(!this.disposed && !this.inPauseState);
        }
        
        /// <summary>
        /// Monitor object monitoring event.
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">Monitoring event arguments.</param>
        private void Monitor_MonitoringEvent(object sender, MonitoringEventArgs e)
        {
            if (e != null)
            {
                // The event is cancelled when the events manager does not accept it as unique, and
                // it is saved in both cases; null arguments are ignored.
                e.Cancel = !this.eventsManager.HandleUniqueEvent(e);
                this.eventsManager.Save(e);
            }
        }

        /// <summary>
        /// Plugin error event to report.
        /// </summary>
        /// <param name="sender">Plugin that triggered the error.</param>
        /// <param name="e">Plugin error event argument.</param>
        private static void PluginErrorHandler(object sender, PluginErrorEventArgs e)
        {
            // Plugin errors are only logged, not submitted to Exceptionless.
            Log.Error(e.Error, "{PluginErrorHandler}: ");
        }

        /// <summary>
        /// Start automatically the monitor from the parallel executor.
        /// </summary>
        /// <param name="source">File system monitor to run.</param>
        private static void AutomaticallyStartTheMonitor(FileSystemMonitor source)
        {
            // Runs on a Parallel.ForEach worker; a false result from StartMonitoring is logged as
            // a warning and not retried, so the logged attempt number is always 1.
            if (source.StartMonitoring())
            {
                Log.Info("{{AutomaticallyStartTheMonitor}} - Monitor {{{0}}} started...", source.PathToMonitor);
            }
            else
            {
                Log.Warn("{{AutomaticallyStartTheMonitor}} - Monitor {{{0}}} denied start operation... Attempt: {1}", source.PathToMonitor, 1);
            }
        }
    }
}
