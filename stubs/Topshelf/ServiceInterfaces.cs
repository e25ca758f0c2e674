// Part of the small replacement for the Topshelf package (not served by NuGet here); see HostFactory.cs.
namespace Topshelf
{
	public interface ServiceControl
	{
		bool Start( HostControl hostControl );

		bool Stop( HostControl hostControl );
	}

	public interface ServiceSuspend
	{
		bool Pause( HostControl hostControl );

		bool Continue( HostControl hostControl );
	}

	public interface ServiceShutdown
	{
		void Shutdown( HostControl hostControl );
	}

	public interface HostControl
	{
		void Stop();
	}

	public enum TopshelfExitCode
	{
		Ok = 0,
		StartServiceFailed = 1
	}
}
