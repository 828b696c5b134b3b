/*
 * Works with Windows Subsystem for Android apps from the desktop. It caches installed-app info
 * keyed by package id and answers name and icon lookups from that cache. It also starts the
 * settings app, finds the WsaClient process and writes .url desktop shortcuts. Lookups return null
 * or empty until LoadWsaAppInfoDict has finished a refresh, and shortcut icons depend on the same
 * cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IniParser;
using IniParser.Model;
using Quadelio.Blackreef.Core.Contracts.Services;
using Quadelio.Blackreef.Core.Helpers;
using Quadelio.Blackreef.Core.Models;
using WsaLauncher;

namespace Quadelio.Blackreef.Core.Services;

public class WsaService : IWsaService
{
    private const string GuidKey = "{000214A0-0000-0000-C000-000000000046}";

    private const string SectionKey = "InternetShortcut";

    /// <summary>
    /// Limits refreshes of the app dictionary to one at a time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Replaced as a whole when a refresh succeeds rather than edited in place, so readers see
    /// either the old or the new dictionary.
    /// </summary>
    private IDictionary<string, WsaAppInfo> _wsaAppInfoDict;

    public WsaService()
    {
        _wsaAppInfoDict = new ConcurrentDictionary<string, WsaAppInfo>();
    }

    public void LaunchWsaSetting()
    {
        var p = new Process();
        var info = new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = $@"shell:appsFolder\{WsaConstants.PackageFamilyName}!SettingsApp",
        };
        p.StartInfo = info;
        p.Start();
    }

    public async Task SetDesktopShortcutForApp(string packageId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(displayName))
        {
            throw new ArgumentException("packageName is empty");
        }

        await Task.Run(() =>
        {
            var shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) +
                   $"\\{displayName}.url";
            var appIconPath = GetAppIconPathByPackageId(packageId);
            if (!File.Exists(appIconPath))
            {
                appIconPath = string.Empty;
            }

            SetDesktopShortcut(shortcutPath, packageId, appIconPath);
        });
    }

    public WsaAppInfo GetWsaAppInfoByPackageId(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return null;
        }

        return _wsaAppInfoDict.TryGetValue(packageId, out var info) ? info : null;
    }

    public string GetAppNameByPackageId(string packageId)
    {
        var appInfo = GetWsaAppInfoByPackageId(packageId);
        if (appInfo == null)
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(appInfo.AppName) ? string.Empty : appInfo.AppName;
    }

    public string GetAppIconPathByPackageId(string packageId)
    {
        var appInfo = GetWsaAppInfoByPackageId(packageId);
        if (appInfo == null)
        {
            return string.Empty;
        }

        // Falls back to LocalStatePath plus packageId plus ".ico", with environment variables
        // expanded; that file may be absent.
        return !string.IsNullOrWhiteSpace(appInfo.IconPath)
            ? appInfo.IconPath
            : Environment.ExpandEnvironmentVariables(WsaConstants.LocalStatePath + packageId + ".ico");
    }

    public void LoadWsaAppInfoDict()
    {
        try
        {
            // Returns at once while a refresh is in progress instead of queueing another.
            if (_semaphore.CurrentCount == 0)
            {
                return;
            }

            _semaphore.Wait();
            // Returns before the read finishes. The continuation releases the semaphore on every
            // outcome and keeps the old dictionary if the task fails or yields null.
            Task.Factory.StartNew(WsaRegistryReader.GetInstalledWsaApps)
                .ContinueWith(t =>
                  {
                      if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                      {
                          _wsaAppInfoDict = t.Result;
                      }

                      _semaphore.Release();
                  });
        }
        catch (Exception)
        {
        }
    }

    public int GetWsaClientProcessId()
    {
        try
        {
            var processes = Process.GetProcessesByName("WsaClient").ToList();
            // Returns the id of the first WsaClient process, or 0 when none is running or the
            // query throws.
            return !processes.Any() ? 0 : processes.First().Id;
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogException(ex);
            return 0;
        }
    }

    /// <summary>
    /// Writes an INI-format Internet shortcut, skipping blank paths or packages. IconFile is added
    /// only when an icon path is given.
    /// </summary>
    private static void SetDesktopShortcut(string shortcutPath, string packageName, string iconPath = "")
    {
        if (string.IsNullOrWhiteSpace(shortcutPath) || string.IsNullOrWhiteSpace(packageName))
        {
            return;
        }

        var data = new IniData();
        data[GuidKey]["Prop3"] = "19,0";
        data[SectionKey]["IDList"] = string.Empty;
        data[SectionKey]["URL"] = $"wsa://{packageName}/";
        data[SectionKey]["IconIndex"] = "0";
        data[SectionKey]["HotKey"] = "0";
        if (!string.IsNullOrWhiteSpace(iconPath))
        {
            data[SectionKey]["IconFile"] = iconPath;
        }

        var parser = new FileIniDataParser();
        parser.WriteFile(shortcutPath, data);
    }
}
