/*
 * Implements the Topshelf service object: Start checks for a license file and a signing
 * certificate that is not self-signed, then HandleStart builds the events manager, monitor manager
 * and control host, loads the configuration and starts monitoring. Pause stops and disposes the
 * monitors, pauses the plugins and starts a retry timer; its ticks watch for a process with the
 * product's name and eventually call Continue, which reloads the configuration and restarts
 * monitoring. Stop, Pause, Continue and the availability tick serialize on one static lock around
 * the shared m_paused and disposed flags. Once disposed, Pause, Continue, custom commands and both
 * timer handlers do nothing.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics;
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

using Timer = System.Timers.Timer;

namespace SyroNor.SharePoint.Extensions.DirectoryMonitor.Monitor.Service
{
  /// <summary>
  ///   The class implements the Windows service. The class begins a thread upon service start.
  /// </summary>
  public sealed class HostEntryThread
    : Topshelf.ServiceControl,
      Topshelf.ServiceSuspend,
      Topshelf.ServiceShutdown,
      Topshelf.ServiceCustomCommand,
      IDisposable
  {
    /// <summary>
    /// Window after m_PauseStartTime before a retry tick acts: 30000 ms is 30 s.
    /// </summary>
    private const int MAX_PAUSE_MILLISECONDS = 30000;
    /// <summary>
    /// Retry timer period in milliseconds (3.5 s); the availability timer uses ten times this,
    /// 35000 ms or 35 s.
    /// </summary>
    private const int POLLING_INTERVAL = 3500;
    /// <summary>
    /// When m_timesPausing reaches 6, the next due retry tick calls Continue instead of counting
    /// another attempt.
    /// </summary>
    private const byte MAX_GRACEFUL_SHUTDOWN_ATTEMPTS = 6;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on thread-pool threads, so its handler takes
    /// ObjectSynchronizeLock before touching the monitor manager.
    /// </summary>
    private readonly Timer m_AvailabilityTimer = new Timer(POLLING_INTERVAL*10);
    private readonly Topshelf.Runtime.HostSettings m_HostSettings;
    private readonly Timer m_RetryGracefulShutdownTimer = new Timer(POLLING_INTERVAL);

    /// <summary>
    /// Static, so it is shared by every instance of this class, not just this one.
    /// </summary>
    private static readonly Object ObjectSynchronizeLock = new Object();
    private PathHelper m_PathHelper;
    /// <summary>
    /// Reset by custom command 129 and by each counted retry, not by Pause itself, so after a plain
    /// Pause the 30 s window may already have passed.
    /// </summary>
    private DateTime m_PauseStartTime = DateTime.Now;
    private MonitorManager m_TheMonitorManager;
    private EventsManager m_UniqueEventsHandlingObj;
    private MonitoringControlHost m_theMonitoringCommunicationHost;
    /// <summary>
    /// Retry attempts counted by the retry tick; cleared by Continue, by custom command 129 and
    /// whenever a tick finds the service not paused.
    /// </summary>
    private byte m_timesPausing;
    private Boolean m_paused;
    private Boolean disposed;

    /// <summary>
    ///   Initializes a new instance of the <see cref="HostEntryThread" /> class.
    /// </summary>
    /// <param name="hostSettings">The host settings.</param>
    public HostEntryThread(Topshelf.Runtime.HostSettings hostSettings)
    {
      m_HostSettings = hostSettings;
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
      TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
      m_AvailabilityTimer.Elapsed += OnTimedEvent_AvailabilityCheck;
      m_RetryGracefulShutdownTimer.Elapsed += OnTimedEvent_GracefulShutdown;
    }

    #region ServiceControl Members

    #region Start and Stop Handling

    public Boolean Start(Topshelf.HostControl hostControl)
    {
      // Read before HandleTestMode deletes the flag file, so the value survives the deletion and
      // steers the rest of Start.
      Boolean is_test_mode = File.Exists(PathHelper.TestModeFile);
      HandleTestMode();

      Log.Info("Service '{0}' is beginning startup. Test Mode = {1}", m_HostSettings.DisplayName,
               is_test_mode ? "Enabled" : string.Empty);

      m_PathHelper = new PathHelper(m_HostSettings.InstanceName);
      ProxyConfig.Load(m_PathHelper.ProxySettingsFile);

      // Without the license file nothing is built and Start returns false, reporting the start as
      // unsuccessful to the host.
      if (IdentityHelper.SecureLicenseExists(PathHelper.UnlockKeysFile))
      {
        Stopwatch stopwatch = Stopwatch.StartNew();

        // Reads the Authenticode signing certificate of the file named by
        // ExceptionlessHelper.CertificateFile in the executing assembly's directory.
        Mono.Security.X509.X509Certificate certificate =
          new Mono.Security.Authenticode.AuthenticodeDeformatter(Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            ExceptionlessHelper.CertificateFile)).
            SigningCertificate;

        // A missing or self-signed certificate ends the process; ProcessQueue runs first so the
        // usage event is sent before Environment.Exit.
        if (certificate == null || certificate.IsSelfSigned)
        {
          ExceptionlessClient.Default.CreateFeatureUsage("Invalid license file")
                             .SetUserIdentity(IdentityHelper.GetSecureLicenseUserName(PathHelper.UnlockKeysFile),
                                              IdentityHelper.GetCurrentUserName()).Submit();
          ExceptionlessClient.Default.ProcessQueue();
          Environment.Exit(42);
        }

        try
        {
          // In test mode HandleStart is skipped, so no monitors or control host exist, yet Start
          // still returns true.
          if (!is_test_mode)
          {
            HandleStart(isStarting: true);
          }
        }
        catch (Exception exc)
        {
          Log.Fatal(exc, "Service '{0}' startup FAILED!", m_HostSettings.DisplayName);
          throw;
        }

        // Argument {4} receives the bitness and {5} the OS string; elapsed seconds are rounded to
        // two places, e.g. 1.237 s logs as 1.24.
        Log.Info(
          "The Service '{0}' startup {1}" + Environment.NewLine +
          "-- {4}-Bit Service Initializing Completed in {2:0.00} seconds --" + Environment.NewLine +
          "Version: {3}" + Environment.NewLine + "OS: {5}",
          m_HostSettings.DisplayName,
          is_test_mode ? "diagnostic testing " : string.Empty,
          Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
          Assembly.GetEntryAssembly().GetName().Version.ToString(),
          Environment.Is64BitProcess ? "x64" : "x86",
          Environment.OSVersion.VersionString, Environment.NewLine
          );

        HandleTestMode();

        return true;
      }

      return false;
    }

    public Boolean Stop(Topshelf.HostControl hostControl)
    {
      Log.Info("Service '{0}' is beginning shutdown...", m_HostSettings.DisplayName);

      // Taking the lock keeps Dispose from interleaving with Pause, Continue or an availability
      // tick.
      lock (ObjectSynchronizeLock)
      {
        HandleTestMode();

        try
        {
          // After this, disposed is true and every later Pause, Continue, custom command or timer
          // tick does nothing.
          Dispose();
        }
        catch (Exception exc)
        {
          Log.Fatal(exc, "Service '{0}' shutdown FAILED.", m_HostSettings.DisplayName);
          throw;
        }
      }

      Log.Info("The Service '{0}' shutdown completed.", m_HostSettings.DisplayName);

      return true;
    }

    #endregion

    #region Pause and Continue Handling

    public Boolean Continue(Topshelf.HostControl hostControl)
    {
      lock (ObjectSynchronizeLock)
      {
        if (!disposed)
        {
          // Builds the managers only when none exist yet, as after a test-mode Start.
          HandleStart();
          m_RetryGracefulShutdownTimer.Stop();
          m_timesPausing = 0;
          // Only a paused service reloads; when not paused, Continue just returns true.
          if (m_paused)
          {
            m_paused = false;
            Log.Info("Service '{0}', attempting to RESUME...", m_HostSettings.DisplayName);

            //IMPORTANT: This has to be done again in case of we changes to the plugin list.
            ProxyConfig.Load(m_PathHelper.ProxySettingsFile);

            if (IdentityHelper.SecureLicenseExists(PathHelper.UnlockKeysFile))
            {
              try
              {
                if (m_TheMonitorManager != null)
                {
                  // m_paused is already false here so the load is not skipped; passing false keeps
                  // it from starting monitors, which the loop below starts instead.
                  LoadMonitorConfig(false);

                  foreach (var plugin in m_TheMonitorManager.SystemPlugins)
                    plugin.ResumeProcessing();

                  foreach (var monitor in m_TheMonitorManager.Monitors)
                  {
                    Log.Info("Service monitoring folder {0}...", monitor.PathToMonitor);
                    monitor.StartMonitoring();
                  }
                }

                m_AvailabilityTimer.Start();
              }
              catch (Exception exc)
              {
                // Restores the paused flag so a later Continue tries the resume again; the
                // exception still reaches the caller.
                m_paused = true;
                Log.Fatal(exc, "Service '{0}' RESUME MONITORING FAILED!", m_HostSettings.DisplayName);
                throw;
              }
            }
            else
            {
              // hostControl is null when the retry tick calls Continue, so then the service only
              // stays paused and false is returned.
              if (hostControl != null)
              {
                hostControl.Stop();
              }

              m_paused = true;
              return false;
            }

            Log.Info("Service '{0}' has RESUMED MONITORING", m_HostSettings.DisplayName);
          }
        }
      }
      return true;
    }

    public Boolean Pause(Topshelf.HostControl hostControl)
    {
      lock (ObjectSynchronizeLock)
      {
        if (!disposed)
        {
          if (!disposed)
            HandleStart();
          // Setting m_paused before the work makes a repeated Pause a no-op until Continue clears
          // it.
          if (!disposed && !m_paused)
          {
            m_paused = true;
            Log.Info("Service '{0}', attempting to PAUSE...", m_HostSettings.DisplayName);

            if (IdentityHelper.SecureLicenseExists(PathHelper.UnlockKeysFile))
            {
              try
              {
                m_AvailabilityTimer.Stop();

                if (m_TheMonitorManager != null)
                {
                  foreach (var monitor in m_TheMonitorManager.Monitors)
                  {
                    Log.Info("Service no longer monitoring folder {0}...", monitor.PathToMonitor);
                    // Each monitor is stopped and disposed; Continue calls LoadMonitorConfig
                    // before starting the monitors again.
                    monitor.StopMonitoring(monitor.Disabled);
                    monitor.Dispose();
                  }
                }

                EventLogUserDetection.Shutdown();

                foreach (var plugin in m_TheMonitorManager.SystemPlugins)
                  plugin.PauseProcessing();
              }
              catch (Exception exc)
              {
                m_paused = false;
                Log.Fatal(exc, "Service '{0}' PAUSE MONITORING FAILED!", m_HostSettings.DisplayName);
                throw;
              }
            }
            else
            {
              if (hostControl != null)
              {
                hostControl.Stop();
              }

              m_paused = false;
              return false;
            }

            // The retry timer runs only after a successful pause; its ticks drive
            // OnTimedEvent_GracefulShutdown.
            m_RetryGracefulShutdownTimer.Start();
            Log.Info("Service '{0}' is PAUSED", m_HostSettings.DisplayName);
          }
        }
      }

      return true;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "command-128",
                                  Justification = "Not sure how to overcome this warning.")]
    public void CustomCommand(Topshelf.HostControl hostControl, Int32 command)
    {
      if (!disposed)
      {
        // Service custom commands start at 128, so subtracting 128 maps 128 to a no-op, 129 to
        // pause with a fresh pause window, 130 to Pause and 131 to Continue; e.g. 131 - 128 = 3.
        // Any other value only logs a warning.
        switch (command - 128)
        {
          case 0:
            break;
          case 1:
            {
              if (!m_paused)
              {
                Log.Info("Service '{0}' received the custom pause command - it is now pausing...", m_HostSettings.DisplayName);
                Pause(hostControl);
              }
              // Runs even when already paused, restarting the 30 s window and the attempt count.
              m_PauseStartTime = DateTime.Now;
              m_timesPausing = 0;
            }
            break;
          case 2:
            Log.Info("Service '{0} received the custom STOP command.", m_HostSettings.DisplayName);
            // The STOP command pauses rather than stops, and unlike 129 it leaves m_PauseStartTime
            // unchanged.
            Pause(hostControl);
            break;
          case 3:
            Log.Info("Service '{0}' received the custom CONTINUE command.", m_HostSettings.DisplayName);
            Continue(hostControl);
            break;

          default:
            Log.Warn("Service command {0} received and ignored for '{1}'.", command, m_HostSettings.DisplayName);
            break;
        }
      }
    }

    #endregion

    public void Shutdown(Topshelf.HostControl hostControl)
    {
      Log.Info("Service '{0}' received the shutdown message.", m_HostSettings.DisplayName);

      // Topshelf calls this on system shutdown because HostEntry enables it; it runs the same path
      // as Stop.
      Stop(hostControl);
    }

    #endregion

    #region Dispose Members / Clean Up

    public void Dispose()
    {
      if (!disposed)
      {
        // Set first so a repeated call, and handlers that check the flag, do nothing further.
        disposed = true;
        if (m_AvailabilityTimer != null) 
          m_AvailabilityTimer.Dispose();
        if (m_RetryGracefulShutdownTimer != null) 
          m_RetryGracefulShutdownTimer.Dispose();
        if (m_theMonitoringCommunicationHost != null)
        {
          m_theMonitoringCommunicationHost.Dispose();
          m_theMonitoringCommunicationHost = null;
        }
        if (m_TheMonitorManager != null)
        {
          m_TheMonitorManager.Dispose();
          m_TheMonitorManager = null;
        }
        if (m_UniqueEventsHandlingObj != null)
        {
          m_UniqueEventsHandlingObj.Dispose();
          m_UniqueEventsHandlingObj = null;
        }
      }
    }

    #endregion

    #region Service Handling

    private static void HandleTestMode()
    {
      //Clear-out the flag file if it is found in test mode this is the first thing that has to occur so that
      //the service doesn't get started every time if there was an an exception in diagnostic testing mode.
      if (File.Exists(PathHelper.TestModeFile))
      {
        // IO and access errors are only logged so Start and Stop continue even when the flag file
        // stays.
        try
        {
          File.Delete(PathHelper.TestModeFile);
        }
        catch (IOException io_exc)
        {
          Log.Warn(io_exc, "Test flag file exists but could not be deleted.");
        }
        catch (UnauthorizedAccessException ua_exc)
        {
          Log.Warn(ua_exc, "Test flag file exists but could not be deleted.");
        }
      }
    }

    private void OnTimedEvent_AvailabilityCheck(Object sender, ElapsedEventArgs e)
    {
      // The monitor manager is null before HandleStart and after Dispose, hence the checks under
      // the lock.
      lock (ObjectSynchronizeLock)
      {
        if (!disposed)
        {
          if (m_TheMonitorManager != null)
          {
            m_TheMonitorManager.CheckAvailability();
          }
        }
      }
    }

    /// <summary>
    ///   When paused this will attempt to pause. This is a hack because sometimes the .NET framework doesn't catch a
    ///   shutdown - this will continually issue a shutdown once every several seconds if it is in a paused state and is
    ///   supposed to shutdown -- it will keep trying for several minutes and then resume. This is not a great solution
    ///   and does nothing to figure out the underlying source of the problem.
    /// </summary>
    private void OnTimedEvent_GracefulShutdown(Object sender = null, ElapsedEventArgs e = null)
    {
      // Not under the lock; it reads flags the locked methods set. Trace: paused at T, nothing
      // happens until T+30 s; each counted retry resets m_PauseStartTime, so retries land near
      // T+30, T+60 … T+180 s, and the first due tick after T+210 s, with the count at 6, calls
      // Continue.
      if (!disposed)
      {
        if (m_paused)
        {
          if ((m_PauseStartTime + TimeSpan.FromMilliseconds(MAX_PAUSE_MILLISECONDS)) <= DateTime.Now)
          {
            if (m_timesPausing >= MAX_GRACEFUL_SHUTDOWN_ATTEMPTS)
            {
              Log.Warn("Service restarting continue due to pause taking too long > {0} sec.",
                       TimeSpan.FromMilliseconds(POLLING_INTERVAL*10).TotalSeconds);
              Continue(null);
              return;
            }
            // While ProcessChecker reports the process name running for this instance, the tick
            // only counts another attempt and restarts the 30 s window.
            if (ProcessChecker.IsAlreadyRunning(ProductInfo.ProcessName, m_HostSettings.InstanceName))
            {
              m_PauseStartTime = DateTime.Now;
              m_timesPausing += 1;
              Log.Debug("Service received a request to stop this software and is taking too long try number: {0}",
                        m_timesPausing);
            }
            else
            {
              // Otherwise the first process with the product's name is checked: if it has not
              // exited, a retry is counted and the method returns, and the finally block disposes
              // every Process object on either path.
              var instances = Process.GetProcessesByName(ProductInfo.ProcessName);
              Process instance = instances.FirstOrDefault();
              try
              {
                if (instance != null)
                {
                  if (!instance.HasExited)
                  {
                    m_PauseStartTime = DateTime.Now;
                    m_timesPausing += 1;
                    Log.Debug(
                      "Service received a request to stop this software and is taking too long - checking if it is already responding to a request to stop gracefully: id {0} try number: {1}",
                      instance.Id, m_timesPausing);
                    if (instance.Responding == false)
                    {
                      Log.Warn("Service has received a response that it has been closed on task id");
                    }
                    return;
                  }
                }
              }
              finally
              {
                foreach (var each in instances)
                {
                  each.Dispose();
                }
              }
              Log.Warn(
                "{0} service is unable to gracefully stop the background service engine or the background engine has already been stopped -- restarting {0} background service processing...",
                m_HostSettings.DisplayName);
              Continue(null);
              return;
            }
          }
          return;
        }
      }
      // Reached only when disposed or not paused, since every paused path returns above.
      m_timesPausing = 0;
    }

    /// <summary>
    ///   Handles OnStart()
    /// </summary>
    private void HandleStart(Boolean isStarting = false)
    {
      // Builds the three objects only when all are null, so repeated calls from Pause and Continue
      // do nothing once they exist.
      if (m_UniqueEventsHandlingObj == null)
      {
        if (m_theMonitoringCommunicationHost == null && m_TheMonitorManager == null)
        {
          // Created first because OnMonitoringEvent, handed to the monitor manager through
          // LoadMonitorConfig, calls into it.
          m_UniqueEventsHandlingObj = new EventsManager(m_PathHelper, LocalDatabaseType.Default);

          // ReloadMonitorConfig is passed to the manager as a callback.
          m_TheMonitorManager = new MonitorManager(m_PathHelper, ReloadMonitorConfig, null);
          m_theMonitoringCommunicationHost = new MonitoringControlHost("DirectoryMonitorControl_" + m_HostSettings.InstanceName, m_TheMonitorManager);
          LoadMonitorConfig(isStarting);

          m_AvailabilityTimer.Start();
          m_theMonitoringCommunicationHost.StartControlHost();
        }
      }
    }

    private void LoadMonitorConfig(Boolean startMonitoring)
    {
      // Does nothing while paused or disposed, so a reload callback arriving during a pause is
      // ignored.
      if (!disposed)
      {
        if (!m_paused)
        {
          try
          {
            m_TheMonitorManager.Load(
              OnMonitoringEvent,
              delegate(object sender, PluginErrorEventArgs args)
              {
                Log.Error(args.Error,
                          "One of the plugins encountered a problem while stopping or cleaning up it's resources and has been terminated to prevent further problems.");
              });
          }
          catch (ReflectionTypeLoadException rtl_exc)
          {
            var sb = new StringBuilder();
            foreach (Exception exc in rtl_exc.LoaderExceptions)
            {
              if (exc != null)
                sb.AppendLine(exc.ToString());
            }

            Log.Error(rtl_exc,
                      "Plugin loader could not load a plugin because of the loader exceptions: {0}",
                      sb.ToString());
          }

          Log.Info("Service loaded {0} file system monitors from {1}",
                   m_TheMonitorManager.Monitors.Count(), m_PathHelper.MonitoringSettingsFile);

          if (startMonitoring)
          {
            // Monitors start concurrently and Parallel.ForEach returns when all have been tried; a
            // monitor that fails to start is logged and not retried.
            Parallel.ForEach(m_TheMonitorManager.Monitors,
                                                  delegate(FileSystemMonitor monitor)
                                                  {
                                                    if (monitor.StartMonitoring())
                                                      Log.Info("Service is monitoring {0}", monitor.PathToMonitor);
                                                    else
                                                      Log.Warn("Service could not monitor {0}", monitor.PathToMonitor);
                                                  });
          }
        }
      }
    }

    #endregion

    #region Unhandled Exceptions

    private void OnUnhandledException(Object sender, UnhandledExceptionEventArgs e)
    {
      //CA2: Never orphan exceptions
      Log.Error(e.ExceptionObject as Exception,
                "A CLR has been thrown in this service. This needs to be investigated on this machine. This is not a good sign.");

      // CA: Handle Shutdown
      if (e.IsTerminating)
      {
        Log.Error("Although the CLR is going to gracefully shutdown the service is in a bad enough state that the .NET CLR termination sequence will begin."
                  );
      }

      // A ManagementException with status NotFound is only logged; every other case, including
      // non-Exception objects that arrive as null, is submitted to Exceptionless.
      ManagementException mgt_exc = e.ExceptionObject as ManagementException;

      //Not issue #29 - stalling event log
      if (mgt_exc == null || mgt_exc.ErrorCode != ManagementStatus.NotFound)
      {
        ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), IdentityHelper.GetSecureLicenseUserName(PathHelper.UnlockKeysFile),
                                        "Stack Trace " + (e.IsTerminating ? "- Terminating" : string.Empty), e.ExceptionObject as Exception);
      }
    }

    private void OnUnobservedTaskException(Object sender, UnobservedTaskExceptionEventArgs e)
    {
      Log.Error(e.Exception, "Unobserved exception.");
      // Marking it observed makes the runtime treat the task exception as handled.
      e.SetObserved();
      ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), IdentityHelper.GetSecureLicenseUserName(PathHelper.UnlockKeysFile), "Unobserved Exception", e.Exception);
    }

    #endregion

    #region Misc Methods and Functions

    private void ReloadMonitorConfig()
    {
      // Passes true only when not paused and not disposed; LoadMonitorConfig returns early when
      // paused anyway.
      LoadMonitorConfig(m_paused == false && disposed == false);
    }

    private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
    {
      if (e != null)
      {
        // The event is cancelled when HandleUniqueEvent returns false, and saved either way.
        e.Cancel = m_UniqueEventsHandlingObj.HandleUniqueEvent(e) == false;
        m_UniqueEventsHandlingObj.Save(e);
      }
    }

    #endregion
  }
}
