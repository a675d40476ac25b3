/*
 * Exposes the plugin's own version string, kept apart from the assembly version.
 */
using System.Reflection;
[assembly: AssemblyVersion("1.21.39.53050")]

namespace Brarovo.Front.Api.FiskalyService
{
	static class VersionInformation
	{
		internal static string Version => "01.21.07.061";
	}
}
