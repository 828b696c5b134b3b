using System.Globalization;
using Quadelio.Blackreef.Core.Models;
using Quadelio.Blackreef.Core.Services;

namespace Quadelio.Blackreef.Core.Tests;

/// <summary>
/// The adb services, through AdbService as a front end joins it, against the subsystem stand-in.
/// </summary>
[Collection("device")]
public class AdbServiceTests
{
    /// <summary>
    /// Must match the version text that ConnectsToTheSubsystem expects from GetAdbVersion.
    /// </summary>
    private static readonly Version AdbVersion = new(1, 0, 41);

    private readonly DeviceFixture _device;
    private readonly AdbService _adb;

    public AdbServiceTests(DeviceFixture device)
    {
        _device = device;
        _adb = device.Adb;
    }

    [Fact]
    public async Task AdbServerIsStartedKilledAndRestarted()
    {
        Assert.Equal(AdbVersion, _adb.GetAdbServerVersion());
        _adb.KillAdbServer();
        await DeviceFixture.Until(() => _adb.GetAdbServerVersion() == null);
        Assert.False(_adb.CheckWsaOnline());
        _adb.RestartAdbServer();
        Assert.Equal(AdbVersion, _adb.GetAdbServerVersion());
        // Reconnecting here leaves the shared AdbService connected for the other tests.
        Assert.NotNull(await _adb.ConnectWsaAsync());
    }

    [Fact]
    public async Task ConnectsToTheSubsystem()
    {
        var info = await _adb.ConnectWsaAsync();
        Assert.Equal("Subsystem_for_Android_TM_", info.Model);
        Assert.Equal("windows_x86_64", info.Product);
        Assert.True(_adb.CheckWsaOnline());
        Assert.Equal("127.0.0.1:58526", _adb.TestConnectivity());
        Assert.Equal("1.0.41", await _adb.GetAdbVersion());
    }

    [Fact]
    public async Task NotConnectedGivesNullFalseOrEmpty()
    {
        // A new AdbService with its own WsaService has never connected, so each call below shows
        // its no-connection result.
        var adb = new AdbService(new WsaService());
        Assert.False(adb.CheckWsaOnline());
        Assert.Null(adb.TestConnectivity());
        // ThrowsAsync matches the exact type, so GetAdbVersion must throw a plain Exception, not a
        // subclass.
        await Assert.ThrowsAsync<Exception>(adb.GetAdbVersion);
        Assert.Empty(await adb.GetAppInfoAsync());
        Assert.Empty(await adb.GetFileItemsInPathAsync("/sdcard/"));
        Assert.False(await adb.RetrieveFileAsync("/sdcard/a", new MemoryStream()));
        Assert.False(await adb.InstallApkAsync(new MemoryStream()));
    }

    [Fact]
    public async Task FetchesBasicInfo()
    {
        var info = await _adb.FetchBasicInfoAsync();
        var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        Assert.Equal("13", info.AndroidVersion);
        Assert.Equal("TQ3A.230901.001", info.BuildId);
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), info.KernelVersion);
        Assert.Equal(long.Parse(memTotal.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024, info.TotalMemoryMb);
    }

    [Fact]
    public async Task ListsThirdPartyAppsWithNamesFromTheRegistry()
    {
        await DeviceFixture.Until(() => _device.Wsa.GetAppNameByPackageId("com.example.notes") != string.Empty);
        var apps = await _adb.GetAppInfoAsync();
        // Only third-party packages are listed, so no system package may appear.
        Assert.DoesNotContain(apps, a => a.PackageName.StartsWith("com.android."));
        var weather = apps.Single(a => a.PackageName == "com.example.weather");
        var notes = apps.Single(a => a.PackageName == "com.example.notes");
        Assert.Equal(("5.4", true, "Weather"), (weather.Version, weather.IsRunning, weather.AppName));
        Assert.Equal(("2.0.1", false, "Notes"), (notes.Version, notes.IsRunning, notes.AppName));
        Assert.EndsWith("com.example.notes.ico", notes.IconPath);
    }

    [Fact]
    public async Task AppActionsChangeTheDevice()
    {
        await using (var apk = File.OpenRead("data/hello.apk"))
        {
            Assert.True(await _adb.InstallApkAsync(apk));
        }
        async Task<WsaAppInfo> Hello() => (await _adb.GetAppInfoAsync()).SingleOrDefault(a => a.PackageName == "com.example.hello");

        await _adb.StartAppAsync("com.example.hello");
        Assert.True((await Hello()).IsRunning);
        await _adb.ForceStopAppAsync("com.example.hello");
        Assert.False((await Hello()).IsRunning);

        // The apostrophe makes the link go through the device shell's quoting, and the log check
        // below shows that it arrives unchanged.
        await _adb.OpenLink("https://example.com/it's");
        await _adb.OpenAppSettingsAsync("com.example.hello");
        await _adb.LaunchAndroidSettingAsync();
        var log = _device.DeviceLog();
        Assert.Contains("Starting: Intent { act=android.intent.action.VIEW dat=https://example.com/it's }", log);
        Assert.Contains("Starting: Intent { act=android.settings.APPLICATION_DETAILS_SETTINGS dat=package:com.example.hello }", log);
        Assert.Contains("Starting: Intent { cmp=com.android.settings/com.android.settings.Settings }", log);

        await _adb.RemoveAppAsync("com.example.hello");
        Assert.Null(await Hello());

        // A blank or empty package id must not reach the device, so the log gains no entries.
        var count = _device.DeviceLog().Count;
        await _adb.StartAppAsync(" ");
        await _adb.RemoveAppAsync("");
        Assert.Equal(count, _device.DeviceLog().Count);
    }

    [Fact]
    public async Task ListsAppProcessesWithoutSystemRows()
    {
        var processes = await _adb.GetProcessInfoListAsync();
        Assert.All(processes, p => Assert.StartsWith("com.example.", p.ProcessName));
        var weather = processes.Single(p => p.ProcessName == "com.example.weather");
        Assert.Equal((1.5, "88M", "Weather"), (weather.CpuTimePercentage, weather.MemoryRss, weather.AppName));
        Assert.EndsWith("com.example.weather.ico", weather.IconPath);
        // A process named with a ":suffix" belongs to the package before the colon and takes that
        // package's app name.
        var remote = processes.Single(p => p.ProcessName == "com.example.weather:remote");
        Assert.Equal(("com.example.weather", "Weather"), (remote.PackageName, remote.AppName));

        // top prints "1.5" whatever the culture of the app that reads it.
        var culture = CultureInfo.CurrentCulture;
        // In de-DE the decimal separator is ',', so reading "1.5" with the current culture would
        // not give 1.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(1.5, (await _adb.GetProcessInfoListAsync()).Single(p => p.ProcessName == "com.example.weather").CpuTimePercentage);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task InstallsAnApkAndThrowsOnAFailedInstall()
    {
        await using (var apk = File.OpenRead("data/hello.apk"))
        {
            Assert.True(await _adb.InstallApkAsync(apk));
        }
        Assert.Equal("1.2.3", (await _adb.GetAppInfoAsync()).Single(a => a.PackageName == "com.example.hello").Version);
        // ThrowsAnyAsync also accepts derived exceptions; three bytes hold no APK manifest, so the
        // install fails.
        await Assert.ThrowsAnyAsync<Exception>(() => _adb.InstallApkAsync(new MemoryStream(new byte[] { 1, 2, 3 })));
    }

    [Fact]
    public async Task ListsTheEntriesOfAFolder()
    {
        Directory.CreateDirectory(Path.Combine(_device.Sdcard, "Browse", "Pictures"));
        var file = Path.Combine(_device.Sdcard, "Browse", "my notes.txt");
        await File.WriteAllTextAsync(file, "twelve bytes");
        // A path without its leading slash names no device folder, so the list is empty.
        Assert.Empty(await _adb.GetFileItemsInPathAsync("sdcard"));

        var items = await _adb.GetFileItemsInPathAsync("/sdcard/Browse");
        Assert.Equal(2, items.Count);
        var folder = items.Single(i => i.Filename == "Pictures");
        var text = items.Single(i => i.Filename == "my notes.txt");
        Assert.Equal((FileItemType.Directory, "/sdcard/Browse/"), (folder.Type, folder.ParentPath));
        Assert.Equal((FileItemType.File, 12L, "txt"), (text.Type, text.Size, text.Extension));
        var written = File.GetLastWriteTime(file);
        // The listing gives times only to the minute, so the expected time is truncated:
        // 10:42:37.5 becomes 10:42:00.
        Assert.Equal(written.AddTicks(-(written.Ticks % TimeSpan.TicksPerMinute)), text.LastModifiedTime);
    }

    [Fact]
    public async Task PullsAFileOverALongerOneAndStopsWhenCancelled()
    {
        await File.WriteAllTextAsync(Path.Combine(_device.Sdcard, "short.txt"), "short");
        var local = Path.Combine(DeviceFixture.Root, "pulled.txt");
        // The old local file is longer than the pulled one, so the result must be exactly "short"
        // with no old bytes left at the end.
        await File.WriteAllTextAsync(local, "a much longer old content");
        Assert.True(await _adb.RetrieveFileAsync("/sdcard/short.txt", local));
        Assert.Equal("short", await File.ReadAllTextAsync(local));

        var stream = new MemoryStream();
        Assert.True(await _adb.RetrieveFileAsync("/sdcard/short.txt", stream));
        Assert.Equal("short"u8.ToArray(), stream.ToArray());
        // With a token that is already cancelled, the pull returns false.
        Assert.False(await _adb.RetrieveFileAsync("/sdcard/short.txt", new MemoryStream(), new CancellationToken(true)));
    }

    [Fact]
    public async Task PushesAFileReadOnly()
    {
        var local = Path.Combine(DeviceFixture.Root, "push.bin");
        // 200,000 bytes is more than the 64 KiB that one sync DATA packet carries, so the push
        // spans several packets.
        var bytes = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        await File.WriteAllBytesAsync(local, bytes);
        Assert.True(await _adb.SendFileAsync(local, "/sdcard/pushed.bin"));
        var pushed = Path.Combine(_device.Sdcard, "pushed.bin");
        Assert.Equal(bytes, await File.ReadAllBytesAsync(pushed));
        // The file is expected to end up read-only (0444), with read permission only for user,
        // group and others.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(pushed));
    }

    [Fact]
    public async Task FindsTheRunningWsaClientOrNone()
    {
        Assert.Equal(_device.Device.Id, _device.Wsa.GetWsaClientProcessId());
        _device.Device.Kill();
        await _device.Device.WaitForExitAsync();
        // With no client process running, the id is 0.
        Assert.Equal(0, _device.Wsa.GetWsaClientProcessId());
        await _device.StartDeviceAsync();
        // Restarting and reconnecting leaves a live device for the tests that follow.
        Assert.NotNull(await _adb.ConnectWsaAsync());
    }
}
