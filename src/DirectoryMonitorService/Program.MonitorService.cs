/*
 * Hosts the service process. Main checks the strong-name signature and exits with code 1 on
 * failure, sets up Exceptionless error reporting, and then has Topshelf build and run a host for
 * MonitorService with pause, continue, shutdown and service recovery enabled. The host's exit code
 * becomes the process exit code, and queued error reports are flushed before Main returns.
 */
namespace DirectoryMonitorService
{
    using SyroNor.Core.Logging;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.Utility;
    using Exceptionless;
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using Topshelf;

    /// <summary>
    /// Directory monitor service class with main entry point.
    /// </summary>
    public static class Program
    {
        internal const string ApplicationName = "DirectoryMonitor";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        private static void Main()
        {
            if (!NativeMethods.CheckStrongNameValid())
            {
                Environment.Exit(1);
            }

            // Exceptionless reads its settings from this assembly's attributes and registers its
            // handlers before the host is built.
            ExceptionlessClient.Default.Configuration.ReadFromAttributes(typeof(Program).Assembly);
            ExceptionlessClient.Default.Register();

            VerifyStrongName();
            // The unlock result is ignored here; MonitorService.Start checks it again and refuses
            // to start on failure.
            ProviderVerifier.UnlockKeys(PathHelper.UnlockKeysFile);

            var host = HostFactory.New(x =>
                {
                    x.Service<MonitorService>(hostSettings => new MonitorService(hostSettings));
                    x.SetDisplayName(ProductInfo.ProductName);
                    x.SetServiceName(ProductInfo.ExeName);
                    // The description comes from the entry assembly's first DescriptionAttribute,
                    // so one must be present.
                    x.SetDescription(((DescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(DescriptionAttribute), true)[0]).Description);
                    x.StartAutomatically();
                    x.EnablePauseAndContinue();
                    x.EnableShutdown();
                    x.EnableServiceRecovery(recovery =>
                        {
                            // Three restart actions each wait one minute (Topshelf's delay is in
                            // minutes), the failure count resets after one day, and OnCrashOnly
                            // limits recovery to crashes.
                            recovery.RestartService(1);
                            recovery.RestartService(1);
                            recovery.RestartService(1).OnCrashOnly();
                            recovery.SetResetPeriod(1);
                        });
                });

            try
            {
                // Run blocks until the service ends; its exit code is cast and set as the process
                // exit code, then ProcessQueue sends pending reports.
                var exitCode = host.Run();
                Environment.ExitCode = (int)exitCode;
                Log.Info(Resources.New_ExitCode_Equals_0, new object[] { exitCode });
                ExceptionlessClient.Default.ProcessQueue();
            }
            catch (Exception ex)
            {
                // A failure to run the host is only logged, with the OS version.
                Log.Error(ex, Resources.New_Service_Fail_Message, new object[] { Environment.OSVersion.VersionString ?? "[OS: UNKNOWN]" });
            }
        }

        /// <summary>
        /// Cannot fail.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Check cannot fail.")]
        private static void VerifyStrongName()
        {
            NativeMethods.CheckStrongNameValid();
        }
    }
}
