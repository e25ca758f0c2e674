// Part of the small replacement for the Topshelf package (not served by NuGet here); see HostFactory.cs.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Topshelf.Runtime;

namespace Topshelf
{
	public class Host : HostControl
	{
		private readonly HostConfigurator _configurator;
		private readonly ManualResetEventSlim _stopRequested = new ManualResetEventSlim();

		public Host( HostConfigurator configurator )
		{
			_configurator = configurator;
		}

		// Runs the service from the console: "-instance NAME" names the instance; Ctrl+C, SIGTERM or Stop() ends it.
		public TopshelfExitCode Run()
		{
			var args = Environment.GetCommandLineArgs();
			var instanceIndex = Array.IndexOf( args, "-instance" );

			var settings = new HostSettings
			{
				InstanceName = instanceIndex >= 0 && instanceIndex + 1 < args.Length ? args[instanceIndex + 1] : null,
				DisplayName = _configurator.DisplayName
			};

			var service = _configurator.ServiceFactory( settings );

			if ( service.Start( this ) == false )
			{
				Console.WriteLine( "The service '{0}' failed to start.", settings.DisplayName );

				return TopshelfExitCode.StartServiceFailed;
			}

			Console.WriteLine( "The service '{0}' is running; press Ctrl+C to stop it.", settings.DisplayName );

			Console.CancelKeyPress += ( sender, e ) =>
			{
				e.Cancel = true;
				Stop();
			};

			using ( PosixSignalRegistration.Create( PosixSignal.SIGTERM, context =>
			{
				context.Cancel = true;
				Stop();
			} ) )
			{
				_stopRequested.Wait();
			}

			service.Stop( this );

			return TopshelfExitCode.Ok;
		}

		public void Stop()
		{
			_stopRequested.Set();
		}
	}
}
