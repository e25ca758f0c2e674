/*
 * Runs the monitoring work as the Topshelf service object. The constructor builds the per-instance
 * PathHelper, EventsManager, MonitorManager and MonitoringControlHost. Start loads and starts the
 * monitors and the availability timer, Pause disposes the monitors and starts the watchdog timer,
 * and Continue reloads and restarts them. While paused, the watchdog polls for a running process
 * with the service's name and calls Continue once none is found or a retry limit is reached. The
 * paused, disposed, retryCount and lastCheck fields are shared by host calls and timer threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.Utility;
using Topshelf;
using Topshelf.Runtime;

namespace DirectoryMonitorService
{
    public sealed class PathStack : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        private const int PauseTimeoutMilliseconds = 30000;
        private const int CheckIntervalMilliseconds = 3500;
        private const byte MaxRetries = 6;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost;
        private readonly HostSettings settings;
        private readonly System.Timers.Timer availabilityTimer;
        private readonly System.Timers.Timer watchdogTimer;
        /// <summary>
        /// Time of the last watchdog process check; the watchdog measures its wait from it, and the
        /// pause custom command resets it.
        /// </summary>
        private DateTime lastCheck;
        /// <summary>
        /// Counts watchdog ticks that found the other process still running; compared against a
        /// limit that forces Continue, and reassigned by Continue, the pause command and any tick
        /// outside the paused state.
        /// </summary>
        private byte retryCount;
        /// <summary>
        /// Set by Pause before it stops the monitors and reassigned if that fails; LoadMonitors
        /// does no work while it is set.
        /// </summary>
        private bool paused;
        /// <summary>
        /// Assigned once in Dispose; Pause, Continue, CustomCommand, LoadMonitors, ReloadMonitors
        /// and both timer handlers check it before doing any work.
        /// </summary>
        private bool disposed;

        public PathStack(HostSettings hostSettings)
        {
            // The reload callback handed to MonitorManager is DriveType.fontList when that is set,
            // otherwise ReloadMonitors.
            Action reload = DriveType.fontList;
            // System.Timers.Timer raises Elapsed on thread-pool threads, so both handlers can run
            // alongside Start, Pause, Continue and Stop.
            availabilityTimer = new System.Timers.Timer(AddinSerializer.ad(440));
            watchdogTimer = new System.Timers.Timer(AddinSerializer.ad(448));
            lastCheck = DateTime.Now;
            settings = hostSettings;

            // Process-wide exception hooks; both handlers log the exception and submit it to
            // Exceptionless.
            AppDomain.CurrentDomain.UnhandledException += this.OnUnhandledException;
            TaskScheduler.UnobservedTaskException += this.OnUnobservedTaskException;

            // PathHelper is keyed by the Topshelf instance name, and EventsManager and
            // MonitorManager share it.
            pathHelper = new PathHelper(settings.InstanceName);
            eventsManager = new EventsManager(pathHelper);
            if (reload == null)
                reload = new Action(ReloadMonitors);
            monitorManager = new MonitorManager(pathHelper, reload, DriveType.fontList);
            // The control host's name is formatted by DatabaseSet.DeployForm from a LineQueue
            // string and the instance name.
            controlHost = new MonitoringControlHost(DatabaseSet.DeployForm(LineQueue.DeployForm(3509), settings.InstanceName), monitorManager);

            availabilityTimer.Elapsed += this.OnAvailabilityTimerElapsed;
            watchdogTimer.Elapsed += this.OnWatchdogTimerElapsed;
        }

        /// <summary>
        /// Static, so every PathStack in the process shares this lock; it serializes Stop, Pause
        /// and Continue, including the calls made from timer threads.
        /// </summary>
        private static readonly object syncRoot = new object();

        public bool Start(HostControl hostControl)
        {
            // Test mode is signalled by the presence of TestModeFile, which is deleted at once so
            // it applies to this start only. In test mode no monitors load, the availability timer
            // stays off, and only the control host starts.
            var testMode = File.Exists(PathHelper.TestModeFile);
            DeleteTestModeFile();

            Log.Info(LineQueue.DeployForm(1), new object[] { settings.DisplayName, testMode ? LineQueue.DeployForm(58) : string.Empty });

            // Startup proceeds only when LineSite.DeployForm accepts UnlockKeysFile; otherwise
            // nothing is started and the value derived from AddinSerializer.DeployForm(64) goes
            // back to Topshelf.
            if (LineSite.DeployForm(PathHelper.UnlockKeysFile, AddinSerializer.DeployForm(12)))
            {
                // Times monitor loading and control host startup for the completion log entry.
                var sw = Stopwatch.StartNew();

                try
                {
                    if (!testMode)
                    {
                        this.LoadMonitors(AddinSerializer.DeployForm(16) != 0);
                        availabilityTimer.Start();
                    }

                    controlHost.StartControlHost();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, LineQueue.DeployForm(83), new object[] { settings.DisplayName });
                    // Rethrown so Topshelf treats the start as failed.
                    throw;
                }

                Log.Info(LineQueue.DeployForm(144), new object[]
                {
                    settings.DisplayName,
                    testMode ? LineQueue.DeployForm(58) : string.Empty,
                    sw.Elapsed.TotalSeconds,
                    Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    Environment.Is64BitProcess ? LineQueue.DeployForm(297) : LineQueue.DeployForm(290),
                    Environment.OSVersion.VersionString,
                    Environment.NewLine
                });

                DeleteTestModeFile();
                return AddinSerializer.DeployForm(60) != 0;
            }

            return AddinSerializer.DeployForm(64) != 0;
        }

        public bool Stop(HostControl hostControl)
        {
            Log.Info(LineQueue.DeployForm(304), new object[] { settings.DisplayName });

            // Holding syncRoot keeps disposal from interleaving with a Pause or Continue started
            // by a custom command or by the watchdog.
            lock (syncRoot)
            {
                DeleteTestModeFile();

                try
                {
                    // Once Dispose assigns the disposed flag, later timer ticks, custom commands,
                    // Pause and Continue skip their work.
                    Dispose();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, LineQueue.DeployForm(355), new object[] { settings.DisplayName });
                    throw;
                }
            }

            Log.Info(LineQueue.DeployForm(414), new object[] { settings.DisplayName });
            return AddinSerializer.DeployForm(96) != 0;
        }

        /// <summary>
        /// Resumes after Pause. It stops the watchdog and resets the retry count, and only when
        /// paused does it rebuild and start the monitors and the availability timer. When already
        /// disposed it does nothing but return.
        /// </summary>
        public bool Continue(HostControl hostControl)
        {
            lock (syncRoot)
            {
                if (!disposed)
                {
                    watchdogTimer.Stop();
                    retryCount = (byte)AddinSerializer.DeployForm(104);

                    if (paused)
                    {
                        // The flag must be reassigned before the LoadMonitors call below, because
                        // LoadMonitors skips all work while paused is set.
                        paused = AddinSerializer.DeployForm(108) != 0;

                        Log.Info(LineQueue.DeployForm(485), new object[] { settings.DisplayName });

                        if (LineSite.DeployForm(PathHelper.UnlockKeysFile, AddinSerializer.DeployForm(120)))
                        {
                            try
                            {
                                // Whatever LoadMonitors loads is then started by the loop below,
                                // one monitor at a time, with each path logged.
                                this.LoadMonitors(AddinSerializer.DeployForm(124) != 0);

                                foreach (var monitor in monitorManager.Monitors)
                                {
                                    Log.Info(LineQueue.DeployForm(540),
                                             new object[] {monitor.PathToMonitor});
                                    monitor.StartMonitoring();
                                }

                                availabilityTimer.Start();
                            }
                            catch (Exception ex)
                            {
                                // On failure the flag is reassigned and the exception is rethrown,
                                // so the host sees the resume fail.
                                paused = AddinSerializer.DeployForm(136) != 0;
                                Log.Fatal(ex, LineQueue.DeployForm(625),
                                          new object[] {settings.DisplayName});
                                throw;
                            }

                            Log.Info(LineQueue.DeployForm(692), new object[] {settings.DisplayName});
                        }
                        else
                        {
                            // The null check covers the watchdog, which passes
                            // StreamStack.fontList instead of the HostControl Topshelf supplies.
                            if (hostControl != null)
                                hostControl.Stop();
                            paused = AddinSerializer.DeployForm(148) != 0;
                            return AddinSerializer.DeployForm(152) != 0;
                        }
                    }
                }

                return AddinSerializer.DeployForm(164) != 0;
            }
        }

        /// <summary>
        /// Suspends work under syncRoot. It stops the availability timer, stops and disposes every
        /// monitor, shuts down EventLogUserDetection and starts the watchdog. Because the monitors
        /// are disposed rather than kept, Continue goes through LoadMonitors before anything
        /// monitors again.
        /// </summary>
        public bool Pause(HostControl hostControl)
        {
            lock (syncRoot)
            {
                if (!disposed)
                {
                    if (!paused)
                    {
                        paused = AddinSerializer.DeployForm(172) != 0;
                        Log.Info(LineQueue.DeployForm(785), new object[] {settings.DisplayName});

                        if (LineSite.DeployForm(PathHelper.UnlockKeysFile, AddinSerializer.DeployForm(184)))
                        {
                            try
                            {
                                availabilityTimer.Stop();

                                foreach (var monitor in monitorManager.Monitors)
                                {
                                    Log.Info(LineQueue.DeployForm(834),
                                             new object[] {monitor.PathToMonitor});
                                    // Each monitor is stopped with its own Disabled value before
                                    // it is disposed.
                                    monitor.StopMonitoring(monitor.Disabled);
                                    monitor.Dispose();
                                }

                                EventLogUserDetection.Shutdown();
                            }
                            catch (Exception ex)
                            {
                                paused = AddinSerializer.DeployForm(196) != 0;
                                Log.Fatal(ex, LineQueue.DeployForm(919),
                                          new object[] {settings.DisplayName});
                                throw;
                            }

                            // The watchdog starts only after a successful pause; when the pause
                            // throws, it stays off.
                            watchdogTimer.Start();
                            Log.Info(LineQueue.DeployForm(980), new object[] {settings.DisplayName});
                        }
                        else
                        {
                            // As in Continue, a rejected LineSite check stops the whole service
                            // through the host control when one is present.
                            if (hostControl != null)
                                hostControl.Stop();
                            paused = AddinSerializer.DeployForm(208) != 0;
                            return AddinSerializer.DeployForm(212) != 0;
                        }
                    }
                }

                return AddinSerializer.DeployForm(224) != 0;
            }
        }

        /// <summary>
        /// Maps custom command codes, offset by AddinSerializer.DeployForm(228), onto pause and
        /// continue. Relative code 0 does nothing; 1 pauses if needed and restarts the watchdog's
        /// wait and retry count; 2 pauses; 3 continues; any other code logs a warning. With offset
        /// b, command b + 3 resumes. This method takes no lock, but Pause and Continue lock inside.
        /// </summary>
        public void CustomCommand(HostControl hostControl, int command)
        {
            if (!disposed)
            {
                switch (command - AddinSerializer.DeployForm(228))
                {
                    case 0:
                        break;
                    case 1:
                        if (!paused)
                        {
                            Log.Info(LineQueue.DeployForm(1057), new object[] {settings.DisplayName});
                            this.Pause(hostControl);
                        }

                        // Resetting lastCheck and retryCount makes the watchdog wait a full delay
                        // and count its retries again from the start.
                        lastCheck = DateTime.Now;
                        retryCount = (byte)AddinSerializer.DeployForm(240);
                        break;
                    case 2:
                        Log.Info(LineQueue.DeployForm(1215), new object[] {settings.DisplayName});
                        this.Pause(hostControl);
                        break;
                    case 3:
                        Log.Info(LineQueue.DeployForm(1290), new object[] {settings.DisplayName});
                        this.Continue(hostControl);
                        break;
                    default:
                        Log.Warn(LineQueue.DeployForm(1371),
                                 new object[] {command, settings.DisplayName});
                        break;
                }
            }
        }

        public void Shutdown(HostControl hostControl)
        {
            Log.Info(LineQueue.DeployForm(1460), new object[] {settings.DisplayName});
            // Shutdown has the same effect as Stop, including disposal under syncRoot.
            this.Stop(hostControl);
        }

        /// <summary>
        /// The disposed flag is assigned before any member is released, so timer handlers that
        /// check it stop using those members. Stop calls this under syncRoot, and this method takes
        /// no lock itself.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = AddinSerializer.DeployForm(280) != 0;

                if (controlHost != null)
                    controlHost.Dispose();

                if (availabilityTimer != null)
                    availabilityTimer.Dispose();

                if (watchdogTimer != null)
                    watchdogTimer.Dispose();

                if (monitorManager != null)
                    monitorManager.Dispose();

                if (eventsManager != null)
                    eventsManager.Dispose();
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are caught and logged as warnings, so a
        /// locked or protected file does not abort start or stop; other exceptions propagate.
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
                    Log.Warn(ex, LineQueue.DeployForm(1517), new object[0]);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn(ex, LineQueue.DeployForm(1517), new object[0]);
                }
            }
        }

        /// <summary>
        /// Ticks only between Start or Continue and the next Pause, which start and stop this
        /// timer.
        /// </summary>
        private void OnAvailabilityTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!disposed)
                monitorManager.CheckAvailability();
        }

        /// <summary>
        /// While paused, the handler waits until XmlFileAttribute.DeployForm accepts lastCheck
        /// against a shifted current time, then decides whether to resume. It resumes once
        /// retryCount reaches the limit, or once no process with the service's name is found
        /// running. When one is found, it records the time, raises retryCount and waits for a later
        /// tick.
        /// </summary>
        private void OnWatchdogTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!disposed)
            {
                if (paused)
                {
                    if (!XmlFileAttribute.DeployForm(lastCheck, DateTime.Now.AddMilliseconds(AddinSerializer.ad(292))))
                        return;

                    if (retryCount >= AddinSerializer.DeployForm(300))
                    {
                        Log.Warn(LineQueue.DeployForm(1598),
                                 new object[] {TimeSpan.FromMilliseconds(AddinSerializer.ad(312)).TotalSeconds});

                        this.Continue(StreamStack.fontList);
                        return;
                    }

                    // ProcessChecker is asked first; when it reports another instance running, the
                    // tick counts as a retry.
                    if (
                        ProcessChecker.IsAlreadyRunning(LineQueue.DeployForm(1784), settings.InstanceName,
                                                        AddinSerializer.DeployForm(320) != 0))
                    {
                        lastCheck = DateTime.Now;
                        retryCount = (byte)(retryCount + AddinSerializer.DeployForm(324));
                        Log.Debug(LineQueue.DeployForm(1817), new object[] {retryCount});
                        return;
                    }

                    // Only the first process with the service's name is inspected. Every returned
                    // Process is disposed in the finally block, including on the early returns.
                    var processes = Process.GetProcessesByName(LineQueue.DeployForm(1784));
                    var p = processes.FirstOrDefault();

                    try
                    {
                        if (p != null)
                        {
                            if (!p.HasExited)
                            {
                                lastCheck = DateTime.Now;
                                retryCount = (byte)(retryCount + AddinSerializer.DeployForm(336));
                                Log.Debug(LineQueue.DeployForm(2003), new object[] {p.Id, retryCount});

                                // An unresponsive process still counts as running: the retry is
                                // recorded, and a warning is logged as well.
                                if (p.Responding)
                                    return;

                                Log.Warn(LineQueue.DeployForm(2191));
                                return;
                            }
                        }
                    }
                    finally
                    {
                        foreach (var each in processes)
                        {
                            each.Dispose();
                        }
                    }

                    // No live process with that name remains, so the service resumes.
                    Log.Warn(LineQueue.DeployForm(2403), new object[] {settings.DisplayName});
                    this.Continue(StreamStack.fontList);
                    return;
                }
            }

            // Reached only when disposed or not paused, so a tick outside the paused state
            // reassigns the retry count.
            retryCount = (byte)AddinSerializer.DeployForm(360);
        }

        /// <summary>
        /// Loads monitors through MonitorManager, using ActionProvider.fontList when set or
        /// OnMonitoringEvent as the event handler and OnPluginError for plugin failures. It then
        /// logs the count and, when asked, starts every monitor in parallel. It does nothing when
        /// disposed or paused. A ReflectionTypeLoadException is logged with its loader exceptions,
        /// and the method still logs and starts whatever monitors exist. Other exceptions reach
        /// Start or Continue, which log them as fatal and rethrow.
        /// </summary>
        private void LoadMonitors(bool startMonitoring)
        {
            var handler = ActionProvider.fontList;

            if (!disposed)
            {
                if (!paused)
                {
                    try
                    {
                        if (handler == null)
                            handler = new EventHandler<MonitoringEventArgs>(this.OnMonitoringEvent);

                        monitorManager.Load(handler, OnPluginError);
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        var sb = new StringBuilder();
                        var loaderExceptions = ex.LoaderExceptions;
                        var index = AddinSerializer.DeployForm(364);

                        // The loop bound comes from PaneToken.DeployForm over the array;
                        // LoaderExceptions entries can be null, and those are skipped.
                        while (index < (int)PaneToken.DeployForm(loaderExceptions))
                        {
                            var loaderException = loaderExceptions[index];
                            if (loaderException != null)
                                sb.AppendLine(loaderException.ToString());
                            index += AddinSerializer.DeployForm(368);
                        }

                        Log.Error(ex,
                                  LineQueue.DeployForm(2647),
                                  new object[] {sb.ToString()});
                    }

                    Log.Info(LineQueue.DeployForm(2706),
                             new object[]
                             {
                                 monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile
                             });

                    if (startMonitoring)
                    {
                        // Parallel.ForEach blocks until every StartMonitor call returns; an
                        // exception thrown by one of them surfaces as an AggregateException.
                        Parallel.ForEach(monitorManager.Monitors, StartMonitor);
                    }
                }
            }
        }

        /// <summary>
        /// Logs the exception, adds a second entry when the runtime is terminating, and submits it
        /// to Exceptionless with the version and the LineSite value. It cannot keep a terminating
        /// process alive.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error(AspectSerializer.DeployForm(e.ExceptionObject), LineQueue.DeployForm(2809),
                      new object[0]);

            if (e.IsTerminating)
                Log.Error(LineQueue.DeployForm(2890));

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                            LineSite.DeployForm(PathHelper.UnlockKeysFile),
                                            DatabaseSet.DeployForm(
                                                LineQueue.DeployForm(2957),
                                                e.IsTerminating ? LineQueue.DeployForm(3014) : string.Empty),
                                            AspectSerializer.DeployForm(e.ExceptionObject));
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, LineQueue.DeployForm(3031),
                      new object[0]);
            // Marking the exception observed keeps the runtime's unobserved-task policy from
            // escalating it to process termination.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                            LineSite.DeployForm(PathHelper.UnlockKeysFile),
                                            LineQueue.DeployForm(3124),
                                            e.Exception);
        }

        /// <summary>
        /// MonitorManager runs this callback to reload monitors. The start flag depends on paused
        /// while the object is live, and LoadMonitors itself does nothing when disposed or paused.
        /// </summary>
        private void ReloadMonitors()
        {
            bool startMonitoring;

            if (!disposed)
                startMonitoring = (paused ? 1 : 0) == AddinSerializer.DeployForm(400);
            else
                startMonitoring = AddinSerializer.DeployForm(404) != 0;

            this.LoadMonitors(startMonitoring);
        }

        private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            // Only events accepted by ViewConverter.DeployForm with ActivatorQueue.fontList are
            // handled. Cancel is derived from the HandleUniqueEvent result, and the event is saved
            // whether or not it is cancelled.
            if (ViewConverter.DeployForm(e, ActivatorQueue.fontList))
            {
                e.Cancel = (eventsManager.HandleUniqueEvent(e) ? 1 : 0) == AddinSerializer.DeployForm(408);
                eventsManager.Save(e);
            }
        }

        private static void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            // Plugin errors are only logged here; nothing is rethrown.
            Log.Error(e.Error, LineQueue.DeployForm(3183),
                      new object[0]);
        }

        private static void StartMonitor(FileSystemMonitor monitor)
        {
            // Runs on Parallel.ForEach worker threads. A false result from StartMonitoring is
            // logged as a warning with the path and does not stop the other monitors.
            if (monitor.StartMonitoring())
            {
                Log.Info(LineQueue.DeployForm(3252),
                         new object[] {monitor.PathToMonitor});
            }
            else
            {
                Log.Warn(LineQueue.DeployForm(3345),
                         new object[] {monitor.PathToMonitor, AddinSerializer.DeployForm(436)});
            }
        }
    }
}
