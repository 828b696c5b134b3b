using System.Reflection;
using System.Runtime.CompilerServices;

namespace Quadelio.Common.Carbon.Basic;

/// <summary>
/// Reads the identity of an assembly from the attributes that the build writes into it.
/// </summary>
public static class CrisperHelper
{
    /// <summary>
    /// Describes the assembly whose code calls this method; not inlined, so that the caller is
    /// the real one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CrisperInfo GetCallingAssemblyCrisperInfo()
    {
        var assembly = Assembly.GetCallingAssembly();
        return new CrisperInfo
        {
            Name = assembly.GetName().Name ?? string.Empty,
            Product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty,
            Company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty,
            Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty,
        };
    }
}
