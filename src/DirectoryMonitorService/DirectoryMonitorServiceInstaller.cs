/*
 * Installs or uninstalls named instances of a service by launching the assembly that contains this
 * class with install or uninstall arguments through CommandPromptUtility. Each method builds one
 * argument string with invariant-culture formatting and returns the result of ExecuteCommand as it
 * is. The account is chosen only by the -username and -password arguments.
 */
using System;
using System.Globalization;
using SyroNor.DirectoryMonitor.Common.Utility;
using DirectoryMonitor.Bootstrap;

namespace SyroNor.DirectoryMonitor.Service
{
	public static class DirectoryMonitorServiceInstaller
	{
		#region [ Methods ]
		
		public static string InstallAsUser(string instanceName, string userName, string password)
		{
			// A null password becomes empty, and each percent sign gets a caret prefix, so "a%b"
			// is passed as "a^%b"; the user name is wrapped in quotes.
			return CommandPromptUtility.ExecuteCommand(typeof(DirectoryMonitorServiceInstaller).Assembly.Location, String.Format(CultureInfo.InvariantCulture, "install -instance {0} -username \"{1}\" -password {2}",
				instanceName, userName, (password ?? String.Empty).Replace("%", "^%")), null, TextHolder.Text);
		}

		public static string InstallAsLocalSystem(string instanceName)
		{
			return CommandPromptUtility.ExecuteCommand(typeof(DirectoryMonitorServiceInstaller).Assembly.Location, String.Format(CultureInfo.InvariantCulture, "install -instance {0}", instanceName), null, TextHolder.Text);
		}

		public static string InstallAsNetworkService(string instanceName)
		{
			// The escaped backslash yields the account name NT AUTHORITY\NETWORK SERVICE inside
			// quotes.
			return CommandPromptUtility.ExecuteCommand(typeof(DirectoryMonitorServiceInstaller).Assembly.Location, String.Format(CultureInfo.InvariantCulture, "install -instance {0} -username \"NT AUTHORITY\\NETWORK SERVICE\"", instanceName), null, TextHolder.Text);
		}

		public static string Uninstall(string instanceName)
		{
			return CommandPromptUtility.ExecuteCommand(typeof(DirectoryMonitorServiceInstaller).Assembly.Location, String.Format(CultureInfo.InvariantCulture, "uninstall -instance {0}", instanceName), null, TextHolder.Text);
		}

		#endregion
	}
}
