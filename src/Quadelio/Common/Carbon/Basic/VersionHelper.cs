using System.Reflection;

namespace Quadelio.Common.Carbon.Basic;

public static class VersionHelper
{
    /// <summary>
    /// The informational version of the running program, or of this library when the program
    /// has none.
    /// </summary>
    public static string InformationalVersion =>
        ReadInformationalVersion(Assembly.GetEntryAssembly()) ?? ReadInformationalVersion(typeof(VersionHelper).Assembly);

    private static string ReadInformationalVersion(Assembly assembly)
    {
        return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    }
}
