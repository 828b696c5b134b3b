/*
 * Supplies app metadata for an about view. The CrisperInfo and the informational version are read
 * once into static fields when the type initialises. GetDependencyList returns the third-party
 * components with their authors and links.
 */
using System.Collections.Generic;
using Quadelio.Blackreef.Core.Contracts.Services;
using Quadelio.Blackreef.Core.Models;
using Quadelio.Common.Carbon.Basic;

namespace Quadelio.Blackreef.Core.Services;

public class InfoService : IInfoService
{
    /// <summary>
    /// Static, so every InfoService instance shares this value and it is computed only once per
    /// process.
    /// </summary>
    private static readonly CrisperInfo Info = CrisperHelper.GetCallingAssemblyCrisperInfo();

    private static readonly string Version = VersionHelper.InformationalVersion;

    public CrisperInfo CrisperInfo => Info;

    /// <summary>
    /// Fixed for the life of the process, because the static field is assigned only at type
    /// initialisation.
    /// </summary>
    public string AppVersion => Version;

    /// <summary>
    /// Builds a new list on each call, so a caller may change it without affecting other callers;
    /// entries keep the order written here.
    /// </summary>
    public List<DependencyInfo> GetDependencyList()
    {
        return new List<DependencyInfo>
        {
            new(".NET", "Microsoft", "https://dotnet.microsoft.com/"),
            new("adb", "Google", "https://developer.android.com/studio/command-line/adb"),
            new("Windows App SDK", "Microsoft", "https://learn.microsoft.com/en-us/windows/apps/windows-app-sdk/"),
            new("MVVM Toolkit", "Microsoft", "https://learn.microsoft.com/en-us/windows/communitytoolkit/mvvm/introduction"),
            new("WinUI", "Microsoft", "https://microsoft.github.io/microsoft-ui-xaml/"),
            new("WinUIEx", "Morten Nielsen", "https://dotmorten.github.io/WinUIEx/"),
            new("C#/WinRT", "Microsoft", "https://github.com/microsoft/CsWinRT"),
            new("Microsoft.Extensions.Hosting", "Microsoft", "https://www.nuget.org/packages/Microsoft.Extensions.Hosting"),
            new("AdvancedSharpAdbClient", "yungd1plomat", "https://github.com/yungd1plomat/AdvancedSharpAdbClient"),
            new("SharpAdbClient", "quamotion", "https://github.com/quamotion/madb"),
            new("AndroidXml", "quamotion", "https://github.com/quamotion/androidxmldotnet"),
            new("SharpCompress", "Adam Hathcock", "https://github.com/adamhathcock/sharpcompress"),
            new("Segoe Fluent Icons", "Microsoft", "https://learn.microsoft.com/en-us/windows/apps/design/style/segoe-fluent-icons-font"),
            new("ini-parser", "rickyah", "https://github.com/rickyah/ini-parser"),
        };
    }
}
