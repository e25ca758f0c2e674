/*
 * Hosts a directory-monitoring Windows service under Topshelf and drives its start, stop, pause,
 * continue and custom-command lifecycle. Start sets up paths and proxy settings, then Initialize
 * builds the events manager, the monitor manager and the control host once and loads and starts
 * the monitors. Pause stops and disposes every monitor and starts a watch timer, and Continue
 * reloads and restarts them. While paused, that timer resumes the service once a watched process
 * is gone or a check counter reaches its limit. SyncRoot and the paused and disposed flags carry
 * state between these entry points, and Start must run first because it assigns pathHelper.
 */
#region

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
using Timer = System.Timers.Timer;

#endregion

namespace DirectoryMonitorService {
    /// <summary>
    /// Topshelf calls the public members of this class through the interfaces it implements, and
    /// they may arrive on different threads, so most of them lock SyncRoot.
    /// </summary>
    public sealed class ProcessSerializerFileType : ServiceControl, ServiceSuspend, ServiceShutdown, ServiceCustomCommand, IDisposable {

        private readonly HostSettings hostSettings;

        /// <summary>
        /// Started by Initialize and Continue and stopped by Pause; each tick asks the monitor
        /// manager to check availability.
        /// </summary>
        private readonly Timer availabilityTimer = new Timer(SelectionDictionaryFileType.ad(452));
        /// <summary>
        /// Runs only while the service is paused, and its ticks decide whether to resume
        /// automatically.
        /// </summary>
        private readonly Timer pauseWatchTimer = new Timer(SelectionDictionaryFileType.ad(460));

        private PathHelper pathHelper;

        private MonitorManager monitorManager;

        private EventsManager eventsManager;

        private MonitoringControlHost controlHost;

        /// <summary>
        /// Counts the watch ticks that found the watched process still active; Continue,
        /// CustomCommand and unpaused watch ticks reset it.
        /// </summary>
        private byte checkCount;

        private bool paused;

        private bool disposed;

        public ProcessSerializerFileType(HostSettings hostSettings) {
            this.hostSettings = hostSettings;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            availabilityTimer.Elapsed += OnAvailabilityTimerElapsed;
            pauseWatchTimer.Elapsed += OnPauseWatchTimerElapsed;
        }

        /// <summary>
        /// Static, so one lock is shared by every instance; it orders Stop, Pause, Continue and the
        /// availability check.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Moved forward whenever a pause is confirmed as still needed, which pushes back the next
        /// decision made by the watch timer.
        /// </summary>
        private DateTime lastActivity = DateTime.Now;

        public bool Start(HostControl hostControl) {
            // The marker is read before DeleteTestModeFile removes it, so testMode keeps its value
            // for the rest of Start.
            var testMode = File.Exists(PathHelper.TestModeFile);

            DeleteTestModeFile();

            Log.Info(VectorFileType.ExtractActivator(1), new object[] { 
				hostSettings.DisplayName, 
				testMode
					? VectorFileType.ExtractActivator(58)
					: string.Empty
			});

            // Must be assigned before Initialize, which hands pathHelper to EventsManager and
            // MonitorManager.
            pathHelper = new PathHelper(hostSettings.InstanceName);
            ProxyConfig.Load(pathHelper.ProxySettingsFile);

            // If this check on the unlock keys file fails, Start returns false and Topshelf treats
            // the start as failed.
            if (PaneScope.ExtractActivator(PathHelper.UnlockKeysFile, SelectionDictionaryFileType.ExtractActivator(12))) {
                var stopwatch = Stopwatch.StartNew();

                try {
                    // In test mode nothing is built here; a later Pause or Continue calls
                    // Initialize and builds it then.
                    if (!testMode) {
                        Initialize(true);
                    }
                } catch (Exception exception) {
                    Log.Fatal(exception, VectorFileType.ExtractActivator(83), new object[] { 
						hostSettings.DisplayName, 
					});

                    // Rethrown after logging so the host sees the failed start.
                    throw;
                }

                Log.Info(VectorFileType.ExtractActivator(144), new object[] { 
					hostSettings.DisplayName,
					testMode
						? VectorFileType.ExtractActivator(58)
						: string.Empty,
					Math.Round(stopwatch.Elapsed.TotalSeconds, SelectionDictionaryFileType.ExtractActivator(44)),
					Assembly.GetEntryAssembly().GetName().Version.ToString(),
					Environment.Is64BitProcess
						? VectorFileType.ExtractActivator(297)
						: VectorFileType.ExtractActivator(290),
					Environment.OSVersion.VersionString,
					Environment.NewLine
				});

                // Deleted a second time so a marker created while starting does not switch the
                // next start into test mode.
                DeleteTestModeFile();

                return true;
            }

            return false;
        }

        public bool Stop(HostControl hostControl) {
            Log.Info(VectorFileType.ExtractActivator(304), new object[] { 
				hostSettings.DisplayName
			});

            // Dispose runs under the lock so it cannot overlap a pause, a continue or an
            // availability check.
            lock (SyncRoot) {
                DeleteTestModeFile();

                try {
                    Dispose();
                } catch (Exception exception) {
                    Log.Fatal(exception, VectorFileType.ExtractActivator(355), new object[] { 
						hostSettings.DisplayName
					});

                    throw;
                }
            }

            Log.Info(VectorFileType.ExtractActivator(414), new object[] { 
				hostSettings.DisplayName
			});

            return true;
        }

        public bool Continue(HostControl hostControl) {
            lock (SyncRoot) {
                if (!disposed) {
                    // Builds and starts everything if nothing exists yet, for example after a
                    // test-mode start; otherwise it does nothing.
                    Initialize(true);

                    pauseWatchTimer.Stop();

                    checkCount = (byte) SelectionDictionaryFileType.ExtractActivator(112);

                    if (paused) {
                        // Cleared before LoadMonitors, which returns at once while paused is true.
                        paused = false;

                        Log.Info(VectorFileType.ExtractActivator(485), new object[] { 
							hostSettings.DisplayName
						});

                        ProxyConfig.Load(pathHelper.ProxySettingsFile);

                        if (PaneScope.ExtractActivator(PathHelper.UnlockKeysFile, SelectionDictionaryFileType.ExtractActivator(128))) {
                            try {
                                if (monitorManager != null) {
                                    // Monitors were disposed by Pause, so they are loaded again
                                    // without starting and then started one by one below.
                                    LoadMonitors(false);

                                    foreach (var monitor in monitorManager.Monitors) {
                                        Log.Info(VectorFileType.ExtractActivator(540), new object[] { 
											monitor.PathToMonitor
										});

                                        monitor.StartMonitoring();
                                    }
                                }

                                availabilityTimer.Start();
                            } catch (Exception exception) {
                                // Reset so a later Pause can run its full sequence again.
                                paused = false;

                                Log.Fatal(exception, VectorFileType.ExtractActivator(625), new object[] {
									hostSettings.DisplayName
								});

                                throw;
                            }
                        } else {
                            // hostControl is null when the pause watch timer calls Continue, so no
                            // stop is requested then.
                            if (hostControl != null) {
                                hostControl.Stop();
                            }

                            paused = false;
                            return true;
                        }

                        Log.Info(VectorFileType.ExtractActivator(692), new object[] {
							hostSettings.DisplayName
						});
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Initialize(false) builds the objects without starting monitors when none exist yet, so a
        /// pause before any real start has something to stop.
        /// </summary>
        public bool Pause(HostControl hostControl) {
            lock (SyncRoot) {
                if (!disposed) {
                    Initialize(false);
                }

                if (!disposed) {
                    if (!paused) {
                        paused = true;

                        Log.Info(VectorFileType.ExtractActivator(785), new object[] { 
							hostSettings.DisplayName
						});

                        if (PaneScope.ExtractActivator(PathHelper.UnlockKeysFile, SelectionDictionaryFileType.ExtractActivator(196))) {
                            try {
                                availabilityTimer.Stop();

                                if (monitorManager != null) {
                                    foreach (var monitor in monitorManager.Monitors) {
                                        Log.Info(VectorFileType.ExtractActivator(834), new object[] { 
											monitor.PathToMonitor
										});

                                        // Each monitor's own Disabled flag is passed on, and the
                                        // monitor is disposed right after because Continue loads
                                        // fresh ones.
                                        monitor.StopMonitoring(monitor.Disabled);
                                        monitor.Dispose();
                                    }
                                }

                                EventLogUserDetection.Shutdown();
                            } catch (Exception exception) {
                                paused = false;

                                Log.Fatal(exception, VectorFileType.ExtractActivator(919), new object[] {
									hostSettings.DisplayName
								});

                                throw;
                            }
                        } else {
                            if (hostControl != null) {
                                hostControl.Stop();
                            }

                            paused = false;
                            return true;
                        }

                        // Reached only after every monitor stopped, so the watch timer never runs
                        // for a pause that failed.
                        pauseWatchTimer.Start();

                        Log.Info(VectorFileType.ExtractActivator(980), new object[] {
							hostSettings.DisplayName
						});
                    }
                }
            }

            return true;
        }

        public void CustomCommand(HostControl hostControl, int command) {
            if (!disposed) {
                // Commands are numbered from a base value, so cases 0 to 3 are four consecutive
                // codes starting at that base; any other code gets a warning.
                switch (command - SelectionDictionaryFileType.ExtractActivator(240)) {
                    case 0: {
                            break;
                        }

                    // Pauses if needed and then resets lastActivity and checkCount, which restarts
                    // the window the watch timer waits through before resuming.
                    case 1: {
                            if (!paused) {
                                Log.Info(VectorFileType.ExtractActivator(1057), new object[] {
									hostSettings.DisplayName
								});

                                Pause(hostControl);
                            }

                            lastActivity = DateTime.Now;
                            checkCount = (byte) SelectionDictionaryFileType.ExtractActivator(252);
                            break;
                        }

                    case 2: {
                            Log.Info(VectorFileType.ExtractActivator(1215), new object[] {
								hostSettings.DisplayName
							});

                            Pause(hostControl);
                            break;
                        }

                    case 3: {
                            Log.Info(VectorFileType.ExtractActivator(1290), new object[] {
								hostSettings.DisplayName
							});

                            Continue(hostControl);
                            break;
                        }

                    default: {
                            Log.Warn(VectorFileType.ExtractActivator(1371), new object[] {
								command,
								hostSettings.DisplayName
							});

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Shutdown goes through Stop, so it logs the same messages and takes the same lock.
        /// </summary>
        public void Shutdown(HostControl hostControl) {
            Log.Info(VectorFileType.ExtractActivator(1460), new object[] {
				hostSettings.DisplayName
			});

            Stop(hostControl);
        }

        public void Dispose() {
            // The disposed flag makes repeat calls do nothing; Pause, Continue and the timer
            // handlers check it before touching the nulled fields.
            if (!disposed) {
                disposed = true;

                if (availabilityTimer != null) {
                    availabilityTimer.Dispose();
                }

                if (pauseWatchTimer != null) {
                    pauseWatchTimer.Dispose();
                }

                if (controlHost != null) {
                    controlHost.Dispose();
                    controlHost = null;
                }

                if (monitorManager != null) {
                    monitorManager.Dispose();
                    monitorManager = null;
                }

                if (eventsManager != null) {
                    eventsManager.Dispose();
                    eventsManager = null;
                }
            }
        }

        /// <summary>
        /// Only I/O and access errors are logged and swallowed; any other exception from
        /// File.Delete reaches the caller.
        /// </summary>
        private static void DeleteTestModeFile() {
            if (File.Exists(PathHelper.TestModeFile)) {
                try {
                    File.Delete(PathHelper.TestModeFile);
                } catch (IOException ioException) {
                    Log.Warn(ioException, VectorFileType.ExtractActivator(1517), new object[] { });
                } catch (UnauthorizedAccessException accessException) {
                    Log.Warn(accessException, VectorFileType.ExtractActivator(1517), new object[] { });
                }
            }
        }

        private void OnAvailabilityTimerElapsed(object sender, ElapsedEventArgs e) {
            // Locked so the check cannot run while Pause is disposing monitors.
            lock (SyncRoot) {
                if (!disposed && monitorManager != null) {
                    monitorManager.CheckAvailability();
                }
            }
        }

        private void OnPauseWatchTimerElapsed(object sender, ElapsedEventArgs e) {
            // Outside a pause, or after disposal, each tick only resets checkCount, so every new
            // pause starts counting from the reset value.
            if (!disposed && paused) {
                // The remaining steps run only when SolutionInvokerFileType.ExtractActivator
                // returns true for lastActivity and an offset from now.
                if (SolutionInvokerFileType.ExtractActivator(lastActivity, DateTime.Now.AddMilliseconds(SelectionDictionaryFileType.ad(304)))) {
                    // Once enough ticks have confirmed the pause, the service resumes on its own
                    // whatever the process state is.
                    if (checkCount >= SelectionDictionaryFileType.ExtractActivator(312)) {
                        Log.Warn(VectorFileType.ExtractActivator(1598), new object[] {
							TimeSpan.FromMilliseconds(SelectionDictionaryFileType.ad(324)).TotalSeconds
						});

                        Continue(null);
                        return;
                    }

                    // If ProcessChecker finds the named process for this instance, the pause is
                    // kept: lastActivity is refreshed and the counter rises.
                    if (ProcessChecker.IsAlreadyRunning(VectorFileType.ExtractActivator(1784), hostSettings.InstanceName, SelectionDictionaryFileType.ExtractActivator(332) != 0)) {
                        lastActivity = DateTime.Now;

                        checkCount = (byte) (checkCount + SelectionDictionaryFileType.ExtractActivator(336));

                        Log.Debug(VectorFileType.ExtractActivator(1817), new object[] {
							checkCount
						});
                        return;
                    }

                    // Only the first process returned by the name lookup is checked, but the
                    // finally block disposes every Process object in the array.
                    var processes = Process.GetProcessesByName(VectorFileType.ExtractActivator(1784));
                    var process = processes.FirstOrDefault();

                    try {
                        if (process != null) {
                            if (!process.HasExited) {
                                lastActivity = DateTime.Now;
                                checkCount = (byte) (checkCount + SelectionDictionaryFileType.ExtractActivator(348));

                                Log.Debug(VectorFileType.ExtractActivator(2003), new object[] {
									process.Id,
									checkCount
								});

                                // An unresponsive process is only logged and still keeps the pause
                                // in place.
                                if (!process.Responding) {
                                    Log.Warn(VectorFileType.ExtractActivator(2191));
                                }

                                return;
                            }
                        }
                    } finally {
                        foreach (var each in processes) {
                            each.Dispose();
                        }
                    }

                    // No live process was found, so the pause has nothing left to wait for and the
                    // service resumes.
                    Log.Warn(VectorFileType.ExtractActivator(2403), new object[] {
						hostSettings.DisplayName
					});

                    Continue(null);
                }
            } else {
                checkCount = (byte) SelectionDictionaryFileType.ExtractActivator(372);
            }
        }

        private void Initialize(bool startMonitors) {
            // Runs only when all three objects are missing, so repeat calls from Start, Pause and
            // Continue build nothing twice.
            if (eventsManager == null && monitorManager == null) {
                if (controlHost == null) {
                    eventsManager = new EventsManager(pathHelper);

                    // OnSettingsChanged is handed to the manager so later settings changes reload
                    // the monitors through LoadMonitors.
                    monitorManager = new MonitorManager(pathHelper, OnSettingsChanged, null);

                    controlHost = new MonitoringControlHost(OutlineTreeFileType.ExtractActivator(VectorFileType.ExtractActivator(2647), hostSettings.InstanceName), monitorManager);

                    // Runs after monitorManager and controlHost exist, because LoadMonitors reads
                    // monitorManager.
                    LoadMonitors(startMonitors);

                    availabilityTimer.Start();

                    controlHost.StartControlHost();
                }
            }
        }

        private void LoadMonitors(bool startMonitors) {
            // Does nothing after disposal or while paused, so a settings change during a pause is
            // not applied until Continue loads again.
            if (!disposed) {
                if (!paused) {
                    try {
                        monitorManager.Load(OnMonitoringEvent, OnPluginError);
                    } catch (ReflectionTypeLoadException loadException) {
                        var builder = new StringBuilder();
                        var loaderExceptions = loadException.LoaderExceptions;

                        for (var index = 0; index < loaderExceptions.Length; index++) {
                            var loaderException = loaderExceptions[index];
                            if (loaderException != null) {
                                builder.AppendLine(loaderException.ToString());
                            }
                        }

                        Log.Error(loadException, VectorFileType.ExtractActivator(2664), new object[] {
							builder.ToString()
						});
                    }

                    Log.Info(VectorFileType.ExtractActivator(2723), new object[] {
						monitorManager.Monitors.Count(),
						pathHelper.MonitoringSettingsFile
					});

                    if (startMonitors) {
                        // Monitors start in parallel, and StartMonitor logs success or a warning
                        // for each one.
                        Parallel.ForEach(monitorManager.Monitors, StartMonitor);
                    }
                }
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject need not be an Exception, and in that case the as cast passes null
            // to the log and to the error report.
            Log.Error(e.ExceptionObject as Exception, VectorFileType.ExtractActivator(2826), new object[] { });

            if (e.IsTerminating) {
                Log.Error(VectorFileType.ExtractActivator(2907));
            }

            // The report carries the entry assembly version, a value derived from the unlock keys
            // file, and a message marked when the runtime is terminating.
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), 
                                            PaneScope.ExtractActivator(PathHelper.UnlockKeysFile), OutlineTreeFileType.ExtractActivator(VectorFileType.ExtractActivator(2974), e.IsTerminating
                                                     ? VectorFileType.ExtractActivator(3031)
                                                     : string.Empty), e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
            Log.Error(e.Exception, VectorFileType.ExtractActivator(3048), new object[] { });

            // Marking the exception observed keeps it from being escalated by the runtime once it
            // has been logged and reported.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                            PaneScope.ExtractActivator(PathHelper.UnlockKeysFile), VectorFileType.ExtractActivator(3141), 
											e.Exception);
        }

        private void OnSettingsChanged() {
            // Starts the reloaded monitors only while the service is running; while paused
            // LoadMonitors returns without loading.
            LoadMonitors(!disposed && !paused);
        }

        private void OnMonitoringEvent(object sender, MonitoringEventArgs e) {
            // Only DeploymentCreated events are handled here; the event is cancelled when
            // HandleUniqueEvent returns false and saved either way.
            if (e.Is<DeploymentCreated>()) {
                e.Cancel = !eventsManager.HandleUniqueEvent(e);

                eventsManager.Save(e);
            }
        }

        private static void OnPluginError(object sender, PluginErrorEventArgs e) {
            Log.Error(e.Error, VectorFileType.ExtractActivator(3200), new object[] { });
        }

        /// <summary>
        /// Used as the Parallel.ForEach body in LoadMonitors, so it may run on several threads at
        /// once.
        /// </summary>
        private static void StartMonitor(FileSystemMonitor monitor) {
            if (monitor.StartMonitoring()) {
                Log.Info(VectorFileType.ExtractActivator(3269), new object[] { 
					monitor.PathToMonitor
				});
            } else {
                Log.Warn(VectorFileType.ExtractActivator(3362), new object[] { 
					monitor.PathToMonitor,
					SelectionDictionaryFileType.ExtractActivator(448)
				});
            }
        }
    }

    /// <summary>
    /// Stores nothing, and the string passed to the constructor is discarded.
    /// </summary>
    internal class AssemblyInfoAttribute : Attribute {
        public AssemblyInfoAttribute(string str) {
        }
    }
}
