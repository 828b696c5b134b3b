/*
 * Manages a local adb server and an adb client that talks to one Android device reached at a fixed
 * local host and port, and runs app, process, file and info operations on it through shell
 * commands and sync transfers. The constructor starts the server before creating the client, then
 * ConnectWsaAsync must find the device and store it in _deviceData, which every device operation
 * reads. Each public device operation first calls CheckWsaOnline and, when that fails, returns an
 * empty or false result or throws. Shell output is collected in a ConsoleOutputReceiver and parsed
 * by AdbOutputParser, and app names and icons come from the injected service.
 */
using AdvancedSharpAdbClient;
using AdvancedSharpAdbClient.DeviceCommands;
using Quadelio.Blackreef.Core;
using Quadelio.Blackreef.Core.Contracts.Services;
using Quadelio.Blackreef.Core.Helpers;
using Quadelio.Blackreef.Core.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using WsaLauncher;

namespace Quadelio.Blackreef.Core.Services;

public class AdbService : IAdbService
{
    private readonly IWsaService _wsaService;
    private readonly AdvancedAdbClient _client;
    /// <summary>
    /// Set only by ConnectWsaAsync; it holds the device snapshot from that call, so its State is
    /// never refreshed.
    /// </summary>
    private DeviceData _deviceData;
    /// <summary>
    /// Number of connect attempts in ConnectWsaAsync, each followed by a one second wait.
    /// </summary>
    const int CONNECT_RETRY_TIME = 3;

    public AdbService(IWsaService wsaService)
    {
        _wsaService = wsaService;
        // The server is started before the client is built, so the client has a server to reach
        // from its first call.
        StartAdbServer();
        _client = new();
    }

    /// <summary>
    /// Returns true when any process named adb exists, and also when enumerating processes throws,
    /// so callers go on and let the adb calls themselves succeed or fail.
    /// </summary>
    private bool IsAdbProcessExisted()
    {
        //adb server 无法区分属于谁的
        try
        {
            if (!Process.GetProcessesByName("adb").ToList().Any())
            {
                return false;
            }
        }
        catch (Exception)
        {
            //可能权限不足, 此处无法终止
        }
        return true;
    }

    /// <summary>
    /// Prefers adb\adb.exe under the application base directory. It falls back to adb.exe resolved
    /// against the current working directory only when the bundled copy is missing and that file
    /// exists; otherwise the bundled path is still passed.
    /// </summary>
    public void StartAdbServer()
    {
        var adbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb\\adb.exe");
        if (!File.Exists(adbPath) && File.Exists("adb.exe"))
        {
            adbPath = "adb.exe";
        }
        AdbServer.Instance.StartServer(adbPath, false);
    }

    /// <summary>
    /// Skips the kill when no adb process is found, and ignores any failure from the kill request.
    /// </summary>
    public void KillAdbServer()
    {
        if (!IsAdbProcessExisted())
        {
            return;
        }
        try
        {
            _client.KillAdb();
        }
        catch (Exception)
        {
        }
    }

    public void RestartAdbServer()
    {
        AdbServer.Instance.RestartServer();
    }

    /// <summary>
    /// Returns null when no adb process exists, when the server reports it is not running, or when
    /// the status query throws (the exception is logged).
    /// </summary>
    public Version? GetAdbServerVersion()
    {
        try
        {
            if (!IsAdbProcessExisted())
            {
                return null;
            }
            var status = AdbServer.Instance.GetStatus();
            if (!status.IsRunning)
            {
                return null;
            }
            return status.Version;
        }
        catch (Exception ex)
        {
            ExceptionHelper.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Needs a reachable server and a stored device whose cached state is Online; it does not query
    /// the device again.
    /// </summary>
    public bool CheckWsaOnline()
    {
        var adbVersion = GetAdbServerVersion();
        if (adbVersion != null)
        {
            return _deviceData != null && DeviceState.Online.Equals(_deviceData.State);
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the device serial only when an environment variable query succeeds and is non-empty;
    /// a failed query or an empty result gives null.
    /// </summary>
    public string? TestConnectivity()
    {
        if (!CheckWsaOnline())
        {
            return null;
        }
        try
        {
            var envInfo = _client.GetEnvironmentVariables(_deviceData);
            if (envInfo != null && envInfo.Count > 0)
            {
                return _deviceData.Serial;
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    public async Task<string> GetAdbVersion()
    {
        if (!CheckWsaOnline())
        {
            throw new Exception("WSA not connected!");
        }
        // Prefixes the number the client reports, so 41 becomes "1.0.41".
        return await Task.Run(() => $"1.0.{_client.GetAdbVersion()}");
    }

    /// <summary>
    /// Returns null without connecting when GetAdbServerVersion finds no running server. On success
    /// the match is stored in _deviceData and its model and product are returned; after all three
    /// attempts fail, null is returned and the stored device stays as it was.
    /// </summary>
    public async Task<DeviceInfo?> ConnectWsaAsync()
    {
        if (GetAdbServerVersion() == null)
        {
            return null;
        }
        var deviceSerial = string.Empty;
        //一共三轮, 每轮1秒, 所以最多3秒
        for (int i = 0; i < CONNECT_RETRY_TIME; i++)
        {
            _client.Connect(new DnsEndPoint(WsaConstants.LocalHost, WsaConstants.AdbPort));
            deviceSerial = $"{WsaConstants.LocalHost}:{WsaConstants.AdbPort}";
            // Gives the connection a second to settle before the device list is read, so the loop
            // waits at most about three seconds.
            await Task.Delay(TimeSpan.FromSeconds(1));
            // Matches are tried in priority order: serial, model and online state together; then
            // serial and online; then model and online, so a device listed under another serial is
            // still found.
            var rightDeviceData = _client.GetDevices().FirstOrDefault(d => d.Serial.Equals(deviceSerial) && d.Model.Contains(WsaConstants.SubsystemName) && DeviceState.Online.Equals(d.State));
            if (rightDeviceData == null)
            {
                rightDeviceData = _client.GetDevices().FirstOrDefault(d => d.Serial.Equals(deviceSerial) && DeviceState.Online.Equals(d.State));
            }
            if (rightDeviceData == null)
            {
                rightDeviceData = _client.GetDevices().FirstOrDefault(d => d.Model.Contains(WsaConstants.SubsystemName) && DeviceState.Online.Equals(d.State));
            }
            if (rightDeviceData != null)
            {
                _deviceData = rightDeviceData;
                return new DeviceInfo { Model = _deviceData.Model, Product = _deviceData.Product };
            }
        }
        return null;
    }

    public async Task<BasicInfo> FetchBasicInfoAsync()
    {
        if (!CheckWsaOnline())
        {
            throw new Exception("WSA not connected!");
        }
        var basicInfo = new BasicInfo();
        var ctx = new CancellationToken();
        var outputReceiver = new ConsoleOutputReceiver();
        outputReceiver.TrimLines = true;
        // The three chained commands print Android release, build id and kernel release, one per
        // line, which the indexes below take in that order; fewer than three non-empty lines makes
        // the indexing throw.
        await _client.ExecuteRemoteCommandAsync("getprop ro.build.version.release && getprop ro.build.id && uname -r", _deviceData, outputReceiver, ctx);
        var lines = outputReceiver.ToString().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        basicInfo.AndroidVersion = lines[0];
        basicInfo.BuildId = lines[1];
        basicInfo.KernelVersion = lines[2];
        // Called before the same receiver is reused for the memory query.
        outputReceiver.Flush();
        await _client.ExecuteRemoteCommandAsync("cat /proc/meminfo | grep MemTotal", _deviceData, outputReceiver, ctx);
        var output = outputReceiver.ToString();
        var memTotal = AdbOutputParser.ParseKeyValuePair(output).Value;
        // The meminfo value is in kB; for example "8123456 kB" trims to 8123456 and integer
        // division by 1024 gives 7933 MB.
        basicInfo.TotalMemoryMb = long.Parse(StringExtensions.TrimSuffix(memTotal, " kB")) / 1024;
        return basicInfo;
    }

    public async Task LaunchAndroidSettingAsync()
    {
        if (!CheckWsaOnline())
        {
            return;
        }
        await _client.ExecuteRemoteCommandAsync("am start -n com.android.settings/com.android.settings.Settings", _deviceData);
    }

    public async Task<List<WsaAppInfo>> GetAppInfoAsync()
    {
        if (!CheckWsaOnline())
        {
            return new();
        }
        // Running package ids are read before the package list so each app can be marked running
        // from a set lookup.
        var activeProcesses = await GetActiveBasicPackageId();
        var activeProcessSet = activeProcesses.ToHashSet();
        return await Task.Run(() =>
        {
            var pm = new PackageManager(_client, _deviceData, true);
            var packageIds = pm.Packages.Keys;
            var retConcurrentDictionary = new ConcurrentDictionary<string, WsaAppInfo>();
            foreach (var packageId in packageIds)
            {
                // Every entry is created up front, so each lookup task below mutates its own
                // object and only reads the dictionary concurrently.
                retConcurrentDictionary[packageId] = new() { PackageName = packageId };
            }
            var lookups = packageIds.Select(item => Task.Run(() =>
            {
                var wsaAppInfo = retConcurrentDictionary[item];
                wsaAppInfo.Version = pm.GetVersionInfo(item).VersionName;
                wsaAppInfo.IsRunning = activeProcessSet.Contains(item);
                wsaAppInfo.AppName = _wsaService.GetAppNameByPackageId(item);
                wsaAppInfo.IconPath = _wsaService.GetAppIconPathByPackageId(item);
            })).ToArray();
            // A lookup that throws makes WaitAll throw an AggregateException; the returned list
            // follows dictionary order, not package order.
            Task.WaitAll(lookups);
            return retConcurrentDictionary.Values.ToList();
        });
    }

    public async Task StartAppAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return;
        }
        if (!CheckWsaOnline())
        {
            return;
        }
        await _client.ExecuteRemoteCommandAsync($"monkey -p {QuoteShellArgument(packageId)} 1", _deviceData);
    }

    public async Task ForceStopAppAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return;
        }
        if (!CheckWsaOnline())
        {
            return;
        }
        await _client.ExecuteRemoteCommandAsync($"am force-stop {QuoteShellArgument(packageId)}", _deviceData);
    }

    public async Task RemoveAppAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return;
        }
        if (!CheckWsaOnline())
        {
            return;
        }
        // The package id goes straight to the client call, so no shell quoting is applied here.
        await Task.Run(() => { _client.UninstallPackage(_deviceData, packageId); });
    }

    public async Task OpenAppSettingsAsync(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return;
        }
        if (!CheckWsaOnline())
        {
            return;
        }
        // The quoted id joins the unquoted "package:" prefix, so the shell passes one word such as
        // package:com.example.app.
        await _client.ExecuteRemoteCommandAsync($"am start -a android.settings.APPLICATION_DETAILS_SETTINGS -d package:{QuoteShellArgument(packageId)}", _deviceData);
    }

    public async Task OpenLink(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return;
        }
        if (!CheckWsaOnline())
        {
            return;
        }
        await _client.ExecuteRemoteCommandAsync($"am start -a android.intent.action.VIEW -d {QuoteShellArgument(uri)}", _deviceData);
    }

    public async Task<List<ProcessInfo>> GetProcessInfoListAsync()
    {
        if (!CheckWsaOnline())
        {
            return new();
        }
        var ctx = new CancellationToken();
        var outputReceiver = new ConsoleOutputReceiver();
        outputReceiver.TrimLines = true;
        // top prints one batch iteration without header lines, with user, command line, CPU
        // percent and resident memory columns; grep keeps only app user lines.
        await _client.ExecuteRemoteCommandAsync("top -o USER,CMDLINE,%CPU,RES -n 1 -b -q | grep u0_", _deviceData, outputReceiver, ctx);

        const int USER_NAME_INDEX = 0;
        const int PACKAGE_INDEX = 1;
        const int CPU_USAGE_PERCENTAGE_INDEX = 2;
        const int RSS_USAGE_INDEX = 3;
        // Lines that do not split into exactly four tokens are dropped, as are kernel threads in
        // brackets, absolute-path executables and com.android. packages; CPU is parsed with the
        // invariant culture so a dot decimal works under any locale.
        return outputReceiver.ToString()
            .Split(Environment.NewLine.ToCharArray())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => AdbOutputParser.SplitNonBlankTokens(item))
            .Where(item => item.Count == RSS_USAGE_INDEX + 1)
            .Where(item => item[USER_NAME_INDEX].StartsWith("u0_"))
            .Where(item => !item[PACKAGE_INDEX].StartsWith("["))
            .Where(item => !item[PACKAGE_INDEX].StartsWith("/"))
            .Where(item => !item[PACKAGE_INDEX].StartsWith("com.android."))
            .Select(item => new ProcessInfo
            {
                ProcessName = item[PACKAGE_INDEX],
                CpuTimePercentage = double.Parse(item[CPU_USAGE_PERCENTAGE_INDEX], CultureInfo.InvariantCulture),
                MemoryRss = item[RSS_USAGE_INDEX],
            })
            .Select(processInfo =>
            {
                // A process name such as "com.example.app:remote" maps to the package
                // "com.example.app", which is what the name and icon lookups use.
                var packageName = processInfo.ProcessName.Split(':').First();
                processInfo.PackageName = packageName;
                processInfo.AppName = _wsaService.GetAppNameByPackageId(packageName);
                processInfo.IconPath = _wsaService.GetAppIconPathByPackageId(packageName);
                return processInfo;
            })
            .ToList();
    }

    /// <summary>
    /// Does not check the connection itself and relies on its caller having done so. Unlike the
    /// process list it keeps com.android. packages, and it returns the part of each command line
    /// before the first colon.
    /// </summary>
    private async Task<List<string>> GetActiveBasicPackageId()
    {
        var ctx = new CancellationToken();
        var outputReceiver = new ConsoleOutputReceiver();
        outputReceiver.TrimLines = true;
        await _client.ExecuteRemoteCommandAsync("ps -A -o USER,CMDLINE | grep u0_", _deviceData, outputReceiver, ctx);
        return outputReceiver.ToString()
                        .Split(Environment.NewLine.ToCharArray())
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Select(item => AdbOutputParser.SplitNonBlankTokens(item))
                        .Where(item => item.Count == 2)
                        .Where(item => item[0].StartsWith("u0_"))
                        .Where(item => !item[1].StartsWith("["))
                        .Where(item => !item[1].StartsWith("/"))
                        .Select(item => item[1].Split(':').FirstOrDefault())
                        .ToList();
    }

    public async Task<List<FileItem>> GetFileItemsInPathAsync(string parentPath)
    {
        if (!CheckWsaOnline())
        {
            return new();
        }
        // Only absolute paths are listed; a relative or blank path gives an empty list.
        if (string.IsNullOrWhiteSpace(parentPath) || !parentPath.StartsWith('/'))
        {
            return new();
        }
        // A trailing separator is added so the parser receives a parent path that child names can
        // follow directly.
        if (!parentPath.EndsWith(WsaConstants.PathSeparator))
        {
            parentPath += WsaConstants.PathSeparator;
        }
        var ctx = new CancellationToken();
        var outputReceiver = new ConsoleOutputReceiver();
        outputReceiver.TrimLines = true;
        await _client.ExecuteRemoteCommandAsync($"ls -1 -ls {QuoteShellArgument(parentPath)}", _deviceData, outputReceiver, ctx);
        // Lines the parser cannot turn into a known file item, including blank ones, are dropped.
        return outputReceiver.ToString().Split(Environment.NewLine.ToCharArray())
            .Select(item => AdbOutputParser.ParseFileItem(parentPath, item.Trim()))
            .Where(item => item != null && item.Type != FileItemType.Unknown).ToList();
    }

    /// <summary>
    /// Only cancellation is caught and turned into false (after logging); any other failure
    /// propagates to the caller.
    /// </summary>
    public async Task<bool> RetrieveFileAsync(string androidFilePath, string saveFilePath, CancellationToken ctx = default)
    {
        if (!CheckWsaOnline())
        {
            return false;
        }
        try
        {
            await Task.Run(() =>
            {
                using var service = new SyncService(_client, _deviceData);
                // Create truncates, so no old trailing bytes stay behind a smaller pulled file.
                using var stream = File.Create(saveFilePath);
                service.Pull(androidFilePath, stream, null, ctx);
            });
            return true;
        }
        catch (OperationCanceledException opex)
        {
            ExceptionHelper.LogException(opex);
            return false;
        }
    }

    /// <summary>
    /// The caller owns the stream: it is written to but not disposed here. Only cancellation is
    /// caught and turned into false.
    /// </summary>
    public async Task<bool> RetrieveFileAsync(string androidFilePath, Stream saveFileStream, CancellationToken ctx = default)
    {
        if (!CheckWsaOnline())
        {
            return false;
        }
        try
        {
            await Task.Run(() =>
            {
                using var service = new SyncService(_client, _deviceData);
                service.Pull(androidFilePath, saveFileStream, null, ctx);
            });
            return true;
        }
        catch (OperationCanceledException opex)
        {
            ExceptionHelper.LogException(opex);
            return false;
        }
    }

    /// <summary>
    /// Returns true once the install call returns; install failures propagate as exceptions rather
    /// than false.
    /// </summary>
    public async Task<bool> InstallApkAsync(Stream fileSteam)
    {
        if (!CheckWsaOnline())
        {
            return false;
        }
        await Task.Run(() => { _client.Install(_deviceData, fileSteam, Array.Empty<string>()); });
        return true;
    }

    /// <summary>
    /// Sends the local file with the current time as its modification time; only cancellation is
    /// caught and turned into false.
    /// </summary>
    public async Task<bool> SendFileAsync(string localFilePath, string androidFilePath, CancellationToken ctx = default)
    {
        if (!CheckWsaOnline())
        {
            return false;
        }
        try
        {
            await Task.Run(() =>
            {
                using var service = new SyncService(_client, _deviceData);
                using var stream = File.OpenRead(localFilePath);
                // The mode is octal 0444 (r--r--r--), written in binary as C# has no octal literal.
                service.Push(stream, androidFilePath, 0b100_100_100, DateTimeOffset.Now, null, ctx);
            });
            return true;
        }
        catch (OperationCanceledException opex)
        {
            ExceptionHelper.LogException(opex);
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each inner quote into '\'' so the device shell
    /// reads it as one literal word; for example it's becomes 'it'\''s'.
    /// </summary>
    private static string QuoteShellArgument(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }
}
