using System;

namespace DirectoryMonitor.Bootstrap
{
internal class AssemblyInfoAttribute : global::System.Attribute
{
	public AssemblyInfoAttribute(string str)
	{
	}
}
}
