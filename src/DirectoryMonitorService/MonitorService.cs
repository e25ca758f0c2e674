/*
 * Runs the directory monitoring Windows service under Topshelf, which drives it through the Start,
 * Stop, Pause, Continue, Shutdown and CustomCommand callbacks. Start unlocks the keys and, unless
 * a test-mode marker file exists, builds an events manager, a monitor manager and a control host
 * through Initialize, then loads and starts the monitors. Two timers do the background work. The
 * availability timer asks the monitor manager every 30 s to recheck the watched directories. The
 * resume timer, started by Pause, retries Continue while the service is paused. The static
 * SyncRoot lock serializes stop, pause, continue and availability checks, and the paused and
 * disposed flags decide which steps each callback and timer handler still performs.
 */
namespace DirectoryMonitorService
{
    using SyroNor.Core.Logging;
    using SyroNor.Core.Monitoring;
    using SyroNor.Core.Plugin;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.DirectoryMonitor.Common.Communication;
    using SyroNor.Utility;
    using Exceptionless;
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Timers;
    using Topshelf;
    using Topshelf.Runtime;
    /// <summary>
    /// Main service.
    /// </summary>
    public sealed class MonitorService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        /// <summary>
        /// Num of ms to wait between checks on availability of directories watching.
        /// </summary>
        private const int AvailabilityCheckInterval = 30000;

        /// <summary>
        /// The interval to wait between resume attempt, in milliseconds.
        /// </summary>
        private const int ResumeCheckInterval = 3500;

        /// <summary>
        /// Maximum number of attempts to resume operations.
        /// </summary>
        private const byte MaxResumeAttempts = 6;

        /// <summary>
        /// Lock object.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Host settings.
        /// </summary>
        private readonly HostSettings hostSettings;

        /// <summary>
        /// Contains the timer we use for checking the availability of directories we are monitoring.
        /// </summary>
        private readonly System.Timers.Timer availabilityTimer = new System.Timers.Timer(AvailabilityCheckInterval);

        /// <summary>
        /// Contains the timer we use for attempting to resume operations while paused.
        /// </summary>
        private readonly System.Timers.Timer resumeTimer = new System.Timers.Timer(ResumeCheckInterval);

        /// <summary>
        /// Path helper.
        /// </summary>
        private PathHelper pathHelper;

        /// <summary>
        /// Monitor manager.
        /// </summary>
        private MonitorManager monitorManager;

        /// <summary>
        /// Events manager.
        /// </summary>
        private EventsManager eventsManager;

        /// <summary>
        /// Control host.
        /// </summary>
        private MonitoringControlHost controlHost;

        /// <summary>
        /// Time when last resume attempt was made.
        /// </summary>
        private DateTime lastResumeAttempt = DateTime.Now;

        /// <summary>
        /// Counter for attempts to resume.
        /// </summary>
        private byte resumeAttempts;

        /// <summary>
        /// Whether service is paused.
        /// </summary>
        private bool paused;

        /// <summary>
        /// Whether service has been shutdown.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitorService" /> class.
        /// </summary>
        /// <param name="hostSettings">The host settings.</param>
        public MonitorService(HostSettings hostSettings)
        {
            // Hooks the process-wide exception events and the timer handlers; neither timer is
            // started here, so no background work runs until Initialize, Continue or Pause starts
            // one.
            this.hostSettings = hostSettings;
            AppDomain.CurrentDomain.UnhandledException += this.OnUnhandledException;
            TaskScheduler.UnobservedTaskException += this.OnUnobservedTaskException;
            this.availabilityTimer.Elapsed += this.OnAvailabilityTimerElapsed;
            this.resumeTimer.Elapsed += this.OnResumeTimerElapsed;
        }

        /// <summary>
        /// TopShelf callback for service start.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        /// <returns>True if service started, false otherwise.</returns>
        public bool Start(HostControl hostControl)
        {
            // Test mode is decided once, from whether the marker file exists, before the file is
            // deleted; in test mode Initialize is skipped, so no managers, monitors or control
            // host exist until a later Pause or Continue builds them.
            bool testMode = File.Exists(PathHelper.TestModeFile);
            DeleteTestModeFile();
            Log.Info(Resources.New_Starting_Service_0_1_2 + Environment.NewLine, new object[] { this.hostSettings.DisplayName, testMode ? ("  (" + Resources.New_In_TestMode + ")") : string.Empty });
            this.pathHelper = new PathHelper(this.hostSettings.InstanceName);
            ProxyConfig.Load(this.pathHelper.ProxySettingsFile);
            // A failed key unlock returns false before any manager is created, so Topshelf treats
            // the start as failed.
            if (!ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile))
            {
                Log.Error(Resources.New_Could_Not_Unlock_Keys);
                return false;
            }

            // Times strong-name verification plus initialization; the total is logged rounded to
            // two decimals, so 1.2345 s is shown as 1.23.
            Stopwatch sw = Stopwatch.StartNew();
            VerifyStrongName();
            try
            {
                if (!testMode)
                {
                    this.Initialize(true);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, Resources.New_Failed_Starting_0, new object[] { this.hostSettings.DisplayName });
                // Rethrowing after the fatal log lets Topshelf see the failure instead of
                // reporting a started service.
                throw;
            }

            Log.Info(Resources.New_Started_Service_0_1_2_3_4_5_6_7 + Environment.NewLine, new object[] { this.hostSettings.DisplayName, testMode ? ("  (" + Resources.New_In_TestMode + ")") : string.Empty, Math.Round(sw.Elapsed.TotalSeconds, 2), Assembly.GetEntryAssembly().GetName().Version.ToString(), Environment.Is64BitProcess ? ProductInfo.Architecture64Bit : ProductInfo.Architecture32Bit, Environment.OSVersion.VersionString, Environment.NewLine });
            // The marker is deleted once more at the end, so a marker present after initialization
            // does not carry into the next start.
            DeleteTestModeFile();
            return true;
        }

        /// <summary>
        /// Topshelf callback for service stopped.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        /// <returns>True if service stopped, false otherwise.</returns>
        public bool Stop(HostControl hostControl)
        {
            Log.Info(Resources.New_Stopping_Service_0, new object[] { this.hostSettings.DisplayName });
            // Holding SyncRoot keeps a pause, continue or availability check from running while
            // Dispose tears down the timers and managers.
            lock (SyncRoot)
            {
                DeleteTestModeFile();
                try
                {
                    // Dispose returns at once when the disposed flag is already set, so a second
                    // Stop, for example after Shutdown has already called it, only logs.
                    this.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, Resources.New_Failed_Stopping_0, new object[] { this.hostSettings.DisplayName });
                    throw;
                }
            }

            Log.Info(Resources.New_Stopped_Service_0 + Environment.NewLine, new object[] { this.hostSettings.DisplayName });
            return true;
        }

        /// <summary>
        /// Topshelf callback for service continue.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        /// <returns>True if service resumed, false otherwise.</returns>
        public bool Continue(HostControl hostControl)
        {
            lock (SyncRoot)
            {
                // After Dispose there is nothing to resume; returning true keeps the host from
                // treating the call as a failure.
                if (this.disposed)
                {
                    return true;
                }

                // Builds the managers if Start ran in test mode and does nothing when they already
                // exist; the resume timer and counter are reset before the paused check, so a
                // manual continue also ends any pending automatic retries.
                this.Initialize(true);
                this.resumeTimer.Stop();
                this.resumeAttempts = 0;
                if (!this.paused)
                {
                    return true;
                }

                // paused must be cleared before LoadMonitors, which does nothing while paused is
                // set.
                this.paused = false;
                Log.Info(Resources.New_Resuming_Service_0, new object[] { this.hostSettings.DisplayName });
                ProxyConfig.Load(this.pathHelper.ProxySettingsFile);
                // On a failed unlock the host is asked to stop (hostControl is null when the
                // resume timer calls this), the service stays paused and false is returned.
                if (!ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile))
                {
                    if (hostControl != null)
                    {
                        hostControl.Stop();
                    }

                    this.paused = true;
                    return false;
                }

                try
                {
                    if (this.monitorManager != null)
                    {
                        // Reloads the settings and starts the monitors, then resumes each system
                        // plugin and starts each monitor with a log line.
                        this.LoadMonitors(true);
                        foreach (var plugin in this.monitorManager.SystemPlugins)
                        {
                            plugin.ResumeProcessing();
                        }

                        foreach (var monitor in this.monitorManager.Monitors)
                        {
                            Log.Info(Resources.New_Starting_0, new object[] { monitor.PathToMonitor });
                            monitor.StartMonitoring();
                        }
                    }

                    // Pause stopped the availability timer, so it is restarted here even when
                    // there is no monitor manager.
                    this.availabilityTimer.Start();
                }
                catch (Exception ex)
                {
                    // A failure leaves the service marked paused, so a later Continue runs the
                    // whole sequence again; the exception still propagates to Topshelf.
                    this.paused = true;
                    Log.Fatal(ex, Resources.New_Failed_Resuming_0, new object[] { this.hostSettings.DisplayName });
                    throw;
                }

                Log.Info(Resources.New_Service_0_Resumed + Environment.NewLine, new object[] { this.hostSettings.DisplayName });
            }

            return true;
        }

        /// <summary>
        /// Topshelf callback for service paused.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        /// <returns>True if service pause, false otherwise.</returns>
        public bool Pause(HostControl hostControl)
        {
            lock (SyncRoot)
            {
                if (!this.disposed)
                {
                    // When Start ran in test mode, this builds and loads the managers without
                    // starting the monitors, so there are monitors and plugins to pause.
                    this.Initialize(false);
                }
                
                if (this.disposed)
                {
                    return true;
                }

                if (this.paused)
                {
                    return true;
                }

                // Setting paused first makes repeated Pause calls return early and makes
                // LoadMonitors and the resume timer treat the service as paused.
                this.paused = true;
                Log.Info(Resources.New_Pausing_Service_0, new object[] { this.hostSettings.DisplayName });
                // As in Continue, a failed unlock asks the host to stop and returns false while
                // the service stays paused.
                if (!ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile))
                {
                    if (hostControl != null)
                    {
                        hostControl.Stop();
                    }

                    this.paused = true;
                    return false;
                }

                try
                {
                    // Stopping the availability timer keeps it from rechecking directories while
                    // paused; each monitor is then stopped with its own Disabled flag and disposed
                    // with false.
                    this.availabilityTimer.Stop();
                    if (this.monitorManager != null)
                    {
                        foreach (var monitor in this.monitorManager.Monitors)
                        {
                            Log.Info(Resources.New_Stopping_0, new object[] { monitor.PathToMonitor });
                            monitor.StopMonitoring(monitor.Disabled);
                            monitor.Dispose(false);
                        }
                    }

                    EventLogUserDetection.Shutdown();
                    foreach (var plugin in this.monitorManager.SystemPlugins)
                    {
                        plugin.PauseProcessing();
                    }
                }
                catch (Exception ex)
                {
                    this.paused = true;
                    Log.Fatal(ex, Resources.New_Failed_Pausing_0, new object[] { this.hostSettings.DisplayName });
                    throw;
                }

                // The resume timer starts only after a successful pause; on each tick
                // OnResumeTimerElapsed decides whether to call Continue.
                this.resumeTimer.Start();
                Log.Info(Resources.New_Service_0_Paused + Environment.NewLine, new object[] { this.hostSettings.DisplayName });
            }

            return true;
        }

        /// <summary>
        /// Custom service commands.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        /// <param name="command">The command.</param>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128", Justification = "Not sure how to overcome this warning.")]
        public void CustomCommand(HostControl hostControl, int command)
        {
            // Topshelf passes Windows service custom control codes, which lie in the range 128 to
            // 255; every command is ignored once the service is disposed.
            if (!disposed)
            {
                switch (command)
                {
                    // 128 is accepted and ignored without a warning.
                    case 128:
                        break;
                    // 129 pauses if the service is running, then stamps the attempt time and sets
                    // the counter to its maximum, so the resume timer calls Continue on its first
                    // tick at least 3.5 s later instead of counting up to six attempts.
                    case 129:
                        if (!paused)
                        {
                            Log.Info(Resources.New_Received_StoreMonitorSettings_Notification_0, new object[] { this.hostSettings.DisplayName });
                            this.Pause(hostControl);
                        }

                        this.lastResumeAttempt = DateTime.Now;
                        this.resumeAttempts = MaxResumeAttempts;
                        break;
                    // 130 and 131 pause and continue directly, not through the resume timer.
                    case 130:
                        Log.Info(Resources.New_Received_LockComputer_Notification_0, new object[] { this.hostSettings.DisplayName });
                        this.Pause(hostControl);
                        break;
                    case 131:
                        Log.Info(Resources.New_Received_UnlockComputer_Notification_0, new object[] { this.hostSettings.DisplayName });
                        this.Continue(hostControl);
                        break;
                    default:
                        Log.Warn(Resources.New_Unsupported_Notification_Received_0_By_1, new object[] { command, this.hostSettings.DisplayName });
                        break;
                }
            }
        }

        /// <summary>
        /// Shutdowns the service.
        /// </summary>
        /// <param name="hostControl">The host control.</param>
        public void Shutdown(HostControl hostControl)
        {
            Log.Info(Resources.New_Received_Shutdown_Notification_0, new object[] { this.hostSettings.DisplayName });
            this.Stop(hostControl);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // Setting disposed before releasing anything makes re-entry return at once and makes
            // the timer handlers and Continue and Pause see the service as gone.
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            // The timers are disposed first so they raise no new Elapsed callbacks while the
            // managers are released; the control host goes before the monitor manager it was built
            // with, and each field is nulled so the handlers' null checks skip it.
            if (this.availabilityTimer != null)
            {
                this.availabilityTimer.Dispose();
            }

            if (this.resumeTimer != null)
            {
                this.resumeTimer.Dispose();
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

            // The events manager is released last because OnMonitoringEvent, which the monitor
            // manager calls, writes through it.
            if (this.eventsManager != null)
            {
                this.eventsManager.Dispose();
                this.eventsManager = null;
            }
        }

        /// <summary>
        /// IO and access errors while deleting the marker are only logged, so a locked or read-only
        /// marker does not stop a start or a stop.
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
                    Log.Warn(ex, Resources.New_Could_Not_Delete_File_0, new object[] { PathHelper.TestModeFile });
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn(ex, Resources.New_Could_Not_Delete_File_0, new object[] { PathHelper.TestModeFile });
                }
            }
        }

        /// <summary>
        /// Cannot fail.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Check cannot fail.")]
        private static void VerifyStrongName()
        {
            // The boolean result is discarded here; Main is where a failed check ends the process.
            NativeMethods.CheckStrongNameValid();
        }

        private void OnAvailabilityTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The lock keeps a check from overlapping Stop, Pause or Continue; a disposed service
            // or a null manager, as in test mode before initialization, skips the check.
            lock (SyncRoot)
            {
                if (!disposed && this.monitorManager != null)
                {
                    this.monitorManager.CheckAvailability();
                }
            }
        }

        private void OnResumeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The counter is cleared whenever there is nothing left to resume, so a later pause
            // starts counting from zero.
            if (this.disposed)
            {
                this.resumeAttempts = 0;
                return;
            }

            if (!this.paused)
            {
                this.resumeAttempts = 0;
                return;
            }

            // Attempts are spaced at least ResumeCheckInterval after the last recorded attempt, so
            // a tick that comes too early is skipped.
            if (DateTime.Now < this.lastResumeAttempt.AddMilliseconds(ResumeCheckInterval))
            {
                return;
            }
            else if (this.resumeAttempts >= MaxResumeAttempts)
            {
                // After MaxResumeAttempts (6) counted attempts, each at least 3.5 s apart,
                // Continue is called anyway; the value passed to the log is 3000 ms converted to 3
                // seconds.
                Log.Warn((Resources.New_Tried_To_Resume_Operations_But_Could_Not + Environment.NewLine + Environment.NewLine + Resources.New_Waiting_0_1_Seconds_Performing_Shutdown), TimeSpan.FromMilliseconds(3000.0).TotalSeconds);
                this.Continue(null);
                return;
            }
            else if (ProcessChecker.IsAlreadyRunning(ProductInfo.ExeName, this.hostSettings.InstanceName, false))
            {
                // While the process checker reports another instance running, the attempt is
                // counted and resuming waits; attempts 1 to 6 take at least 21 s (6 × 3.5 s)
                // before the branch above calls Continue.
                this.lastResumeAttempt = DateTime.Now;
                this.resumeAttempts++;
                Log.Debug(Resources.New_Attempted_Resume_Because_Non_Responsive, new object[] { this.resumeAttempts });
                return;
            }
            else
            {
                // Otherwise only the first process with the service's executable name is
                // inspected; if it has not exited, the tick counts as an attempt, and a process
                // that is not responding is also logged as a warning.
                var processes = Process.GetProcessesByName(ProductInfo.ExeName);
                var process = processes.FirstOrDefault();
                try
                {
                    if (process != null)
                    {
                        if (!process.HasExited)
                        {
                            this.lastResumeAttempt = DateTime.Now;
                            this.resumeAttempts++;
                            Log.Debug(Resources.New_Process_Exists_ID_Equals_0_Attempt_1, new object[] { process.Id, this.resumeAttempts });
                            if (!process.Responding)
                            {
                                Log.Warn(Resources.New_Process_ID_0_Is_Not_Responding, new object[] { process.Id });
                            }

                            return;
                        }
                    }
                }
                finally
                {
                    // Every returned process object is disposed, including the ones not inspected,
                    // on both the early-return and fall-through paths.
                    foreach (var each in processes)
                    {
                        each.Dispose();
                    }
                }

                // With no live process found, resuming proceeds at once.
                Log.Warn(Resources.New_Could_Not_Verify_Service_0_Stopped_Continuing, new object[] { this.hostSettings.DisplayName });
                this.Continue(null);
            }
        }

        private void Initialize(bool startMonitors)
        {
            // The managers are created only while all three fields are null, so repeated calls
            // from Start, Pause and Continue build them once.
            if (this.eventsManager == null)
            {
                if (null == this.monitorManager && null == this.controlHost)
                {
                    // The events manager is created before the monitor manager because
                    // OnMonitoringEvent, which the monitor manager receives, writes through
                    // eventsManager; the control host is given the monitor manager and is started
                    // only after the monitors are loaded and the availability timer is running.
                    this.eventsManager = new EventsManager(this.pathHelper, LocalDatabaseType.LocalService);
                    this.monitorManager = new MonitorManager(this.pathHelper, this.ReloadMonitors, this.OnMonitoringEvent);
                    this.controlHost = new MonitoringControlHost(PathHelper.MonitoringControlServiceNamePrefix + this.hostSettings.InstanceName, this.monitorManager);
                    this.LoadMonitors(startMonitors);
                    this.availabilityTimer.Start();
                    this.controlHost.StartControlHost();
                }
            }
        }

        private void LoadMonitors(bool startMonitors)
        {
            // Does nothing while the service is disposed or paused, which is why Continue clears
            // paused before calling it.
            if (!this.disposed && !this.paused)
            {
                try
                {
                    // Monitoring events go to OnMonitoringEvent; the second handler logs monitor
                    // errors together with the plugin's name.
                    this.monitorManager.Load(this.OnMonitoringEvent, (sender, args) =>
                        {
                            Log.Error(args.Error, Resources.New_Monitoring_Event_Received_From_0, new object[] { EventsManager.TryGetPluginName(args.Plugin) });
                        });
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Only type-load failures are caught: each non-null loader exception is
                    // appended on its own line, and loading goes on with whatever monitors were
                    // loaded; other exceptions reach the caller.
                    Log.Error(ex, Resources.New_Could_Not_Load_0_Reason_1, new object[] { this.pathHelper.MonitoringSettingsFile, ex.LoaderExceptions.Aggregate(new System.Text.StringBuilder(), (sb, reason) => reason == null ? sb : sb.AppendLine(reason.ToString())).ToString() });
                }

                // The count is logged even after a type-load failure.
                Log.Info(Resources.New_Loaded_Monitor_Settings_0_From_File_1, new object[] { this.monitorManager.Monitors.ToList().Count, this.pathHelper.MonitoringSettingsFile });
                if (startMonitors)
                {
                    // Monitors start in parallel; a monitor whose StartMonitoring returns false is
                    // only logged, with a retry delay of AvailabilityCheckInterval / 1000 = 30
                    // seconds, the period of the availability timer.
                    Parallel.ForEach(this.monitorManager.Monitors, monitor =>
                    {
                        if (monitor.StartMonitoring())
                        {
                            Log.Info(Resources.New_Monitor_Started_0, new object[] { monitor.PathToMonitor });
                        }
                        else
                        {
                            Log.Warn(Resources.New_Failed_Starting_0_Retry_After_1_Seconds, new object[] { monitor.PathToMonitor, AvailabilityCheckInterval / 1000 });
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Handles uncaught exceptions that occur in the main domain.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Uses a fixed name when DisplayName is null; when IsTerminating is set, a second
            // error line notes that unhandled exceptions are fatal.
            Log.Error(UnhandledExceptionHelper.GetUnhandledExceptionObject(e.ExceptionObject), Resources.New_Unhandled_Exception_Catch_By_Domain_0, new object[] { this.hostSettings.DisplayName ?? "Directory Monitor" });
            if (e.IsTerminating)
            {
                Log.Error(Resources.New_Unhandled_Exceptions_Are_Fatal);
            }

            // Errors are reported to Exceptionless, together with the key-unlock result, except
            // when the helper yields a management exception whose ErrorCode is InvalidNamespace,
            // which is only logged.
            var managementException = UnhandledExceptionHelper.GetUnhandledTypeInitializationExceptionObject(e.ExceptionObject);
            if (managementException == null || managementException.ErrorCode != System.Management.ManagementStatus.InvalidNamespace)
            {
                ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile), string.Format(Resources.New_Unhandled_Exception_Catch_By_Domain_0 + " ({1})", this.hostSettings.DisplayName ?? "Directory Monitor", e.IsTerminating ? Resources.New_Unhandled_Exceptions_Are_Fatal : string.Empty), UnhandledExceptionHelper.GetUnhandledExceptionObject(e.ExceptionObject));
            }
        }

        /// <summary>
        /// Handles unobserved exceptions.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, Resources.New_Unhandled_Exception_Catch_By_Task_Scheduler_0, new object[] { this.hostSettings.DisplayName ?? "Directory Monitor" });
            // Marking the exception observed keeps the runtime's unobserved-exception policy from
            // escalating it, so only the log entry and the report remain.
            e.SetObserved();
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile), Resources.New_Unhandled_Exception_Catch_By_Task_Scheduler, e.Exception);
        }

        private void ReloadMonitors()
        {
            // Serves as the monitor manager's reload callback; monitors are started only while the
            // service is neither disposed nor paused.
            this.LoadMonitors(!this.disposed && !this.paused);
        }

        private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            // Only events that the accounting check accepts are handled; an accepted event is
            // cancelled when HandleUniqueEvent returns false and is saved either way.
            if (ExceptionlessHelper.Account(e, ExceptionlessHelper.Accounting.AccountForScheduleBased))
            {
                e.Cancel = !this.eventsManager.HandleUniqueEvent(e);
                this.eventsManager.Save(e);
            }
        }
    }
}
