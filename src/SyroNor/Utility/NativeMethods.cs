using System.Reflection;

namespace SyroNor.Utility
{
	public static class NativeMethods
	{
		// True when the entry assembly carries a strong name, that is a non-empty public key token.
		public static bool CheckStrongNameValid()
		{
			var token = Assembly.GetEntryAssembly()?.GetName().GetPublicKeyToken();

			return token != null && token.Length > 0;
		}
	}
}
