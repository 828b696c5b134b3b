/*
 * Tests WsaService against a file-based registry under the shared fixture's root, where each key
 * is a folder and each value a file holding the value's text. Running in the device collection
 * means the folder already holds keys written when the fixture started its device process, such as
 * com.example.notes. The tests add Uninstall keys of their own, reload the lookup and poll until
 * those keys appear. They also check the desktop .url shortcut files and the shell target used to
 * open the settings app.
 */
using Quadelio.Blackreef.Core.Services;

namespace Quadelio.Blackreef.Core.Tests;

/// <summary>
/// The registry lookup (keys written by the subsystem stand-in, or here as the stand-in
/// lays them out: a key a folder, a value a file), the desktop shortcut and the shell.
/// </summary>
[Collection("device")]
public class WsaServiceTests
{
    /// <summary>
    /// This mirrors the Uninstall key path under the WSA_REGISTRY_ROOT folder set by the fixture's
    /// module initializer.
    /// </summary>
    private static readonly string Uninstall = Path.Combine(DeviceFixture.Root, "registry", "HKEY_CURRENT_USER",
        "Software", "Microsoft", "Windows", "CurrentVersion", "Uninstall");

    private readonly WsaService _wsa = new();

    [Fact]
    public async Task LooksUpAppsInTheUninstallKey()
    {
        // Only keys with an AndroidPackageName value count as apps, so the second key, which has
        // none, must be ignored.
        WriteKey("com.test.noicon", ("AndroidPackageName", "com.test.noicon"), ("DisplayName", "No Icon"));
        WriteKey("Some Windows Program", ("DisplayName", "Not Android"));
        _wsa.LoadWsaAppInfoDict();
        // Loading is polled rather than assumed finished on return, giving up after 100 checks 100
        // ms apart, about ten seconds.
        await DeviceFixture.Until(() => _wsa.GetWsaAppInfoByPackageId("com.test.noicon") != null);

        Assert.Equal("Notes", _wsa.GetAppNameByPackageId("com.example.notes"));
        Assert.Equal(File.ReadAllText(Path.Combine(Uninstall, "com.example.notes", "DisplayIcon")), _wsa.GetAppIconPathByPackageId("com.example.notes"));
        Assert.Equal("Weather", _wsa.GetWsaAppInfoByPackageId("com.example.weather").AppName);
        // Without a DisplayIcon value, the icon path falls back to a LocalState file named after
        // the package with .ico.
        Assert.EndsWith(@"\LocalState\com.test.noicon.ico", _wsa.GetAppIconPathByPackageId("com.test.noicon"));
        Assert.Null(_wsa.GetWsaAppInfoByPackageId("Some Windows Program"));
        // Unknown packages give empty strings from the name and icon lookups but null from the
        // info lookup, and a blank id gives null too.
        Assert.Equal((string.Empty, string.Empty), (_wsa.GetAppNameByPackageId("com.unknown"), _wsa.GetAppIconPathByPackageId("com.unknown")));
        Assert.Null(_wsa.GetWsaAppInfoByPackageId(" "));
    }

    [Fact]
    public async Task WritesADesktopShortcutWithTheIconOnlyWhenItExists()
    {
        var icon = Path.Combine(DeviceFixture.Root, "shortcut.ico");
        await File.WriteAllBytesAsync(icon, new byte[] { 0, 0, 1, 0 });
        WriteKey("com.test.shortcut", ("AndroidPackageName", "com.test.shortcut"), ("DisplayIcon", icon));
        _wsa.LoadWsaAppInfoDict();
        await DeviceFixture.Until(() => _wsa.GetWsaAppInfoByPackageId("com.test.shortcut") != null);

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var withIcon = desktop + "\\Shortcut Test.url";
        var withoutIcon = desktop + "\\Shortcut Test 2.url";
        try
        {
            await _wsa.SetDesktopShortcutForApp("com.test.shortcut", "Shortcut Test");
            // The second shortcut uses an app whose icon file is expected not to exist, so it must
            // have no IconFile line.
            await _wsa.SetDesktopShortcutForApp("com.example.notes", "Shortcut Test 2");
            var text = await File.ReadAllTextAsync(withIcon);
            Assert.Contains("URL = wsa://com.test.shortcut/", text);
            Assert.Contains("IconFile = " + icon, text);
            Assert.Contains("[InternetShortcut]", text);
            Assert.DoesNotContain("IconFile", await File.ReadAllTextAsync(withoutIcon));
        }
        finally
        {
            File.Delete(withIcon);
            File.Delete(withoutIcon);
        }
        // An empty package id or a blank shortcut name is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _wsa.SetDesktopShortcutForApp("", "Name"));
        await Assert.ThrowsAsync<ArgumentException>(() => _wsa.SetDesktopShortcutForApp("com.test.shortcut", " "));
    }

    [Fact]
    public async Task HandsTheSettingsTargetToTheShell()
    {
        var bin = AppContext.BaseDirectory;
        // Walks up from the output folder until it reaches one that contains stubs/bin.
        while (!Directory.Exists(Path.Combine(bin, "stubs", "bin")))
        {
            bin = Path.GetDirectoryName(bin);
        }
        var log = Path.Combine(DeviceFixture.Root, "shell.log");
        // Prepending the folder with a colon separator puts its programs first on PATH. The test
        // then expects the file named by SHELL_STANDIN_LOG to hold exactly the target
        // LaunchWsaSetting passed on.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(bin, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SHELL_STANDIN_LOG", log);
        _wsa.LaunchWsaSetting();
        await DeviceFixture.Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
        Assert.Equal(@"shell:appsFolder\MicrosoftCorporationII.WindowsSubsystemForAndroid_8wekyb3d8bbwe!SettingsApp", File.ReadAllText(log).Trim());
    }

    private static void WriteKey(string name, params (string Name, string Value)[] values)
    {
        // CreateDirectory also makes missing parent folders and does nothing if the key already
        // exists, so a key can be written again. Each value's text becomes its data.
        var key = Directory.CreateDirectory(Path.Combine(Uninstall, name)).FullName;
        foreach (var (valueName, value) in values)
        {
            File.WriteAllText(Path.Combine(key, valueName), value);
        }
    }
}
