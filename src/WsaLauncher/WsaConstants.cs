/*
 * Fixed values for reaching and locating the subsystem: ADB endpoint, registry and install paths,
 * launch argument prefix and the Linux path separator.
 */
namespace WsaLauncher;

internal class WsaConstants
{
    internal static string LocalHost = "127.0.0.1";
    internal static int AdbPort = 58526;
    internal static string SubsystemName = "Subsystem_for_Android";
    internal static string PathSeparator = "/";
    internal static string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    internal static string PackageFamilyName = "MicrosoftCorporationII.WindowsSubsystemForAndroid_8wekyb3d8bbwe";
    /// <summary>
    /// This and LocalStatePath keep %USERPROFILE% unexpanded; LocalStatePath ends in a backslash so
    /// names can be appended.
    /// </summary>
    internal static string WsaClientPath = @"%USERPROFILE%\AppData\Local\Microsoft\WindowsApps\" + PackageFamilyName +
                                           @"\WsaClient.exe";

    /// <summary>
    /// <code>/launch wsa://</code>
    /// </summary>
    internal static string LaunchArgsPrefix = @$"/launch wsa://";
    internal static string LocalStatePath = @$"%USERPROFILE%\AppData\Local\Packages\{PackageFamilyName}" + @"\LocalState\";
}
