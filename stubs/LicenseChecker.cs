// Stand-in for the maker's licence verification, which is not in this repository and can't be had.
// It refuses every licence file: no key, setting or test hook makes it pass.
namespace SyroNor.Utility
{
	public static class LicenseChecker
	{
		public static bool VerifyLicenseFile( string licenseFile, string key )
		{
			return false;
		}
	}
}
