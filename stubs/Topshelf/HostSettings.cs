// Part of the small replacement for the Topshelf package (not served by NuGet here); see HostFactory.cs.
namespace Topshelf.Runtime
{
	public class HostSettings
	{
		public string InstanceName { get; set; }

		public string DisplayName { get; set; }
	}
}
