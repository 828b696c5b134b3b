using System.Diagnostics;
using System.Runtime.CompilerServices;
using Quadelio.Blackreef.Core.Services;

namespace Quadelio.Blackreef.Core.Tests;

/// <summary>
/// Debian's adb and the subsystem stand-in, started as the program meets them: the stand-in
/// writes its apps' registry keys, then AdbService starts adb from the adb.exe in the working
/// folder and connects.
/// </summary>
public sealed class DeviceFixture : IAsyncLifetime
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"blackreef-tests-{Environment.ProcessId}");

    private readonly List<string> _log = new();

    public string Sdcard { get; } = Path.Combine(Root, "sdcard");

    public Process Device { get; private set; }

    public WsaService Wsa { get; } = new();

    public AdbService Adb { get; private set; }

    /// <summary>
    /// Every test shares one registry folder, so that the stand-in's keys are the ones read.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestRegistry()
    {
        Environment.SetEnvironmentVariable("WSA_REGISTRY_ROOT", Path.Combine(Root, "registry"));
    }

    public List<string> DeviceLog()
    {
        lock (_log)
        {
            return _log.ToList();
        }
    }

    public async Task InitializeAsync()
    {
        Process.Start("adb", "kill-server").WaitForExit();
        if (!File.Exists("adb.exe"))
        {
            File.CreateSymbolicLink("adb.exe", "/usr/bin/adb");
        }
        Directory.CreateDirectory(Sdcard);
        await StartDeviceAsync();
        Wsa.LoadWsaAppInfoDict();
        Adb = new AdbService(Wsa);
        Assert.NotNull(await Adb.ConnectWsaAsync());
    }

    public async Task StartDeviceAsync()
    {
        var started = DeviceLog().Count;
        Device = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WsaClient"), $"\"{Sdcard}\"") { RedirectStandardOutput = true });
        Device.OutputDataReceived += (_, e) =>
        {
            lock (_log)
            {
                _log.Add(e.Data ?? string.Empty);
            }
        };
        Device.BeginOutputReadLine();
        await Until(() => DeviceLog().Skip(started).Any(l => l.Contains("listening")));
    }

    public Task DisposeAsync()
    {
        Adb?.KillAdbServer();
        Device?.Kill();
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }
}

[CollectionDefinition("device")]
public class DeviceCollection : ICollectionFixture<DeviceFixture>
{
}
