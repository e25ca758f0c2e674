using System;
using System.Globalization;

namespace SyroNor.Core.Logging
{
	public static class Log
	{
		public static void InfoFormat( string format, params object[] args )
		{
			Write( "INFO", string.Format( CultureInfo.InvariantCulture, format, args ), null );
		}

		public static void WarnFormat( string format, params object[] args )
		{
			Write( "WARN", string.Format( CultureInfo.InvariantCulture, format, args ), null );
		}

		public static void FatalFormat( Exception exception, string format, params object[] args )
		{
			Write( "FATAL", string.Format( CultureInfo.InvariantCulture, format, args ), exception );
		}

		public static void Error( string message, Exception exception )
		{
			Write( "ERROR", message, exception );
		}

		private static void Write( string level, string message, Exception exception )
		{
			var line = DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) + " " + level + " " + message;

			if ( exception != null )
			{
				line += " " + exception.GetType().FullName + ": " + exception.Message.ReplaceLineEndings( " " );
			}

			Console.WriteLine( line );
		}
	}
}
