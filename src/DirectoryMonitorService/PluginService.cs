/*
 * Hosts file-system monitors as a Topshelf service and keeps them paused or running according to
 * service commands and its own recovery checks. Start validates the unlock key file, loads
 * monitors through MonitorManager and attaches them, then opens a control endpoint named after the
 * instance. Pause stops and disposes every monitor and starts the auto-attach timer. That timer
 * resumes monitoring once the named service process is gone, has exited or has been seen too
 * often. The paused and disposed flags, the attach counters and a static lock are shared by the
 * service callbacks and both timer handlers.
 */
namespace DirectoryMonitorService
{
    #region Using

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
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

    using Topshelf;
    using Topshelf.Runtime;

    #endregion

    /// <inheritdoc />
    /// <summary>Plugin Service that monitors the file system.</summary>
    public sealed class PluginService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        /// <summary>
        /// A paused service re-checks the named process only when the last recorded attempt is at
        /// least this old (30 s).
        /// </summary>
        private const int AttachWindowMilliseconds = 30000;

        private const int RetryDelayMilliseconds = 3500;

        /// <summary>
        /// Number of deferrals CheckAggregatedAttach allows before it resumes monitoring
        /// unconditionally.
        /// </summary>
        private const byte MaxConsecutiveAttaches = 6;

        [NotNull]
        private readonly PathHelper pathHelper;

        [NotNull]
        private readonly MonitorManager monitorManager;

        [NotNull]
        private readonly EventsManager eventsManager;

        [NotNull]
        private readonly MonitoringControlHost controlHost;

        [NotNull]
        private readonly HostSettings hostSettings;

        [NotNull]
        private readonly Timer healthCheckerTimer;

        [NotNull]
        private readonly Timer autoAttachTimer;

        /// <summary>
        /// Set when a deferral is recorded and when ResetAll runs; compared with
        /// AttachWindowMilliseconds.
        /// </summary>
        private DateTime lastAttachAttempt;

        /// <summary>
        /// Counts deferrals while paused; Continue resets it, as do ResetAll and any timer tick
        /// that finds the service not paused or disposed.
        /// </summary>
        private byte consecutiveAttaches;

        /// <summary>
        /// Initialize does nothing while this is true, so Continue must clear it before reloading
        /// monitors.
        /// </summary>
        private bool paused;

        private bool disposed;

        /// <summary>
        /// Static, so all instances in the process share one lock; Pause, Continue and Stop take
        /// it, and Continue can be re-entered from inside Pause's callers because Monitor locks are
        /// reentrant.
        /// </summary>
        private static readonly object locker = new object();

        public PluginService([NotNull] HostSettings hostSettings)
        {
            // Health checks run every 7 minutes, but only after Start or Continue starts this
            // timer.
            this.healthCheckerTimer = new Timer(TimeSpan.FromMinutes(7).TotalMilliseconds);
            // Runs every 7.5 minutes, only while paused; Pause starts it and Continue stops it.
            this.autoAttachTimer = new Timer(TimeSpan.FromMinutes(7.5D).TotalMilliseconds);
            this.lastAttachAttempt = DateTime.Now;

            this.hostSettings = hostSettings;

            // Registered before anything else is built so that failures while constructing the
            // managers are still reported.
            AppDomain.CurrentDomain.UnhandledException += this.UnhandledException;
            TaskScheduler.UnobservedTaskException += this.UnobservedTaskException;

            this.pathHelper = new PathHelper(this.hostSettings.InstanceName);
            this.eventsManager = new EventsManager(this.pathHelper);
            // MonitorManager receives ReloadMonitors and Initialize as callbacks, so it can reload
            // or initialize monitors through this service.
            this.monitorManager = new MonitorManager(this.pathHelper, this.ReloadMonitors, this.Initialize);
            this.controlHost = new MonitoringControlHost(Resx.ControlEndpointPrefix + this.hostSettings.InstanceName, this.monitorManager);
            
            this.healthCheckerTimer.Elapsed += this.CheckManagerAvailability;
            this.autoAttachTimer.Elapsed += this.CheckAggregatedAttach;
        }

        #region ServiceControl

        public bool Start(HostControl hostControl)
        {
            // Read before the file is deleted, so the test-mode decision survives the cleanup
            // below.
            var testModeFileExists = File.Exists(PathHelper.TestModeFile);

            DeleteTestModeFile();

            Log.Info(Resx.ServiceStarting, this.hostSettings.DisplayName, testModeFileExists ? Resx.RunningInTestMode : string.Empty);

            // If the key file fails validation, nothing is started and false is returned to the
            // host.
            if (KeyFileManager.Validate(PathHelper.UnlockKeysFile, true))
            {
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    // In test mode no monitors are loaded and the health timer stays off, but the
                    // control host still starts.
                    if (!testModeFileExists)
                    {
                        this.Initialize(true);
                        this.healthCheckerTimer.Start();
                    }

                    this.controlHost.StartControlHost();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, Resx.StartError, this.hostSettings.DisplayName);
                    // Rethrown after logging so Topshelf sees the start as failed.
                    throw;
                }

                Log.Info(Resx.ServiceStarted,
                         this.hostSettings.DisplayName,
                         testModeFileExists ? Resx.RunningInTestMode : string.Empty,
                         stopwatch.Elapsed.TotalSeconds,
                         Assembly.GetEntryAssembly().GetName().Version.ToString(),
                         Environment.Is64BitProcess ? Resx.Arch64Bit : Resx.Arch32Bit,
                         Environment.OSVersion.VersionString,
                         Environment.NewLine);

                // Deleted a second time in case the file reappeared while starting.
                DeleteTestModeFile();

                return true;
            }

            return false;
        }

        public bool Stop(HostControl hostControl)
        {
            Log.Info(Resx.ServiceStopping, this.hostSettings.DisplayName);

            lock (locker)
            {
                DeleteTestModeFile();

                try
                {
                    // Dispose is idempotent, so a Stop reached again through Shutdown does nothing
                    // further.
                    this.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, Resx.DisposeError, this.hostSettings.DisplayName);
                    throw;
                }
            }

            Log.Info(Resx.ServiceStopped, this.hostSettings.DisplayName);

            return true;
        }

        #endregion

        #region ServiceSuspend

        public bool Continue(HostControl hostControl)
        {
            lock (locker)
            {
                if (!this.disposed)
                {
                    // The timer and counter are reset even when not paused, so a manual resume
                    // cancels any pending auto-attach.
                    this.autoAttachTimer.Stop();
                    this.consecutiveAttaches = 0;

                    if (this.paused)
                    {
                        // Cleared before Initialize, which would otherwise return at once because
                        // the service is still paused.
                        this.paused = false;

                        Log.Info(Resx.ResumeMonitoring, this.hostSettings.DisplayName);

                        if (KeyFileManager.Validate(PathHelper.UnlockKeysFile, true))
                        {
                            try
                            {
                                // Reload monitors without attaching them; they are started below.
                                this.Initialize(false);

                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info(Resx.ResumeMonitoringPath, monitor.PathToMonitor);
                                    // Monitors are started here rather than by Initialize(true),
                                    // so each resumed path is logged in sequence.
                                    monitor.StartMonitoring();
                                }

                                this.healthCheckerTimer.Start();
                            }
                            catch (Exception ex)
                            {
                                // Restores the paused state so a later Continue can retry the
                                // whole resume.
                                this.paused = true;
                                Log.Fatal(ex, Resx.ResumeError, this.hostSettings.DisplayName);
                                throw;
                            }
                        }
                        else
                        {
                            // An invalid key stops the host service; hostControl is null when
                            // called from the auto-attach timer.
                            hostControl?.Stop();
                            this.paused = false;
                            return false;
                        }

                        Log.Info(Resx.ResumedMonitoring, this.hostSettings.DisplayName);
                    }
                }
            }

            return true;
        }

        public bool Pause(HostControl hostControl)
        {
            lock (locker)
            {
                if (!this.disposed)
                {
                    if (!this.paused)
                    {
                        // Set before stopping monitors so timer handlers and Initialize already
                        // treat the service as paused.
                        this.paused = true;

                        Log.Info(Resx.PauseMonitoring, this.hostSettings.DisplayName);

                        if (KeyFileManager.Validate(PathHelper.UnlockKeysFile, true))
                        {
                            try
                            {
                                this.healthCheckerTimer.Stop();

                                foreach (var monitor in this.monitorManager.Monitors)
                                {
                                    Log.Info(Resx.PausedMonitoringPath, monitor.PathToMonitor);
                                    // Monitors are disposed after stopping; Continue reloads fresh
                                    // instances via Initialize.
                                    monitor.StopMonitoring(monitor.Disabled);
                                    monitor.Dispose();
                                }

                                EventLogUserDetection.Shutdown();
                            }
                            catch (Exception ex)
                            {
                                // Keeps the service marked paused even though only part of the
                                // monitors may have been stopped.
                                this.paused = true;
                                Log.Fatal(ex, Resx.PauseError, this.hostSettings.DisplayName);
                                throw;
                            }
                        }
                        else
                        {
                            hostControl?.Stop();
                            this.paused = false;
                            return false;
                        }

                        // Started only after a successful pause, so the auto-attach checks begin
                        // 7.5 minutes later.
                        this.autoAttachTimer.Start();

                        Log.Info(Resx.PausedMonitoring, this.hostSettings.DisplayName);
                    }
                }
            }

            return true;
        }

        #endregion

        #region ServiceCustomCommand

        public void CustomCommand(HostControl hostControl, int command)
        {
            // Commands arriving after disposal are ignored.
            if (!this.disposed)
            {
                switch (command)
                {
                    case (int)CustomServiceCommand.None:
                        break;
                    case (int)CustomServiceCommand.ResetAll:
                        if (!this.paused)
                        {
                            Log.Info(Resx.ResetAllFromManager, this.hostSettings.DisplayName);
                            this.Pause(hostControl);
                        }

                        // Reset after Pause so the auto-attach logic starts a fresh window and a
                        // zero deferral count.
                        this.lastAttachAttempt = DateTime.Now;
                        this.consecutiveAttaches = 0;
                        break;
                    case (int)CustomServiceCommand.ForcePause:
                        Log.Info(Resx.ForcePauseFromManager, this.hostSettings.DisplayName);
                        this.Pause(hostControl);
                        break;
                    case (int)CustomServiceCommand.ForceResume:
                        Log.Info(Resx.ForceResumeFromManager, this.hostSettings.DisplayName);
                        this.Continue(hostControl);
                        break;
                    default:
                        Log.Warn(Resx.UnknownServiceCommand, command, this.hostSettings.DisplayName);
                        break;
                }
            }
        }

        #endregion

        public void Shutdown(HostControl hostControl)
        {
            Log.Info(Resx.SystemShutdown, this.hostSettings.DisplayName);
            // A system shutdown is handled exactly like a service stop.
            this.Stop(hostControl);
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Set first so timer callbacks already in flight skip their work.
                this.disposed = true;

                this.controlHost?.Dispose();
                this.healthCheckerTimer?.Dispose();
                this.autoAttachTimer?.Dispose();
                this.monitorManager?.Dispose();
                this.eventsManager?.Dispose();
            }
        }

        #region Private Methods

        /// <summary>
        /// Failures to delete are logged as warnings and never stop start-up or shutdown.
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
                    Log.Warn(ex, Resx.CleanupError);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn(ex, Resx.CleanupError);
                }
            }
        }

        /// <summary>
        /// Elapsed handler for the 7-minute health timer.
        /// </summary>
        private void CheckManagerAvailability(Object source, ElapsedEventArgs e)
        {
            if (!this.disposed)
            {
                this.monitorManager.CheckAvailability();
            }
        }

        /// <summary>
        /// Decides, while paused, whether to resume monitoring: it defers while the named service
        /// process is reported running or is still alive, and resumes when none is found or the
        /// deferral limit is hit. Since ticks come every 7.5 minutes and the window is 30 s, each
        /// tick normally qualifies: six deferrals, then the seventh qualifying tick resumes.
        /// </summary>
        private void CheckAggregatedAttach(Object source, ElapsedEventArgs e)
        {
            if (!this.disposed)
            {
                if (this.paused)
                {
                    // Example: lastAttachAttempt at 10:00:00 and now 10:00:20 gives 10:00:20 minus
                    // 30 s = 09:59:50, which is earlier, so this tick is skipped.
                    if (this.lastAttachAttempt <= DateTime.Now.AddMilliseconds(-AttachWindowMilliseconds))
                    {
                        if (this.consecutiveAttaches >= MaxConsecutiveAttaches)
                        {
                            Log.Warn(Resx.FrequentAttachAttemptsStopped, TimeSpan.FromMinutes(5).TotalSeconds);
                            // Continue takes the lock itself and stops this timer.
                            this.Continue(null);
                            return;
                        }

                        // While the check reports the process running, the attempt is recorded and
                        // resuming is postponed.
                        if (ProcessChecker.IsAlreadyRunning(Resx.ServiceTechName, this.hostSettings.InstanceName, true))
                        {
                            this.lastAttachAttempt = DateTime.Now;
                            this.consecutiveAttaches++;
                            Log.Debug(Resx.ProcessRunningAttachDelayed, this.consecutiveAttaches);
                            return;
                        }

                        var runningProcesses = Process.GetProcessesByName(Resx.ServiceTechName);
                        var runningProcess = runningProcesses.FirstOrDefault();
                        try
                        {
                            if (runningProcess != null)
                            {
                                // A process that has already exited falls through to the resume
                                // path below.
                                if (!runningProcess.HasExited)
                                {
                                    this.lastAttachAttempt = DateTime.Now;
                                    this.consecutiveAttaches++;
                                    Log.Debug(Resx.UnableToVerifyResponsiveness, runningProcess.Id, this.consecutiveAttaches);

                                    // Either way the live process causes a deferral; an
                                    // unresponsive one is only logged more loudly.
                                    if (runningProcess.Responding)
                                    {
                                        return;
                                    }

                                    Log.Warn(Resx.ChildProcessIsTooBusyOrMayHaveUncaughtError);
                                    return;
                                }
                            }
                        }
                        finally
                        {
                            // Every Process returned is disposed, not only the one inspected.
                            foreach (var each in runningProcesses)
                            {
                                each.Dispose();
                            }
                        }

                        Log.Warn(Resx.ServiceDetectsAggregatedProblems, this.hostSettings.DisplayName);
                        this.Continue(null);
                        return;
                    }

                    return;
                }
            }

            // Reached only when disposed or not paused, so deferrals never carry over into a later
            // pause.
            this.consecutiveAttaches = 0;
        }

        /// <summary>
        /// Loads monitors from settings and optionally starts them all in parallel; does nothing
        /// when disposed or paused.
        /// </summary>
        private void Initialize(bool attachAfterInitialize)
        {
            if (!this.disposed)
            {
                if (!this.paused)
                {
                    StringBuilder errorMessage;

                    try
                    {
                        // Loading monitors does not start them.
                        this.monitorManager.Load(this.MonitorEventRaised, PluginErrorRaised);
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        errorMessage = new StringBuilder();

                        foreach (var exception in ex.LoaderExceptions)
                        {
                            if (exception != null)
                            {
                                errorMessage.AppendLine(exception.ToString());
                            }
                        }

                        Log.Error(ex, Resx.LoaderExceptions, errorMessage.ToString());
                    }

                    Log.Info(Resx.MonitorsLoaded, this.monitorManager.Monitors.Count(), this.pathHelper.MonitoringSettingsFile);

                    if (attachAfterInitialize)
                    {
                        // Monitors are started concurrently on thread-pool threads; each result is
                        // logged per path.
                        Parallel.ForEach(this.monitorManager.Monitors, AttachMonitorInParallel);
                    }
                }
            }
        }

        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case null is logged and
            // submitted.
            Log.Error(e.ExceptionObject as Exception, Resx.UnhandledAppDomainError);

            if (e.IsTerminating)
            {
                Log.Error(Resx.AppWillTerminate);
            }

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), KeyFileManager.ReadKey(PathHelper.UnlockKeysFile), string.Concat(Resx.UnhandledAppDomainError, e.IsTerminating ? $"{Environment.NewLine}{Resx.AppWillTerminate}" : string.Empty), e.ExceptionObject as Exception);
        }

        private void UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, Resx.UnobservedTaskException);
            // Marking the exception observed keeps the runtime's unobserved-task escalation from
            // applying to it.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), KeyFileManager.ReadKey(PathHelper.UnlockKeysFile), Resx.UnobservedTaskException, e.Exception);
        }

        private void ReloadMonitors()
        {
            // Callback given to MonitorManager; attaches reloaded monitors only while running and
            // not paused.
            this.Initialize(!this.disposed && !this.paused);
        }

        private void MonitorEventRaised(object sender, MonitoringEventArgs e)
        {
            // Only events whose rule finished are deduplicated and saved; Save runs whether or not
            // HandleUniqueEvent cancels the event.
            if (e.RuleFullyExecuted())
            {
                e.Cancel = this.eventsManager.HandleUniqueEvent(e);
                this.eventsManager.Save(e);
            }
        }

        private static void PluginErrorRaised(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, Resx.OthersFailedLoadError);
        }

        /// <summary>
        /// Runs inside Parallel.ForEach, so it must not touch shared service state.
        /// </summary>
        private static void AttachMonitorInParallel(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info(Resx.AttachingPath, monitor.PathToMonitor);
            }
            else
            {
                Log.Warn(Resx.AttachingPathFail, monitor.PathToMonitor, Resx.Unknown);
            }
        }
        #endregion
    }
}
