/*
 * Entry point that checks the assembly's strong name, registers Exceptionless, initializes runtime
 * licensing and then hosts DirectoryMonitorWindowsService through Topshelf. The Topshelf
 * configuration, the service factory and the recovery setup are held in static delegate fields.
 * The configuration lambda reads the other two fields when HostFactory.New invokes it, so both
 * must be assigned before that call. The host's exit code becomes the process exit code.
 */
namespace SyroNor.DirectoryMonitor.Service
{
    using System;
    using System.Reflection;

    using Common;
    using Exceptionless;

    using Core.Logging;

    using Topshelf;
    using Topshelf.HostConfigurators;
    using Topshelf.Runtime;

    using Utility;

    /// <summary>
    /// Entry point for standalone DirectoryMonitor windows service.
    /// </summary>
    public static class Program
    {
        #region Actions
        /// <summary>
        /// Configuration setter action for host configurator object.
        /// </summary>
        private static Action<HostConfigurator> hostConfigurationAction;

        /// <summary>
        /// Host setter function for host settings object.
        /// </summary>
        private static Func<HostSettings, DirectoryMonitorWindowsService> hostSetterFunction;

        /// <summary>
        /// Restart service action for service recovery configurator object.
        /// </summary>
        private static Action<ServiceRecoveryConfigurator> restartServiceAction;
        #endregion

        /// <summary>
        /// Inits the TopShelf service.
        /// </summary>
        [MTAThread]
        private static void Main()
        {
            // A failed strong-name check ends the process with -1 before anything is registered or
            // logged.
            if (!NativeMethods.CheckStrongNameValid())
            {
                Environment.Exit(-1);
            }

            ExceptionlessClient.Default.Configuration.ReadFromAttributes(typeof(Program).Assembly);
            ExceptionlessClient.Default.Register();

            InitRuntimeLicensing();

            LicenseHelper.GetLicenseIdentifier(PathHelper.UnlockKeysFile);

            hostConfigurationAction = configurator =>
                {
                    // Topshelf builds the service through hostSetterFunction, passing each
                    // instance its HostSettings.
                    configurator.Service<DirectoryMonitorWindowsService>(hostSetterFunction);

                    configurator.SetDisplayName(ProductInfo.ProductName);
                    configurator.SetServiceName("DirectoryMonitorService");
                    configurator.SetDescription(((ProductInfo)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(ProductInfo), true)[0]).Description);

                    configurator.StartAutomatically();
                    // Without these, Windows would not route pause, continue and shutdown requests
                    // to the service's Pause, Continue and Shutdown methods.
                    configurator.EnablePauseAndContinue();
                    configurator.EnableShutdown();

                    configurator.EnableServiceRecovery(restartServiceAction);
                };

            hostSetterFunction = hostSettings => new DirectoryMonitorWindowsService(hostSettings);

            restartServiceAction = recoveryConfigurator =>
            {
                // Three restart actions, applied in order to the first, second and later failures;
                // OnCrashOnly limits recovery to crashes, and SetResetPeriod sets when the failure
                // count starts over.
                recoveryConfigurator.RestartService(2);
                recoveryConfigurator.RestartService(3);
                recoveryConfigurator.RestartService(10);

                recoveryConfigurator.OnCrashOnly();
                recoveryConfigurator.SetResetPeriod(2);
            };
            
            var host = HostFactory.New(hostConfigurationAction);
            try
            {
                // Run blocks until the service stops; its Topshelf exit code becomes the process
                // exit code, and queued Exceptionless events are then processed.
                var exitCode = host.Run();
                Environment.ExitCode = (int)exitCode;
                Log.Info("{ServiceMain} - Service has exited with code {0}", exitCode);

                ExceptionlessClient.Default.ProcessQueue();
            }
            catch (Exception ex)
            {
                // Failures while running the host are only logged here.
                Log.Error(ex, "{ServiceMain} - SERVICE OR APPLICATION NOT INITIALIZED DUE TO THE FOLLOWING EXCEPTION: ");
            }
        }
        
        /// <summary>
        /// Run-time licensing initialization.
        /// </summary>
        private static void InitRuntimeLicensing()
        {
            RuntimeLicensingInitializer.Run();
        }
    }
}
