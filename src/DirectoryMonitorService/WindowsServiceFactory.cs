/*
 * Sets up trace logging and error reporting, checks the strong-name signature, widens the TLS
 * protocols, then builds a Topshelf host around WindowsService and runs it until the service
 * exits. The host's exit value becomes the process exit code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Exceptionless;
using Topshelf;
using Topshelf.HostConfigurators;
using Topshelf.ServiceConfigurators;

namespace SyroNor.DirectoryMonitorService
{
	/// <summary>
	/// Static class that is used to build, install and start the service.
	/// </summary>
#pragma warning disable 1591
	public static class WindowsServiceFactory
#pragma warning restore 1591
	{
		/// <summary>
		/// Hosts the Monitor Window Service, Installs if it is not installed, builds if it
		/// does not exist and starts the service.
		/// </summary>
		[MTAThread]
		private static void Main()
		{
			Log.RegisterTraceLogListener();
			ExceptionlessHelper.SetServiceProperties();

			// A failed signature check ends the process with -2 before Exceptionless is
			// configured, so nothing is reported.
			if (!NativeMethods.CheckStrongNameValid())
			{
				Environment.Exit(-2);
			}

			ExceptionlessClient.Default.Configuration.ReadFromAttributes(Assembly.GetExecutingAssembly(), typeof(WindowsServiceFactory).Assembly);
			ExceptionlessClient.Default.Register();

			EnableTlsVersions();

			CoreAssembly.ContainsGeneratedKeys(PathHelper.UnlockKeysFile);

			var host =
				 HostFactory.New(
					  x =>
							{
								// The host builds WindowsService from its HostSettings and sends
								// its Start, Stop, Pause, Continue, Shutdown and custom commands
								// there.
								x.Service(settings => new WindowsService(settings));
								x.SetDisplayName(ProductInfo.ProductName);
							  x.SetServiceName(ProductInfo.FileName);
								x.SetDescription(((AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description);

								x.StartAutomatically();
								x.EnablePauseAndContinue();
								x.EnableShutdown();
								x.EnableServiceRecovery(recovery =>
												{
													recovery.RestartService(3500);
													recovery.OnCrashOnly();
												});
							});

			try
			{
				// Run blocks until the service stops.
				var exitCode = host.Run();
				Environment.ExitCode = (int)exitCode;
				Log.Info("Host run value: {0}.  The service has exited.", exitCode);
				// Flushes queued error reports before the process ends, but only on the normal
				// exit path.
				ExceptionlessClient.Default.ProcessQueue();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Windows service host encountered a fatal exception.  Details: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Enable more TLS protocols (1.1) if .NET 4.5.
		/// </summary>
		private static void EnableTlsVersions()
		{
			try
			{
				// Enum.Parse throws if this runtime's SecurityProtocolType has no Tls12 member,
				// which skips the next line and leaves the protocols as they are.
				Enum.Parse(typeof(SecurityProtocolType), "Tls12");

				// The OR keeps the protocols already enabled and adds TLS 1.1 and 1.2.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
			}
			catch (Exception ex)
			{
				Log.Warn(ex, "EnableTlsVersions, Security Protocols not supported and will remain unchanged.");
			}
		}
	}
}
