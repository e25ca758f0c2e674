/*
 * Answers the availability check by returning DefaultMarkerC.Default() directly, adding no logic
 * of its own.
 */
namespace DirectoryMonitor.Bootstrap
{
internal static class WinTrustHelper
{
	internal static bool IsTrustProviderAvailable()
	{
		return DefaultMarkerC.Default();
	}
}
}
