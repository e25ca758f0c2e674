/*
 * Hosts PluginService as a Windows service through Topshelf. Main runs startup checks, exits with
 * code -1 if the strong-name check fails, starts Exceptionless, repairs the unlock keys file, and
 * then builds and runs the host that InitializeConfigurator sets up.
 */
namespace DirectoryMonitorService
{
    #region Using

    using System;
    using System.Reflection;

    using SyroNor.Core.Logging;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.Utility;

    using Exceptionless;

    using Topshelf;

    #endregion

    public static class ContextManager
    {
        [MTAThread]
        private static void Main()
        {
            AppContext.ValidateAppPathCase();
            AppContext.CheckRecursiveRestart();

            if (!NativeMethods.CheckStrongNameValid())
            {
                Environment.Exit(-1);
            }

            ExceptionlessClient.Current.UnhandledExceptionReporting += ExceptionlessClient_UnhandledExceptionReporting;
            ExceptionlessClient.Current.Startup();

            KeyFileManager.Repair(PathHelper.UnlockKeysFile);

            var host = HostFactory.New(InitializeConfigurator);

            try
            {
                // Blocks until the host finishes, then turns the Topshelf exit code into the
                // process exit code.
                var code = host.Run();
                Environment.ExitCode = (int)code;
                Log.Info("TOPSHELF EXIT CODE: {0}", code);
                // Flushes queued Exceptionless events before the process ends; this is skipped
                // when Run throws.
                ExceptionlessClient.Current.ProcessQueue();
            }
            catch (Exception ex)
            {
                // A failure in Run is only logged, and ExitCode is not set on this path.
                Log.Error(ex, Resx.TopShelfHostError);
            }
        }

        private static void ExceptionlessClient_UnhandledExceptionReporting(object sender, UnhandledExceptionReportingEventArgs e)
        {
            // Cancelling stops Exceptionless from submitting unhandled exceptions on its own.
            e.Cancel = true;
        }

        private static void InitializeConfigurator(HostConfigurator configurator)
        {
            configurator.Service<PluginService>(settings => new PluginService(settings));
            configurator.SetDisplayName(Resx.ServiceName);
            configurator.SetServiceName(Resx.ServiceTechName);
            // The entry assembly must carry an AssemblyDescriptionAttribute, or indexing [0]
            // throws.
            configurator.SetDescription(((AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description);
            configurator.StartAutomatically();
            configurator.EnablePauseAndContinue();
            configurator.EnableShutdown();

            configurator.EnableServiceRecovery(c =>
                {
                    // On failure the service restarts after one minute, and the failure count
                    // resets after one day.
                    c.RestartService(1);
                    c.SetResetPeriod(1);
                });
        }
    }
}
