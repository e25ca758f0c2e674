namespace DirectoryMonitor.Bootstrap
{
	using System;
	using System.Reflection;
	using SyroNor.Core;
	using SyroNor.DirectoryMonitor.Common.Model;

	using Topshelf;

	public static class Program
	{
		internal const string ServiceName = "DirectoryMonitor";

		[MTAThread]
		private static void Main()
		{
			StrongNameChecker.VerifyAssemblySignature();
			Bootstrapper.Initialize();
			if (!InstanceMarkerI.Invoke())
				Environment.Exit(1);
			InitializeDefaults();
			InstanceMarkerAm.Invoke();
			Host host = HostFactory.New(x =>
			                            	{
			                            		x.Service<DirectoryMonitorService>(settings => new DirectoryMonitorService(settings));
			                            		x.SetDisplayName(SyroNorDatabaseMonitorProduct.Name);
			                            		x.SetServiceName("SyroNorDatabaseMonitor");
			                            		x.SetDescription(((AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof (AssemblyDescriptionAttribute), false)[0]).
			                            		                 	Description);
			                            		x.StartAutomatically();
			                            		x.EnablePauseAndContinue();
			                            		x.EnableShutdown();
			                            		x.EnableServiceRecovery(rc =>
			                            		                        	{
			                            		                        		rc.RestartService(delayInMinutes: 1);

			                            		                        		rc.RestartService(delayInMinutes: 1);

			                            		                        		rc.RestartService(delayInMinutes: 1);

			                            		                        		rc.OnCrashOnly();

			                            		                        		// set the reset interval to one day
			                            		                        		rc.SetResetPeriod(days: 1);
			                            		                        	});
			                            	});
			try
			{
				TopshelfExitCode exitCode = host.Run();
				Environment.ExitCode = (int)exitCode;
				InstanceMarkerAj.Invoke("Service host exited with code {0}.", new object[] { exitCode });
			}
			catch (Exception ex)
			{
				InstanceMarkerC.Invoke(ex, "The service host failed to run.", new object[0]);
			}
		}

		private static void InitializeDefaults()
		{
			DefaultMarkerA.Default.Invoke();
		}
	}
}
