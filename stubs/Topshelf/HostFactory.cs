// A small replacement for the Topshelf package, which NuGet does not serve here: own code written from the callers
// in Program.cs and DirectoryMonitorServiceComponent.cs, with only the members they use. It runs the service from
// the console, as Topshelf does; there is no install or uninstall. The settings that only the Windows service manager
// reads (start mode, pause and shutdown acceptance, recovery, service name, description) are kept and have no effect.
using System;
using Topshelf.Runtime;

namespace Topshelf
{
	public static class HostFactory
	{
		public static Host New( Action<HostConfigurator> configure )
		{
			var configurator = new HostConfigurator();

			configure( configurator );

			return new Host( configurator );
		}
	}

	public class HostConfigurator
	{
		public Func<HostSettings, ServiceControl> ServiceFactory { get; private set; }

		public string DisplayName { get; private set; }

		public string ServiceName { get; private set; }

		public string Description { get; private set; }

		public bool StartsAutomatically { get; private set; }

		public bool CanPauseAndContinue { get; private set; }

		public bool CanShutdown { get; private set; }

		public ServiceRecoveryConfigurator Recovery { get; private set; }

		public void Service<T>( Func<HostSettings, T> serviceFactory ) where T : class, ServiceControl
		{
			ServiceFactory = serviceFactory;
		}

		public void SetDisplayName( string displayName )
		{
			DisplayName = displayName;
		}

		public void SetServiceName( string serviceName )
		{
			ServiceName = serviceName;
		}

		public void SetDescription( string description )
		{
			Description = description;
		}

		public void StartAutomatically()
		{
			StartsAutomatically = true;
		}

		public void EnablePauseAndContinue()
		{
			CanPauseAndContinue = true;
		}

		public void EnableShutdown()
		{
			CanShutdown = true;
		}

		public void EnableServiceRecovery( Action<ServiceRecoveryConfigurator> configure )
		{
			Recovery = new ServiceRecoveryConfigurator();

			configure( Recovery );
		}
	}

	public class ServiceRecoveryConfigurator
	{
		public int RestartDelayInMinutes { get; private set; }

		public int ResetPeriodInDays { get; private set; }

		public void RestartService( int delayInMinutes )
		{
			RestartDelayInMinutes = delayInMinutes;
		}

		public void SetResetPeriod( int days )
		{
			ResetPeriodInDays = days;
		}
	}
}
