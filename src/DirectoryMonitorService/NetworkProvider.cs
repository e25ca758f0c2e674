using System;
using System.IO;
using System.Reflection;
using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.Runtime;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Exceptionless;

namespace DirectoryMonitorService
{
    public static class NetworkProvider
    {
        /// <summary>
        ///   Application method.
        /// </summary>
        [MTAThread]
        private static void Main()
        {
            ActivityFactory.SaveTextFile();
            BuilderConverter.af();

            if (!NativeMethods.CheckStrongNameValid())
            {
                Environment.Exit(501);
            }

            ExceptionlessClient.Current.UnhandledExceptionReporting += OnUnhandledExceptionReporting;
            ExceptionlessClient.Current.Startup();
            ActivityContext.FindConfig(PathHelper.UnlockKeysFile);

            var host = HostFactory.New(Configure);

            try
            {
                var exitCode = host.Run();
                Environment.ExitCode = (int)exitCode;
                Log.Info("Directory Monitor service exited with code {0}", exitCode);
                ExceptionlessClient.Current.ProcessQueue();
            }
            catch (Exception exception)
            {
                Log.Error(exception, "An unhandled exception has occurred while remote services running");
            }
        }

        private static void OnUnhandledExceptionReporting(object sender, UnhandledExceptionReportingEventArgs e)
        {
            e.Cancel = false;
        }

        private static void Configure(HostConfigurator x)
        {
            x.Service<ViewScope>(CreateService);
            x.SetDisplayName("Directory Monitor");
            x.SetServiceName("DirectoryMonitor");
            x.SetDescription(((AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description);
            x.StartAutomatically();
            x.EnablePauseAndContinue();
            x.EnableShutdown();
            x.EnableServiceRecovery(ConfigureRecovery);
        }

        private static ViewScope CreateService(Topshelf.Runtime.HostSettings settings)
        {
            return new ViewScope(settings);
        }

        private static void ConfigureRecovery(ServiceRecoveryConfigurator recovery)
        {
            recovery.RestartService(0)
                .SetResetPeriod(1);
        }
    }
}
