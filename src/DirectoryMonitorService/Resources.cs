namespace SyroNor.DirectoryMonitor.Service
{
	public static class Resources
	{
		public const string ServiceDisplayName = "Directory Monitor";
		public const string ServiceName = "DirectoryMonitorService";

		public const string ServiceExitingWithCode = "Service exiting with code {0}.";
		public const string ServiceThrewException = "Service threw an exception.";

		public const string ServiceStarting = "Service '{0}' is starting.";
		public const string ServiceErrorStarting = "Service '{0}' experienced a fatal error while starting.";
		public const string ServiceStarted = "Service '{0}' has started. Version {1}, {2}, OS version {3}.";

		public const string ServiceStopping = "Service '{0}' is stopping.";
		public const string ServiceErrorStopping = "Service '{0}' experienced a fatal error while stopping.";
		public const string ServiceStopped = "Service '{0}' has stopped.";

		public const string ServiceContinuing = "Service '{0}' is continuing.";
		public const string AttemptReestablishingMonitoring = "Attempting to re-establish monitoring of '{0}'.";
		public const string ServiceErrorContinuing = "Service '{0}' experienced a fatal error while continuing.";
		public const string ServiceContinued = "Service '{0}' has continued.";

		public const string ServicePausing = "Service '{0}' is pausing.";
		public const string StoppingMonitoring = "Stopping monitoring of '{0}'.";
		public const string ServiceErrorPausing = "Service '{0}' experienced a fatal error while pausing.";
		public const string ServicePaused = "Service '{0}' has paused.";

		public const string ServiceShutdown = "Service '{0}' is shutting down.";

		public const string PluginError = "A monitor reported an error.";
		public const string MonitorsLoaded = "Loaded {0} monitor(s) from '{1}'.";
		public const string MonitoringDirectory = "Monitoring directory '{0}'.";
		public const string UnableToMonitorDirectory = "Unable to monitor directory '{0}'; trying again in {1} seconds.";
	}
}
