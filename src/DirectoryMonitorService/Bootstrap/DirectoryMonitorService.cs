using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.Core.Plugin.Contracts;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.Utility;

using Topshelf;
using Topshelf.Runtime;

namespace DirectoryMonitor.Bootstrap
{
    /// <summary>
    /// The main class for the Windows Service.
    /// </summary>
    public sealed class DirectoryMonitorService : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable
    {
        #region Constants

        #region Other Constants

        /// <summary>
        /// Determines over what period of time the heartbeat checks will run.
        /// </summary>
        private const int MAXIMUM_TIMER_INTERVAL = 30000;

        /// <summary>
        /// Used to determine the interval for the heartbeat.
        /// </summary>
        private const int TIMER_MULTIPLIER = 3500;

        /// <summary>
        /// The number of checks the heartbeat will do to determine if the processing is unresponsive.
        /// </summary>
        private const byte HEARTBEAT_NUM_OF_CHECKS = 6;

        #endregion

        #region Messages

        #region Informational

        private const string INFO_MSG_ABOUT_TO_CONTINUE = "About to continue {0}";

        private const string INFO_MSG_ABOUT_TO_PAUSE = "About to pause {0}";

        private const string INFO_MSG_ABOUT_TO_START = "About to start DirectoryMonitorService {0}{1}";

        private const string INFO_MSG_ABOUT_TO_STOP = "About to stop DirectoryMonitorService {0}";

        private const string INFO_MSG_HEARTBEAT_DETECTED_MONIT_CYCLE_HUNG =
            "Heartbeat detected that monitor cycle hung after {0} seconds";

        private const string INFO_MSG_HEARTBEAT_DETECTED_PROC_NOT_RESP =
            "Heartbeat detected that process {0} is not responding, currently heartbeat checks = {1}";

        private const string INFO_MSG_HEARTBEAT_UNABLE_TO_FIND_PROCESS =
            "Heartbeat can't find the {0} process";

        private const string INFO_MSG_ON_SHUTDOWN = "Windows is currently shutting down";

        #endregion

        #region Errors or Exceptions

        private const string ERR_MSG_COULD_NOT_DELETE_PAUSE_RESUME_FILE = 
            "Could not delete pause/resume file";

        private const string ERR_MSG_ON_SHUTDOWN =
            "The service is being shutdown without having been stopped first;  files and folders have NOT been properly unsubscribed";

        private const string ERR_MSG_ON_UNHANDLED_EXCEPTION = "OnUnhandledException";

        private const string ERR_MSG_START_FAILED = "Start failed for {0}";

        private const string ERR_MSG_STOP_FAILED = "Stop failed for {0}";

        #endregion

        #endregion

        #endregion

        #region Variables

        private static readonly object SyncRoot = new object(); // guards the state transitions of the service and the heartbeat check

        private readonly HostSettings _hostSettings; // the Topshelf.Runtime.HostSettings object
        private readonly Timer _adminHeartbeatTimer; // checks the heartbeat of the admin mechanism
        private readonly Timer _serviceHeartBeatTimer; // checks the heartbeat of the service
        private readonly Timer _startContinueTimer; // checks how long the service has been paused

        private PathHelper _configurationPathHelper; // the configured path helping to determine how to manager File Drop
        private MonitorManager _monitorManager; // the dependency injection mechanism
        private EventsManager _eventsManager; // the binary invoker
        private MonitoringControlHost _monitoringControlHost; // the design-time admin service
        private string _processName; // the normalized instance name of this service
        private DateTime _lastProcessStartTime; // the last time the processed began that didn't exit, used for heartbeat determinations
        private byte _numOfSlowStarts; // the number of times the processor was detected to have been running slow and unresponsive
        private bool _isPaused; // set while the service is paused
        private bool _disposed; // deterministic for dispose

        #endregion

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="hostSettings">The instance of Topshelf.Runtime.HostSettings.</param>
        public DirectoryMonitorService(HostSettings hostSettings)
        {
            // the timer intervals for these two heartbeat timers are staggered as the admin timer's purpose is to check
            // on the service timer's processing which isn't checked at the same time as the service timer's to avoid
            // the overlap processing between the two which can cause false positives and unnecessary file system calls,
            // look ups and processing
            _adminHeartbeatTimer = new Timer(
                new Random().Next(
                    Constants.DEFAULT_TIMER_INTERVAL_MULTIPLICAND_VAL / 2, (int) Constants.TIMER_ADMIN_HEARTBEAT_INTERVAL) *
                Constants.TIMER_HEARTBEAT_INTERVAL_BREAKDOWN);
            _serviceHeartBeatTimer = new Timer(
                ((Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL * 2) + 1) *
                ((Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL * 2) + 11));
            _startContinueTimer = new Timer(
                (Constants.TIMER_HEARTBEAT_INTERVAL_BREAKDOWN + 4) *
                (Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL + 7));

            _lastProcessStartTime = DateTime.Now;

            _hostSettings = hostSettings;

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            _serviceHeartBeatTimer.AutoReset = false;
            _serviceHeartBeatTimer.Elapsed += OnHeartBeatTimerElapsed;
            _startContinueTimer.Elapsed += StartContinueTimerElapsed;
            _adminHeartbeatTimer.Elapsed += OnAdminHeartbeatTimerElapsed;
        }

        #region Public Methods

        /// <summary>
        /// Called when the Windows Service has been started.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            // normalize the separators in the instance name
            _processName = _hostSettings.
                InstanceName.
                Replace(Constants.STR_HYPHEN_SYMBOL + Constants.STR_HYPHEN_SYMBOL, Constants.STR_HYPHEN_SYMBOL).
                Replace(Constants.STR_UNDERSCORE_SYMBOL, Constants.STR_HYPHEN_SYMBOL);

            // before we get started with anything, we calculate whether we're starting a new process upon
            // Windows Service Start or whether we're merely waking up this service due to Paused being issued
            // by a caller after having at one time been Running

            var pauseResumeFileExisted = File.Exists(PathHelper.GetPauseResumeFileName());

            // always do this
            DeletePauseResumeFileIfExists();

            Logger.Information(
                INFO_MSG_ABOUT_TO_START,
                _hostSettings.DisplayName,
                pauseResumeFileExisted ? Constants.ACTION_MSG_PAUSE_RESUME_CONTEXT : string.Empty);

            // determine the path we're supposed to monitor
            _configurationPathHelper =
                new PathHelper(_processName);

            RegistryHelper.SetEulaAcceptance(_configurationPathHelper.ApplicationPath);

            // only start when the configuration is valid
            if (ConfigurationHelper.IsValid(ConfigurationHelper.GetConfiguration(), Constants.CONFIGURATION_VALIDATION_LEVEL))
            {
                var s = Stopwatch.StartNew();

                try
                {
                    if (!pauseResumeFileExisted)
                        SetPathMonitoring(true);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, ERR_MSG_START_FAILED, _hostSettings.DisplayName);

                    throw;
                }

                Logger.Information(
                    Constants.INFO_MSG_INIT_COMPLETED,
                    _hostSettings.DisplayName,
                    pauseResumeFileExisted ? Constants.ACTION_MSG_PAUSE_RESUME_CONTEXT : string.Empty,
                    Math.Round(s.Elapsed.TotalSeconds, 2),
                    Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    Environment.Is64BitProcess ? Constants.BITNESS_64_BIT : Constants.BITNESS_32_BIT,
                    Environment.MachineName,
                    Environment.OSVersion.VersionString,
                    Environment.NewLine);

                DeletePauseResumeFileIfExists();

                // return true so the TopShelf knows not to use the default TopShelf processing
                return true;
            }

            Logger.Fatal(Constants.ERR_MSG_APP_CONFIG_FILE_SETTING_INVALID);

            // return true so the TopShelf knows not to use the default TopShelf processing as we're not going to let
            // the service run due to invalid configuration
            return true;
        }

        /// <summary>
        /// Called when the Windows Service is being stopped.
        /// </summary>
        public bool Stop(HostControl hostControl)
        {
            Logger.Information(INFO_MSG_ABOUT_TO_STOP, _hostSettings.DisplayName);

            lock (SyncRoot)
            {
                DeletePauseResumeFileIfExists();

                try
                {
                    Dispose();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, ERR_MSG_STOP_FAILED, _hostSettings.DisplayName);

                    throw;
                }
            }

            Logger.Information(Constants.INFO_MSG_HOST_STOPPED, _hostSettings.DisplayName);

            return true;
        }

        /// <summary>
        /// Called to continue processing after the Windows Service has been paused.
        /// </summary>
        public bool Continue(HostControl hostControl)
        {
            lock (SyncRoot)
            {
                if (!_disposed)
                {
                    SetPathMonitoring(true);

                    // stop the timer we have going during pause
                    _startContinueTimer.Stop();

                    _numOfSlowStarts = 0;

                    if (_isPaused)
                    {
                        _isPaused = false;

                        Logger.Information(INFO_MSG_ABOUT_TO_CONTINUE, _hostSettings.DisplayName);

                        RegistryHelper.SetEulaAcceptance(_configurationPathHelper.ApplicationPath);

                        if (ConfigurationHelper.IsValid(ConfigurationHelper.GetConfiguration(), Constants.CONFIGURATION_VALIDATION_LEVEL))
                        {
                            try
                            {
                                if (null != _monitorManager)
                                {
                                    CheckAndStartProcessing(true);

                                    foreach (var monitoringPluginSystem in _monitorManager.MonitoringPluginModules)
                                        monitoringPluginSystem.Resume();

                                    // wake-up the monitors that were paused
                                    foreach (var fileSystemMonitor in _monitorManager.FileSystemMonitors)
                                    {
                                        Logger.Information(
                                            Constants.INFO_MSG_WAKING_UP,
                                            fileSystemMonitor.GetMonitoringNameForDisplay());

                                        fileSystemMonitor.
                                            Resume();
                                    }
                                }

                                _serviceHeartBeatTimer.Start();
                            }
                            catch (Exception ex)
                            {
                                _isPaused = true;

                                ExceptionHandler.Log(ex, Constants.ERR_MSG_CONTINUE_FAILED, _hostSettings.DisplayName);

                                throw;
                            }

                            Logger.Information(Constants.INFO_MSG_HOST_CONTINUED, _hostSettings.DisplayName);
                        }
                        else
                        {
                            if (null != hostControl)
                                hostControl.Stop();

                            _isPaused = true;

                            return true;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Called to pause processing when the Windows Service is in the middle of process.
        /// </summary>
        public bool Pause(HostControl hostControl)
        {
            lock (SyncRoot)
            {
                if (!_disposed)
                    SetPathMonitoring(false);

                if (!_disposed && !_isPaused)
                {
                    _isPaused = true;

                    Logger.Information(INFO_MSG_ABOUT_TO_PAUSE, _hostSettings.DisplayName);

                    if (ConfigurationHelper.IsValid(ConfigurationHelper.GetConfiguration(), Constants.CONFIGURATION_VALIDATION_LEVEL))
                    {
                        try
                        {
                            _serviceHeartBeatTimer.Stop();

                            if (null != _monitorManager)
                            {
                                foreach (var fileSystemMonitor in _monitorManager.FileSystemMonitors)
                                {
                                    Logger.Information(
                                        Constants.INFO_MSG_ABOUT_TO_PAUSE_FORMAT,
                                        fileSystemMonitor.GetMonitoringNameForDisplay());

                                    fileSystemMonitor.Stop(fileSystemMonitor.Monitoring);
                                    fileSystemMonitor.Monitoring = false;
                                }
                            }

                            Logger.Flush();

                            foreach (var monitoringPluginSystem in
                                _monitorManager.MonitoringPluginModules)
                            {
                                monitoringPluginSystem.Pause();
                            }
                        }
                        catch (Exception ex)
                        {
                            _isPaused = false;

                            ExceptionHandler.Log(ex, Constants.ERR_MSG_PAUSE_FAILED, _hostSettings.DisplayName);

                            throw;
                        }

                        _startContinueTimer.Start();

                        Logger.Information(Constants.INFO_MSG_HOST_PAUSED, _hostSettings.DisplayName);
                    }
                    else
                    {
                        if (null != hostControl)
                            hostControl.Stop();

                        _isPaused = false;

                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Called when the service control manager has a custom command to be sent to the service.
        /// </summary>
        /// <param name="hostControl"></param>
        /// <param name="command"></param>
        public void CustomCommand(HostControl hostControl, int command)
        {
            if (!_disposed)
            {
                switch (command)
                {
                    case Constants.COMMAND_HEARTBEAT_DISTRIBUTED_HEARTBEAT_CHECK:
                        break;

                    case Constants.COMMAND_HEARTBEAT_CONTINUE_SPECIFIC_EXITING_PROCESS:
                        // pause when not already paused and restart the heartbeat counting
                        if (!_isPaused)
                        {
                            Logger.Information(Constants.INFO_MSG_COMMAND_PAUSE_FOR_HEARTBEAT, _hostSettings.DisplayName);

                            Pause(hostControl);
                        }
                        _lastProcessStartTime = DateTime.Now;
                        _numOfSlowStarts = 0;

                        break;

                    case Constants.COMMAND_PAUSE_SERVICE:
                        Logger.Information(Constants.INFO_MSG_COMMAND_PAUSE, _hostSettings.DisplayName);

                        Pause(hostControl);

                        break;

                    case Constants.COMMAND_CONTINUE_SERVICE:
                        Logger.Information(Constants.INFO_MSG_COMMAND_CONTINUE, _hostSettings.DisplayName);

                        Continue(hostControl);

                        break;

                    default:
                        Logger.Error(Constants.ERR_MSG_UNSUPPORTED_COMMAND, command, _hostSettings.DisplayName);

                        break;
                }
            }
        }

        /// <summary>
        /// Called when Windows is shutting down, if the ServiceShutdown is implmented by the service.
        /// </summary>
        public void Shutdown(HostControl hostControl)
        {
            Logger.Information(INFO_MSG_ON_SHUTDOWN, _hostSettings.DisplayName);

            Stop(hostControl);
        }

        /// <summary>
        /// Disposes of any managed and unmanaged resources.
        /// </summary>
        [SuppressMessage("FxCopRules:MethodsShouldNotBeTooComplex", "Rule:SMethodsShouldNotBeTooComplex", Justification = "Parent class has multiple unmanaged types")]
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // stop any running threads
                if (null != _serviceHeartBeatTimer) _serviceHeartBeatTimer.Dispose();
                if(null!=_startContinueTimer)_startContinueTimer.Dispose();

                if (null != _adminHeartbeatTimer) _adminHeartbeatTimer.Dispose();

                if (null != _monitoringControlHost)
                {
                    _monitoringControlHost.Close();
                    _monitoringControlHost = null;
                }

                if (null != _monitorManager)
                {
                    _monitorManager.Dispose();
                    _monitorManager = null;
                }

                if (null != _eventsManager)
                {
                    _eventsManager.Dispose();
                    _eventsManager = null;
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Ensures we don't leave any Pause or Resume files around as could lead to
        /// kind of awkward State behaviors.
        /// </summary>
        private static void DeletePauseResumeFileIfExists()
        {
            if (File.Exists(PathHelper.GetPauseResumeFileName()))
            {
                try
                {
                    File.Delete(PathHelper.GetPauseResumeFileName());
                }
                catch (IOException ioEx)
                {
                    ExceptionHandler.HandleNonTerminatingExceptions(ioEx, ERR_MSG_COULD_NOT_DELETE_PAUSE_RESUME_FILE);
                }
                catch (UnauthorizedAccessException unauthEx)
                {
                    ExceptionHandler.HandleNonTerminatingExceptions(unauthEx, ERR_MSG_COULD_NOT_DELETE_PAUSE_RESUME_FILE);
                }
            }
        }

        /// <summary>
        /// Runs the admin heartbeat check in the background and logs it when it fails.
        /// </summary>
        private static void CheckAdminHeartbeat()
        {
            Task.Factory.StartNew(
                () =>
                {
                    if (!WinTrustHelper.IsTrustProviderAvailable())
                    {
                        Logger.Error(Constants.ERR_MSG_ADMIN_HEARTBEAT_FAILED);
                        Environment.Exit(Constants.RET_CD_TERMINATING);
                    }
                }).
                ContinueWith(
                    task => ExceptionHandler.Log(ExceptionHandler.GetDetails(task.Exception)),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Checks the monitors and restarts the service heartbeat timer afterwards.
        /// </summary>
        private void OnHeartBeatTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (SyncRoot)
            {
                if (!_disposed)
                {
                    if (null != _monitorManager)
                    {
                        try
                        {
                            _monitorManager.CheckMonitors();
                        }
                        finally
                        {
                            // the timer doesn't reset itself, so it's started again once the check is done
                            if (!_disposed)
                                _serviceHeartBeatTimer.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Periodically checks whether the service has been paused for too long and
        /// continues it when the related process has gone or the checks ran out.
        /// </summary>
        private void StartContinueTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_disposed)
            {
                if (_isPaused)
                {
                    // nothing to do until the pause has lasted longer than the check interval
                    if (!(_lastProcessStartTime < DateTime.Now.AddMilliseconds(-MAXIMUM_TIMER_INTERVAL)))
                        return;

                    // if we have exceeded our maximum number of heartbeat detections, continue the service
                    if (_numOfSlowStarts >= HEARTBEAT_NUM_OF_CHECKS)
                    {
                        Logger.Error(
                            INFO_MSG_HEARTBEAT_DETECTED_MONIT_CYCLE_HUNG,
                            TimeSpan.FromMilliseconds(MAXIMUM_TIMER_INTERVAL * HEARTBEAT_NUM_OF_CHECKS).TotalSeconds);

                        Continue(null);

                        return;
                    }

                    if (ProcessHelper.IsProcessRunning(Constants.PROCESS_NAME_MONITORED, _processName, true))
                    {
                        _lastProcessStartTime = DateTime.Now;
                        _numOfSlowStarts++;

                        Logger.Warning(Constants.INFO_MSG_HEARTBEAT_PROCESSING_IN_PROGRESS, _numOfSlowStarts);

                        return;
                    }

                    // get the process and determine if it's running
                    var processes = Process.GetProcessesByName(Constants.PROCESS_NAME_MONITORED);
                    var p = processes.FirstOrDefault();

                    try
                    {
                        if (null != p)
                        {
                            if (!p.HasExited)
                            {
                                _lastProcessStartTime = DateTime.Now;
                                _numOfSlowStarts++;

                                Logger.Warning(
                                    INFO_MSG_HEARTBEAT_DETECTED_PROC_NOT_RESP,
                                    p.Id,
                                    _numOfSlowStarts);

                                if (p.Responding)
                                    return;

                                Logger.Warning(Constants.INFO_MSG_HEARTBEAT_PROCESS_NOT_RESPONDING);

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

                    Logger.Error(
                        INFO_MSG_HEARTBEAT_UNABLE_TO_FIND_PROCESS,
                        _hostSettings.DisplayName);

                    Continue(null);

                    return;
                }
            }

            _numOfSlowStarts = 0;
        }

        /// <summary>
        /// Sets various monitoring processes for the path, including
        /// the file system monitor, plug-ins and the admin service.
        /// </summary>
        /// <param name="monitorNow">
        /// True if file system monitoring should start 
        /// immediately;  false otherwise.
        /// </param>
        private void SetPathMonitoring(bool monitorNow)
        {
            if (null == _eventsManager)
            {
                if (null == _monitorManager && null == _monitoringControlHost)
                {
                    // create the event overrider that allows for plug-ins to be loaded that
                    // perform subsequent processing upon file system object creation
                    _eventsManager =
                        new EventsManager(_configurationPathHelper);

                    _monitorManager = new MonitorManager(
                        _configurationPathHelper,
                        OnPluginsChanged,
                        null);

                    _monitoringControlHost = new MonitoringControlHost(
                        string.Format(Constants.ADDRESS_INITIAL_FORMAT_DEBUG, _processName),
                        _monitorManager);

                    CheckAndStartProcessing(monitorNow);

                    _serviceHeartBeatTimer.Start();
                    _adminHeartbeatTimer.Start();

                    _monitoringControlHost.Open();
                }
            }
        }

        /// <summary>
        /// Checks and starts processing of the monitors.
        /// </summary>
        private void CheckAndStartProcessing(bool monitorNow)
        {
            if (!_disposed)
            {
                if (!_isPaused)
                {
                    try
                    {
                        _monitorManager.Initialize(
                            OnMonitoringEventRaised,
                            (sender, e) => ExceptionHandler.Handle(e.Exception, Constants.ACTION_MSG_OVERRIDE_CONTEXT));
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        var loaderMessages = new StringBuilder();

                        foreach (var loaderException in ex.LoaderExceptions)
                        {
                            if (null != loaderException)
                                loaderMessages.AppendLine(loaderException.ToString());
                        }

                        ExceptionHandler.Handle(ex, Constants.ERR_MSG_PLUGIN_LOAD_FAILED, loaderMessages.ToString());
                    }

                    Logger.Information(
                        Constants.INFO_MSG_MONITORING_INITIALIZED,
                        _monitorManager.FileSystemMonitors.Count(),
                        _configurationPathHelper.TargetPath);

                    if (monitorNow)
                    {
                        Parallel.ForEach(
                            _monitorManager.FileSystemMonitors,
                            fileSystemMonitor =>
                            {
                                if (fileSystemMonitor.Resume())
                                {
                                    Logger.Information(
                                        Constants.INFO_MSG_MONITORING_STARTED,
                                        fileSystemMonitor.GetMonitoringNameForDisplay());

                                    return;
                                }

                                Logger.Error(
                                    Constants.ERR_MSG_MONITORING_NOT_STARTED,
                                    fileSystemMonitor.GetMonitoringNameForDisplay(),
                                    Constants.ERR_CD_MONITOR_START_FAILED);
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Called when the plug-ins have changed.
        /// </summary>
        private void OnPluginsChanged()
        {
            CheckAndStartProcessing(!_disposed && !_isPaused);
        }

        /// <summary>
        /// Called when a monitored file system object has changed.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event args.</param>
        private void OnMonitoringEventRaised(object sender, MonitoringEventArgs e)
        {
            if (e != null)
            {
                e.Cancel = !_eventsManager.CanInvoke(e);

                _eventsManager.Invoke(e);
            }
        }

        #endregion

        #region Event Handlers

        private void OnUnhandledException(Object sender, UnhandledExceptionEventArgs eventArgs)
        {
            ExceptionHandler.Handle(eventArgs.ExceptionObject as Exception, ERR_MSG_ON_UNHANDLED_EXCEPTION);

            if (eventArgs.IsTerminating)
            {
                Logger.Fatal(ERR_MSG_ON_SHUTDOWN);
            }
        }

        private void OnUnobservedTaskException(Object sender, UnobservedTaskExceptionEventArgs eventArgs)
        {
            ExceptionHandler.Handle(eventArgs.Exception, Constants.ERR_MSG_ON_UNOBSERVED_TASK_EXCEPTION);
            eventArgs.SetObserved();
        }

        private void OnAdminHeartbeatTimerElapsed(object sender, ElapsedEventArgs eventArgs)
        {
            if (!_disposed)
            {
                _adminHeartbeatTimer.Interval = new Random().Next(
                    (Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL + 1) *
                    (Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL + 24), Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL * 13) *
                                                      (Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL + 1) *
                                                      (Constants.DEFAULT_TIMER_INTERVAL_MULTIPLIER_VAL + 24);

                CheckAdminHeartbeat();
            }
        }

        #endregion
    }
}
