using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SyroNor.Core.Monitoring;
using SyroNor.DirectoryMonitor.Common;
using Xunit;

namespace SyroNor.DirectoryMonitor.Service.Tests
{
	// Behind the licence check: the monitor manager, its monitors and the events manager wired as the component wires them.
	public class MonitoringTests : IDisposable
	{
		private readonly string _root = Path.Combine( Path.GetTempPath(), "dms-tests-" + Guid.NewGuid().ToString( "N" ) );
		private readonly PathHelper _pathHelper = new PathHelper( Guid.NewGuid().ToString( "N" ) );
		private readonly EventsManager _eventsManager;
		private readonly MonitorManager _monitorManager;
		private readonly ConcurrentQueue<Exception> _errors = new ConcurrentQueue<Exception>();
		private int _reloads;

		public MonitoringTests()
		{
			Directory.CreateDirectory( _root );
			_eventsManager = new EventsManager( _pathHelper );
			_monitorManager = new MonitorManager( _pathHelper, () => Interlocked.Increment( ref _reloads ) );
		}

		public void Dispose()
		{
			_monitorManager.Dispose();
			Directory.Delete( _root, true );
		}

		private FileSystemMonitor[] Load( Func<object, MonitoringEventArgs, bool> monitoringHandler, params string[] settingsLines )
		{
			File.WriteAllLines( _pathHelper.MonitoringSettingsFile, settingsLines );
			_monitorManager.Load( monitoringHandler, ( sender, e ) => { _errors.Enqueue( e.Error ); }, null );

			return _monitorManager.Monitors.ToArray();
		}

		private bool EventRecorded( string path )
		{
			var watch = Stopwatch.StartNew();

			while ( watch.ElapsedMilliseconds < 10000 )
			{
				if ( File.Exists( _pathHelper.EventsFile ) && File.ReadAllLines( _pathHelper.EventsFile ).Any( line => line.EndsWith( "\tCreated\t" + path ) ) )
				{
					return true;
				}

				Thread.Sleep( 50 );
			}

			return false;
		}

		[Fact]
		public void MonitorsRecordFileChangesInTheEventsFile()
		{
			var watched = Directory.CreateDirectory( Path.Combine( _root, "watched" ) ).FullName;
			var missing = Path.Combine( _root, "missing" );

			var monitors = Load( ( sender, e ) => { return _eventsManager.Save( e ); }, watched, "", missing );

			Assert.Equal( new[] { watched, missing }, monitors.Select( monitor => monitor.DirectoryPath ) );
			Assert.True( monitors[0].StartMonitoring() );
			Assert.False( monitors[1].StartMonitoring() );

			var created = Path.Combine( watched, "new.txt" );
			File.WriteAllText( created, "data" );

			Assert.True( EventRecorded( created ) );

			_monitorManager.Dispose();

			Assert.False( monitors[0].IsMonitoring );
		}

		[Fact]
		public void CheckAvailabilityFollowsDirectoriesAndReloadsChangedSettings()
		{
			var first = Directory.CreateDirectory( Path.Combine( _root, "first" ) ).FullName;
			var second = Path.Combine( _root, "second" );

			var monitors = Load( ( sender, e ) => { return _eventsManager.Save( e ); }, first, second );
			monitors[0].StartMonitoring();

			Directory.CreateDirectory( second );
			_monitorManager.CheckAvailability( null );
			Assert.True( monitors[1].IsMonitoring );

			Directory.Delete( first );
			_monitorManager.CheckAvailability( null );
			Assert.False( monitors[0].IsMonitoring );

			// A changed settings file is reloaded and nothing else is done that round.
			Thread.Sleep( 50 );
			Directory.CreateDirectory( first );
			File.WriteAllLines( _pathHelper.MonitoringSettingsFile, new[] { first } );
			_monitorManager.CheckAvailability( null );
			Assert.Equal( 1, _reloads );
			Assert.False( monitors[0].IsMonitoring );
		}

		[Fact]
		public void AThrowingHandlerReachesThePluginErrorHandlerAndMonitoringGoesOn()
		{
			var watched = Directory.CreateDirectory( Path.Combine( _root, "watched" ) ).FullName;
			var failure = new InvalidOperationException( "handler failed" );

			var monitors = Load(
				( sender, e ) =>
				{
					if ( e.FullPath.EndsWith( "bad.txt" ) )
					{
						throw failure;
					}

					return _eventsManager.Save( e );
				}, watched );
			monitors[0].StartMonitoring();

			File.WriteAllText( Path.Combine( watched, "bad.txt" ), "data" );
			var good = Path.Combine( watched, "good.txt" );
			File.WriteAllText( good, "data" );

			Assert.True( EventRecorded( good ) );
			Assert.Contains( failure, _errors );
		}
	}
}
