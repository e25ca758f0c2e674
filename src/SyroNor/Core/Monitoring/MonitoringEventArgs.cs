using System;
using System.IO;

namespace SyroNor.Core.Monitoring
{
	public class MonitoringEventArgs : EventArgs
	{
		public MonitoringEventArgs( WatcherChangeTypes changeType, string fullPath )
		{
			ChangeType = changeType;
			FullPath = fullPath;
		}

		public WatcherChangeTypes ChangeType { get; }

		public string FullPath { get; }
	}
}
