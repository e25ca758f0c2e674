/*
 * Internal attribute taking one string argument, which its empty constructor never stores.
 */
using System;

namespace DirectoryMonitor.Bootstrap
{
internal class AssemblyInfoAttribute : Attribute
{
	public AssemblyInfoAttribute(string str)
	{
	}
}
}
