/*
 * Builds a table of subsystem apps from the current user's uninstall registry entries, keyed by
 * subkey name.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Quadelio.Blackreef.Core.Models;

namespace WsaLauncher;

internal class WsaRegistryReader
{
    public static IDictionary<string, WsaAppInfo> GetInstalledWsaApps()
    {
        using var uninstallKey = Registry.CurrentUser.OpenSubKey(WsaConstants.UninstallRegistryPath);

        // A missing uninstall key yields an empty dictionary, not null.
        if (uninstallKey == null)
        {
            return new Dictionary<string, WsaAppInfo>();
        }

        var appDict = new Dictionary<string, WsaAppInfo>();
        var subKeyNames = uninstallKey.GetSubKeyNames();
        foreach (var subKeyName in subKeyNames)
        {
            if (string.IsNullOrWhiteSpace(subKeyName))
            {
                continue;
            }
            using var key = uninstallKey.OpenSubKey(subKeyName);
            // Only subkeys with an AndroidPackageName value count; its content is not read, and
            // the subkey name becomes PackageName.
            if (key?.GetValue("AndroidPackageName") == null)
            {
                continue;
            }

            // Missing or non-string DisplayIcon and DisplayName values become empty strings.
            var info = new WsaAppInfo()
            {
                PackageName = subKeyName,
                IconPath = key.GetValue("DisplayIcon") as string ?? string.Empty,
                AppName = key.GetValue("DisplayName") as string ?? string.Empty
            };
            appDict[subKeyName] = info;
        }

        return appDict;
    }
}
