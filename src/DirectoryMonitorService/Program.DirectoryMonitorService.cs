/*
 * Entry point that installs or upgrades, checks the assembly, sets up the error client, then
 * builds and runs the Topshelf host for DirectoryMonitorService. Failures from running the host
 * are logged rather than rethrown.
 */
using Exceptionless;

namespace SyroNor.DirectoryMonitor.Service
{
    using System;
	using Common;
	using Core.Logging;
	using Topshelf;
    using Topshelf.ServiceConfigurators;

    public static class Program
    {
        [MTAThread]
        private static void Main()
        {
            Installer.Install();
            Installer.Upgrade();

            if (!SyroNor.Utility.NativeMethods.CheckStrongNameValid())
            {
                // Ends the process with exit code 904 before any host is built when the check
                // returns false.
                Environment.Exit(904);
            }

            ExceptionlessClient.Default.Configuration.ReadFromAttributes(typeof(Program).Assembly);

            // Every event submission is cancelled in this handler.
            ExceptionlessClient.Default.SubmittingEvent += (sender, args) => { args.Cancel = true; };
            ExceptionlessClient.Default.Register();
            
            LicenseChecker.IsLicenseValid(PathHelper.UnlockKeysFile);

            var host = HostFactory.New(configurator =>
            {
                // Topshelf passes its HostSettings to the constructor, which supplies the display
                // and instance names.
                configurator.Service<DirectoryMonitorService>(serviceInstance => new DirectoryMonitorService(serviceInstance));
                configurator.SetDisplayName(ProductInfo.ProductName);
                configurator.SetServiceName(AppInfo.EntryAssemblyProductName);
                // Requires the entry assembly to carry an AssemblyDescriptionAttribute; without
                // one, indexing the empty array throws.
                configurator.SetDescription(((System.Reflection.AssemblyDescriptionAttribute)System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false)[0]).Description);
                configurator.StartAutomatically();
                // Enables the pause, continue and shutdown calls handled by
                // DirectoryMonitorService.
                configurator.EnablePauseAndContinue();
                configurator.EnableShutdown();
                configurator.EnableServiceRecovery(recoveryOption =>
                {
                    // Restarts the service with no delay after a failure, and resets the failure
                    // count after one day.
                    recoveryOption.RestartService(0);
                    recoveryOption.SetResetPeriod(1);
                });
            });

            try
            {
                var result = host.Run();
                // The Topshelf exit code becomes the process exit code.
                Environment.ExitCode = (int)result;

                Log.Info(LoggingMessages.TopShelfReturnCode, result);

                ExceptionlessClient.Default.ProcessQueue();
            }
            catch (Exception exception)
            {
                Log.Error(exception, LoggingMessages.TopShelfException);
            }
        }
    }
}
