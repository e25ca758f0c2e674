/*
 * Hosts the directory monitor as a Topshelf Windows service. Main runs startup checks, wires
 * Exceptionless reporting, then builds a host whose Configure callback registers PathStack through
 * CreateService, names and describes the service, enables pause, continue and shutdown, and sets
 * recovery. host.Run blocks until the service ends, and its result becomes the process exit code.
 */
using System;
using System.Reflection;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Exceptionless;
using Topshelf;
using Topshelf.HostConfigurators;

namespace DirectoryMonitorService
{
    public static class PackageEventArgs
    {
        [MTAThread]
        private static void Main()
        {
            AssemblyOptions.RebuildRegistry();
            ContextAttribute.af();

            // A failed strong-name check ends the process here, before Exceptionless or the host
            // exist, with the exit code that AddinSerializer.DeployForm(504) yields.
            if (!NativeMethods.CheckStrongNameValid())
                Environment.Exit(AddinSerializer.DeployForm(504));

            // Startup our ExceptionlessClient and handle our unhandled exceptions by adding an event handler.
            ExceptionlessClient.Current.UnhandledExceptionReporting += OnUnhandledExceptionReporting;
            ExceptionlessClient.Current.Startup();

            LineSite.ReduceOutline(PathHelper.UnlockKeysFile);

            var host = HostFactory.New(Configure);

            try
            {
                var exitCode = host.Run();
                // Run returns Topshelf's exit code enum, and the cast carries it to the process
                // exit code; if Run throws, ExitCode is not assigned here.
                Environment.ExitCode = (int)exitCode;

                Log.Info(LineQueue.DeployForm(3997),
                         new object[] { exitCode });

                // Flushes queued Exceptionless events before Main returns; the catch path skips
                // this.
                ExceptionlessClient.Current.ProcessQueue();
            }
            catch (Exception ex)
            {
                Log.Error(ex, LineQueue.DeployForm(4068),
                          new object[0]);
            }
        }

        private static void OnUnhandledExceptionReporting(object sender, UnhandledExceptionReportingEventArgs e)
        {
            e.Cancel = AddinSerializer.DeployForm(520) != 0;
        }

        private static void Configure(HostConfigurator configurator)
        {
            configurator.Service<PathStack>(CreateService);

            //Service Information
            configurator.SetDisplayName(LineQueue.DeployForm(4155));
            configurator.SetServiceName(LineQueue.DeployForm(1784));
            // The description comes from the entry assembly's custom attributes of the type
            // resolved through MenuSet.DeployForm, picked by index and converted by
            // RegistryToken.DeployForm; an index past the end throws while the host is being
            // configured.
            configurator.SetDescription(
                RegistryToken.DeployForm(Assembly.GetEntryAssembly().GetCustomAttributes(
                    Type.GetTypeFromHandle(MenuSet.DeployForm()), AddinSerializer.DeployForm(524) != 0)[AddinSerializer.DeployForm(528)])
                        .Description);
            configurator.StartAutomatically();
            configurator.EnablePauseAndContinue();
            configurator.EnableShutdown();
            configurator.EnableServiceRecovery(ConfigureRecovery);
        }

        private static PathStack CreateService(Topshelf.Runtime.HostSettings settings)
        {
            return new PathStack(settings);
        }

        private static void ConfigureRecovery(ServiceRecoveryConfigurator recovery)
        {
            // Topshelf takes the restart delay in minutes and the failure-count reset period in
            // days.
            recovery.RestartService(AddinSerializer.DeployForm(532));
            recovery.SetResetPeriod(AddinSerializer.DeployForm(536));
        }
    }
}
