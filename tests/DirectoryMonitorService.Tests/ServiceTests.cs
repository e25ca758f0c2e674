using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Topshelf;
using Topshelf.Runtime;
using Xunit;

namespace SyroNor.DirectoryMonitor.Service.Tests
{
	public class ServiceTests
	{
		private class RecordingHostControl : HostControl
		{
			public int StopCalls;

			public void Stop()
			{
				StopCalls++;
			}
		}

		private static DirectoryMonitorServiceComponent NewComponent()
		{
			return new DirectoryMonitorServiceComponent( new HostSettings { InstanceName = Guid.NewGuid().ToString( "N" ), DisplayName = Resources.ServiceDisplayName } );
		}

		[Fact]
		public async Task StartingTheServiceLogsAndFailsOnTheRefusedLicence()
		{
			var startInfo = new ProcessStartInfo( "dotnet" ) { RedirectStandardOutput = true };
			startInfo.ArgumentList.Add( typeof( Program ).Assembly.Location );
			startInfo.ArgumentList.Add( "-instance" );
			startInfo.ArgumentList.Add( Guid.NewGuid().ToString( "N" ) );

			using var process = Process.Start( startInfo );
			using var timeout = new CancellationTokenSource( 60000 );
			var output = await process.StandardOutput.ReadToEndAsync( timeout.Token );
			await process.WaitForExitAsync( timeout.Token );

			Assert.Contains( "INFO Service 'Directory Monitor' is starting.", output );
			Assert.Contains( "The service 'Directory Monitor' failed to start.", output );
			Assert.Contains( "Service exiting with code StartServiceFailed.", output );
			Assert.Equal( (int) TopshelfExitCode.StartServiceFailed, process.ExitCode );
		}

		[Fact]
		public void RefusedLicenceStopsStartPauseAndContinue()
		{
			var component = NewComponent();
			var hostControl = new RecordingHostControl();

			Assert.False( component.Start( hostControl ) );
			Assert.Equal( 0, hostControl.StopCalls );

			Assert.False( component.Pause( hostControl ) );
			Assert.Equal( 1, hostControl.StopCalls );

			Assert.False( component.Continue( hostControl ) );
			Assert.Equal( 2, hostControl.StopCalls );
		}

		[Fact]
		public void StopAndShutdownReleaseTheService()
		{
			var component = NewComponent();
			var hostControl = new RecordingHostControl();

			Assert.True( component.Stop( hostControl ) );

			component.Shutdown( hostControl );

			Assert.Equal( 0, hostControl.StopCalls );
		}
	}
}
