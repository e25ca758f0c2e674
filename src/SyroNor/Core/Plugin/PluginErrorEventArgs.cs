using System;

namespace SyroNor.Core.Plugin
{
	public class PluginErrorEventArgs : EventArgs
	{
		public PluginErrorEventArgs( Exception error )
		{
			Error = error;
		}

		public Exception Error { get; }
	}
}
