/*
 * Runs DirectoryMonitorServiceComponent as a Windows service through Topshelf, once a strong-name
 * check passes; if it fails, the process exits with code 1. Main sets the names, description,
 * automatic start, pause and shutdown handling and recovery, then runs the host and uses its
 * result as the exit code.
 */
using System;
using System.Reflection;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;
using Topshelf;

namespace SyroNor.DirectoryMonitor.Service
{
	public static class Program
	{
		public static void Main( string[] args )
		{
			if ( NativeMethods.CheckStrongNameValid() == false )
			{
				Environment.Exit( 1 );
			}

			var host = HostFactory.New(
				hostConfigurator =>
				{
					hostConfigurator.Service<DirectoryMonitorServiceComponent>(
						serviceManager =>
						new DirectoryMonitorServiceComponent( serviceManager ) );

					hostConfigurator.SetDisplayName( Resources.ServiceDisplayName );
					hostConfigurator.SetServiceName( Resources.ServiceName );
					hostConfigurator.SetDescription(
						((AssemblyDescriptionAttribute) Assembly.GetEntryAssembly().GetCustomAttributes( typeof ( AssemblyDescriptionAttribute ), false )[0]).Description );

					hostConfigurator.StartAutomatically();
					hostConfigurator.EnablePauseAndContinue();
					hostConfigurator.EnableShutdown();

					hostConfigurator.EnableServiceRecovery( recoveryConfigurator =>
						{
							// Restart one minute after a failure; the failure count resets after
							// one day.
							recoveryConfigurator.RestartService( 1 );
							recoveryConfigurator.SetResetPeriod( 1 );
						} );
				} );

			try
			{
				var rc = host.Run();
				Environment.ExitCode = (int) rc;

				Log.InfoFormat( Resources.ServiceExitingWithCode, rc );
			}
			catch ( Exception ex )
			{
				// The exception is logged and not rethrown, so ExitCode is not set from a host
				// result.
				Log.Error( Resources.ServiceThrewException, ex );
			}
		}
	}
}
