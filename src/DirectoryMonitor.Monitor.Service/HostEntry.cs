/*
 * Runs a startup check and exits with code 42 if it fails, sets up the Exceptionless client, then
 * builds a Topshelf host whose service object is HostEntryThread and runs it. The display name,
 * service name and description come from ProductInfo and the entry assembly, and the host's exit
 * code becomes the process exit code.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;

using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;

using Exceptionless;

using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.ServiceConfigurators;

namespace SyroNor.SharePoint.Extensions.DirectoryMonitor.Monitor.Service
{
  /// <summary>
  ///   <p>
  ///     Entry thread for the application.
  ///   </p>
  /// </summary>
  public static class HostEntry
  {
    /// <summary>
    ///   The entry point for this service.
    /// </summary>
    [MTAThread]
    private static void Main()
    {
      if (!NativeMethods.CheckStrongNameValid())
      {
        Environment.Exit(42);
      }

      ExceptionlessClient.Default.Configuration.ReadFromAttributes(typeof(HostEntry).Assembly);
      ExceptionlessClient.Default.Register();

      StartExceptionless();

      IdentityHelper.GetSecureLicenseUserName(PathHelper.UnlockKeysFile);

      var host = HostFactory.New(hostOptionsConfig =>
        {
          hostOptionsConfig.Service<HostEntryThread>(
            hostSettings => { return new HostEntryThread(hostSettings); });
          hostOptionsConfig.SetDisplayName(ProductInfo.ProductName);
          hostOptionsConfig.SetServiceName(ProductInfo.ProcessName);
          // Indexing [0] requires the entry assembly to carry a ProductDescriptionAttribute;
          // without one this throws while the host is being configured, before Run is reached.
          hostOptionsConfig.SetDescription(
            ((ProductDescriptionAttribute)
             Assembly.GetEntryAssembly().GetCustomAttributes(typeof(ProductDescriptionAttribute), false)[0])
              .Description);
          hostOptionsConfig.StartAutomatically();
          hostOptionsConfig.EnablePauseAndContinue();
          hostOptionsConfig.EnableShutdown();
          // Topshelf's RestartService takes a delay in minutes, so each of the first three
          // failures restarts the service after one minute; OnCrashOnly limits this to crashes,
          // and the one-day reset period clears the failure count.
          hostOptionsConfig.EnableServiceRecovery(
            configureRecovery =>
              {
                configureRecovery.RestartService(1);
                configureRecovery.RestartService(1);
                configureRecovery.RestartService(1);
                configureRecovery.OnCrashOnly();
                configureRecovery.SetResetPeriod(1);
              });
        });

      try
      {
        var exitCode = host.Run();
        Environment.ExitCode = (int)exitCode;

        Log.Info("Service result returned {0}", exitCode);

        ExceptionlessClient.Default.ProcessQueue();
      }
      catch (Exception exc)
      {
        Log.Error(exc, "Service run failed.");
      }
    }

    private static void StartExceptionless()
    {
      AppDomain.CurrentDomain.GetAssemblies();
    }
  }
}
