using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.Utility;
using Timer = System.Timers.Timer;

namespace DirectoryMonitorService
{
    /// <summary>
    ///   Represents the Directory Monitor service.
    /// </summary>
    public sealed class ViewScope : Topshelf.ServiceControl, Topshelf.ServiceSuspend, Topshelf.ServiceShutdown, Topshelf.ServiceCustomCommand, IDisposable
    {
        private const int ActivationTimeout = 30000;
        private const int ActivationCheckDelay = 3500;
        private const byte MaxActivationAttempts = 6;
        private static readonly object syncRoot = new object();
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost;
        private readonly Topshelf.Runtime.HostSettings hostSettings;
        private readonly Timer heartbeatTimer;
        private readonly Timer resumeTimer;
        private DateTime lastActivity;
        private byte activationAttempts;
        private bool isPaused;
        private bool isDisposed;

        /// <summary>
        ///   Initializes a new instance of the <see cref="ViewScope" /> class.
        /// </summary>
        /// <param name="settings">The host settings.</param>
        public ViewScope(Topshelf.Runtime.HostSettings settings)
        {
            heartbeatTimer = new Timer(TimeSpan.FromSeconds(60).TotalMilliseconds);
            resumeTimer = new Timer(TimeSpan.FromSeconds(64).TotalMilliseconds);
            lastActivity = DateTime.Now;
            hostSettings = settings;

            AppDomain.CurrentDomain.UnhandledException += this.OnUnhandledException;
            TaskScheduler.UnobservedTaskException += this.OnUnobservedTaskException;

            pathHelper = new PathHelper(hostSettings.InstanceName);
            eventsManager = new EventsManager(pathHelper);
            monitorManager = new MonitorManager(pathHelper, this.ReloadPlugins, RegistryStream.names);
            controlHost = new MonitoringControlHost(string.Concat("DirectoryMonitorControl_", hostSettings.InstanceName), monitorManager);

            heartbeatTimer.Elapsed += this.OnHeartbeatElapsed;
            resumeTimer.Elapsed += this.OnResumeTimerElapsed;
        }

        /// <summary>
        ///   Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;

            if (controlHost != null)
            {
                controlHost.Dispose();
            }

            if (heartbeatTimer != null)
            {
                heartbeatTimer.Dispose();
            }

            if (resumeTimer != null)
            {
                resumeTimer.Dispose();
            }

            if (monitorManager != null)
            {
                monitorManager.Dispose();
            }

            if (eventsManager != null)
            {
                eventsManager.Dispose();
            }
        }

        /// <summary>
        ///   Handles Topshelf start.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        /// <returns></returns>
        public bool Start(Topshelf.HostControl hostControl)
        {
            var isTestMode = File.Exists(PathHelper.TestModeFile);
            DeleteTestModeFile();

            Log.Info("Starting Directory Monitor, instance {0}, using {1}", hostSettings.DisplayName, isTestMode ? "test mode" : string.Empty);

            if (!ActivityContext.FindConfig(PathHelper.UnlockKeysFile, 1))
            {
                return false;
            }

            var watch = Stopwatch.StartNew();

            try
            {
                if (!isTestMode)
                {
                    this.LoadPlugins(true);
                    heartbeatTimer.Start();
                }

                controlHost.StartControlHost();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "Directory Monitor startup failure; aborting!", hostSettings.DisplayName);
                throw;
            }

            Log.Info(
                "Directory Monitor started successfully, instance {0}, version {1}, {2}, running under {3}, using {4}, startup time {5}{6}",
                hostSettings.DisplayName,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? "64-bit" : "32-bit",
                Environment.OSVersion.VersionString,
                isTestMode ? "test mode" : string.Empty,
                watch.Elapsed.TotalSeconds,
                Environment.NewLine
            );

            DeleteTestModeFile();

            return true;
        }

        /// <summary>
        ///   Handles Topshelf stop.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        /// <returns></returns>
        public bool Stop(Topshelf.HostControl hostControl)
        {
            Log.Info("Stopping Directory Monitor, instance {0}", hostSettings.DisplayName);

            lock (syncRoot)
            {
                DeleteTestModeFile();

                try
                {
                    Dispose();
                }
                catch (Exception exception)
                {
                    Log.Fatal(exception, "Directory Monitor cannot be disposed; aborting!", hostSettings.DisplayName);
                    throw;
                }
            }

            Log.Info("Directory Monitor stopped succesfully, instance {0}", hostSettings.DisplayName);

            return true;
        }

        /// <summary>
        ///   Handles Topshelf continue.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        /// <returns></returns>
        public bool Continue(Topshelf.HostControl hostControl)
        {
            lock (syncRoot)
            {
                if (!isDisposed)
                {
                    resumeTimer.Stop();
                    activationAttempts = 0;

                    if (isPaused)
                    {
                        isPaused = false;
                        Log.Info("Continuing Directory Monitor service, instance {0}", hostSettings.DisplayName);

                        if (ActivityContext.FindConfig(PathHelper.UnlockKeysFile, 1))
                        {
                            try
                            {
                                this.LoadPlugins(true);

                                foreach (var monitor in monitorManager.Monitors)
                                {
                                    Log.Info("Starting monitoring within {0}", monitor.PathToMonitor);
                                    monitor.StartMonitoring();
                                }

                                heartbeatTimer.Start();
                            }
                            catch (Exception exception)
                            {
                                isPaused = true;
                                Log.Fatal(exception, "Plugins could not be started, instance {0}; reverting to previous state!", hostSettings.DisplayName);
                                throw;
                            }
                        }
                        else
                        {
                            if (hostControl != null)
                            {
                                hostControl.Stop();
                            }

                            isPaused = true;
                            return false;
                        }

                        Log.Info("Directory Monitor service continued, instance {0}", hostSettings.DisplayName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        ///   Handles Topshelf pause.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        /// <returns></returns>
        public bool Pause(Topshelf.HostControl hostControl)
        {
            lock (syncRoot)
            {
                if (!isDisposed && !isPaused)
                {
                    isPaused = true;
                    Log.Info("Pausing Directory Monitor service, instance {0}", hostSettings.DisplayName);

                    if (ActivityContext.FindConfig(PathHelper.UnlockKeysFile, 1))
                    {
                        try
                        {
                            heartbeatTimer.Stop();

                            foreach (var monitor in monitorManager.Monitors)
                            {
                                Log.Info("Stopping monitoring within {0}", monitor.PathToMonitor);
                                monitor.StopMonitoring();
                                monitor.Dispose();
                            }

                            EventLogUserDetection.Shutdown();
                        }
                        catch (Exception exception)
                        {
                            isPaused = false;
                            Log.Fatal(exception, "Plugins could not be disposed, instance {0}; reverting to previous state!", hostSettings.DisplayName);
                            throw;
                        }
                    }
                    else
                    {
                        if (hostControl != null)
                        {
                            hostControl.Stop();
                        }

                        isPaused = false;
                        return true;
                    }

                    resumeTimer.Start();
                    Log.Info("Directory Monitor service paused, instance {0}", hostSettings.DisplayName);
                }
            }

            return true;
        }

        /// <summary>
        ///   Handles Topshelf custom commands.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        /// <param name="command">The custom command.</param>
        public void CustomCommand(Topshelf.HostControl hostControl, int command)
        {
            if (!isDisposed)
            {
                switch (command)
                {
                    case 127:
                        break;

                    case 128:
                        if (!isPaused)
                        {
                            Log.Info("Directory Monitor service custom command: start, instance {0}", hostSettings.DisplayName);
                            this.Pause(hostControl);
                        }

                        lastActivity = DateTime.Now;
                        activationAttempts = 0;
                        break;

                    case 129:
                        Log.Info("Directory Monitor service custom command: pause, instance {0}", hostSettings.DisplayName);
                        this.Pause(hostControl);
                        break;

                    case 130:
                        Log.Info("Directory Monitor service custom command: continue, instance {0}", hostSettings.DisplayName);
                        this.Continue(hostControl);
                        break;

                    default:
                        Log.Warn("Directory Monitor service unknown custom command {0}, instance {1}", command, hostSettings.DisplayName);
                        break;
                }
            }
        }

        /// <summary>
        ///   Handles Topshelf shutdown.
        /// </summary>
        /// <param name="hostControl">The Topshelf host control.</param>
        public void Shutdown(Topshelf.HostControl hostControl)
        {
            Log.Info("Shutting down Directory Monitor, instance {0}", hostSettings.DisplayName);
            this.Stop(hostControl);
        }

        private static void DeleteTestModeFile()
        {
            if (!File.Exists(PathHelper.TestModeFile))
            {
                return;
            }

            try
            {
                File.Delete(PathHelper.TestModeFile);
            }
            catch (IOException exception)
            {
                Log.Warn(exception, "Test mode flag file could not be deleted...");
            }
            catch (UnauthorizedAccessException exception)
            {
                Log.Warn(exception, "Test mode flag file could not be deleted...");
            }
        }

        /// <summary>
        ///   Handles the Tick event of the Heartbeat control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs" /> instance containing the event data.</param>
        private void OnHeartbeatElapsed(object sender, ElapsedEventArgs e)
        {
            if (!isDisposed)
            {
                monitorManager.CheckAvailability();
            }
        }

        /// <summary>
        ///   Handles the Tick event of the Resume control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs" /> instance containing the event data.</param>
        private void OnResumeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!isDisposed && isPaused)
            {
                if (!Disk.FindConfig(lastActivity, DateTime.Now.AddMilliseconds(-ActivationCheckDelay)))
                {
                    return;
                }

                if (activationAttempts >= MaxActivationAttempts)
                {
                    Log.Warn("Desktop engine detected as waiting to start; app activation will be tried...", TimeSpan.FromMilliseconds(ActivationTimeout).TotalSeconds);
                    this.Continue(ActivatorHelper.names);
                    return;
                }

                if (ProcessChecker.IsAlreadyRunning("DirectoryMonitor", false))
                {
                    lastActivity = DateTime.Now;
                    activationAttempts++;
                    Log.Info("Desktop engine already starting; system should be ready shortly, attempt #{0}", activationAttempts);
                    return;
                }

                var processes = Process.GetProcessesByName("DirectoryMonitor");
                var process = processes.FirstOrDefault();
                try
                {
                    if (process != null && !process.HasExited)
                    {
                        lastActivity = DateTime.Now;
                        activationAttempts++;
                        Log.Info("Desktop engine {0} detected as ready; system is ready, attempt #{1}", process.Id, activationAttempts);
                        if (process.Responding)
                        {
                            return;
                        }

                        Log.Warn("Desktop engine detected as not responding...");
                        return;
                    }
                }
                finally
                {
                    foreach (var each in processes)
                    {
                        each.Dispose();
                    }
                }

                Log.Warn("Desktop engine closed normally, aborting!", hostSettings.DisplayName);
                this.Continue(ActivatorHelper.names);
                return;
            }

            activationAttempts = 0;
        }

        /// <summary>
        ///   Load and start plugin.
        /// </summary>
        /// <param name="start">if set to <c>true</c> the monitors are started after loading.</param>
        private void LoadPlugins(bool start)
        {
            if (!isDisposed)
            {
                try
                {
                    monitorManager.Load(this.OnMonitoring, OnPluginError);
                }
                catch (ReflectionTypeLoadException exception)
                {
                    var loaderExceptions = new System.Text.StringBuilder();
                    foreach (var item in exception.LoaderExceptions)
                    {
                        if (item != null)
                        {
                            loaderExceptions.AppendLine(item.ToString());
                        }
                    }

                    Log.Error(exception, "Failed to load the Directory Monitor plugin(s); please check the exceptions and resolve the issues. For a newly installed plugin, please check the plugin directory is in your app.config. Loader exceptions: {0}", loaderExceptions.ToString());
                }

                Log.Info("Loaded {0} Directory Monitor plugin(s), monitoring settings file exists = {1}", monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile);

                if (start)
                {
                    Parallel.ForEach(monitorManager.Monitors, StartMonitor);
                }
            }
        }

        /// <summary>
        ///   Handles unhandled exceptions.
        /// </summary>
        /// <param name="sender">The objects that raised event.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs" /> event argument.</param>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error(e.ExceptionObject as Exception, "Directory Monitor, unexpected unhandled exception has occurred");

            if (e.IsTerminating)
            {
                Log.Error("Directory Monitor, unhandled exception is terminating Directory Monitor");
            }

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), ActivityContext.FindConfig(PathHelper.UnlockKeysFile), string.Concat("Directory Monitor has encountered an error", e.IsTerminating ? " and is terminating!" : string.Empty), e.ExceptionObject as Exception);
        }

        /// <summary>
        ///   Handles unobserved exceptions.
        /// </summary>
        /// <param name="sender">The objects that raised event.</param>
        /// <param name="e">The <see cref="UnobservedTaskExceptionEventArgs" /> event argument.</param>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Directory Monitor, unexpected unobserved task exception has occurred");
            e.SetObserved();
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), ActivityContext.FindConfig(PathHelper.UnlockKeysFile), "Directory Monitor has encountered an unobserved task exception, please report this to support.", e.Exception);
        }

        /// <summary>
        ///   Reloads the plugins, starting them when the service is not paused.
        /// </summary>
        private void ReloadPlugins()
        {
            this.LoadPlugins(!isDisposed && !isPaused);
        }

        /// <summary>
        ///   Handles monitoring events raised by the plugins.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MonitoringEventArgs" /> instance containing the event data.</param>
        private void OnMonitoring(object sender, MonitoringEventArgs e)
        {
            e.Cancel = !eventsManager.Save(e);
        }

        /// <summary>
        ///   Handles errors raised by the plugins.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PluginErrorEventArgs" /> instance containing the event data.</param>
        private static void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, "Directory Monitor plugin has reported an error");
        }

        /// <summary>
        ///   Starts monitoring with the given monitor.
        /// </summary>
        /// <param name="monitor">The monitor to start.</param>
        private static void StartMonitor(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info("Started monitoring within {0}", monitor.PathToMonitor);
                return;
            }

            Log.Warn("Monitoring within {0} could not be started", monitor.PathToMonitor);
        }
    }
}
