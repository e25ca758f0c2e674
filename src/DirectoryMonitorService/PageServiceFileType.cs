/*
 * Hosts a Windows service with Topshelf. Main runs two setup calls, exits early if the strong-name
 * check fails, then starts Exceptionless error reporting before building the host. ConfigureHost
 * registers ProcessSerializerFileType (built by CreateService) and sets its names, description,
 * startup and recovery behaviour. Main runs the host, turns Topshelf's result into the process
 * exit code, logs it and flushes queued Exceptionless events.
 */
namespace DirectoryMonitorService {

    using System;
    using System.Reflection;
    using SyroNor.Core.Logging;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.Utility;
    using Exceptionless;
    using Topshelf;
    using Topshelf.HostConfigurators;
    using Topshelf.Runtime;

    public static class PageServiceFileType {
        [MTAThread]
        private static void Main() {
            SelectionProviderFileType.ResolveAssembly();
            ControlResolverFileType.af();
            // A failed check ends the process before reporting or hosting is set up.
            if (!NativeMethods.CheckStrongNameValid()) {
                Environment.Exit(SelectionDictionaryFileType.ExtractActivator(508));
            }
            // The handler is attached before Startup, so it sees every unhandled-exception report.
            ExceptionlessClient.Current.UnhandledExceptionReporting += OnUnhandledExceptionReporting;
            ExceptionlessClient.Current.Startup();
            PaneScope.DetachIcon(
                PathHelper.UnlockKeysFile
            );
            Host host = HostFactory.New(ConfigureHost);
            try {
                // Run blocks until the service stops.
                TopshelfExitCode rc = host.Run();
                Environment.ExitCode = (int)rc;
                object[] args = ActivatorOptionsFileType.ExtractActivator(
                    SelectionDictionaryFileType.ExtractActivator(512)
                );
                // The return code is written into the log argument array at an index from
                // ExtractActivator, so the message can include it.
                args[SelectionDictionaryFileType.ExtractActivator(516)] = rc;
                Log.Info(
                    VectorFileType.ExtractActivator(3908),
                    args
                );
                // Skipped if Run or the log call throws, so queued events are only flushed on the
                // normal path.
                ExceptionlessClient.Current.ProcessQueue();
            } catch (Exception x) {
                Log.Error(
                    x,
                    VectorFileType.ExtractActivator(3979),
                    ActivatorOptionsFileType.ExtractActivator(
                        SelectionDictionaryFileType.ExtractActivator(520)
                    )
                );
            }
        }

        private static void OnUnhandledExceptionReporting(
            object sender,
            UnhandledExceptionReportingEventArgs args
        ) {
            // Any nonzero value cancels the report, regardless of the exception.
            args.Cancel = SelectionDictionaryFileType.ExtractActivator(524) != 0;
        }

        private static void ConfigureHost(HostConfigurator configurator) {
            configurator.Service<ProcessSerializerFileType>(CreateService);
            configurator.SetDisplayName(ProductInfo.ProductName);
            configurator.SetServiceName(VectorFileType.ExtractActivator(1784));
            // The description comes from one element of the entry assembly's matching custom
            // attributes; if that element is missing, indexing throws while the host is built,
            // outside Main's try.
            configurator.SetDescription(ActivityTokenFileType.ExtractActivator(Assembly.GetEntryAssembly().GetCustomAttributes(Type.GetTypeFromHandle(ComponentSetFileType.ExtractActivator()),
                    SelectionDictionaryFileType.ExtractActivator(528) != 0)[SelectionDictionaryFileType.ExtractActivator(532)]).Description);
            configurator.StartAutomatically();
            configurator.EnablePauseAndContinue();
            configurator.EnableShutdown();
            configurator.EnableServiceRecovery(r => {
                r.RestartService(SelectionDictionaryFileType.ExtractActivator(536));
                r.SetResetPeriod(SelectionDictionaryFileType.ExtractActivator(540));
            });
        }

        /// <summary>
        /// Topshelf calls this factory to create the service instance from its host settings.
        /// </summary>
        private static ProcessSerializerFileType CreateService(
            HostSettings settings
        ) {
            return new ProcessSerializerFileType(settings);
        }
    }

}
