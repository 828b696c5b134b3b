// Stand-in for the AdvancedSharpAdbClient package, which no registry here serves: the device
// commands that are built on shell and exec services.
using System.Text;

namespace AdvancedSharpAdbClient.DeviceCommands;

public static class DeviceExtensions
{
    /// <summary>
    /// The device's environment, read from printenv.
    /// </summary>
    public static Dictionary<string, string> GetEnvironmentVariables(this AdvancedAdbClient client, DeviceData device)
    {
        var variables = new Dictionary<string, string>();
        foreach (var pair in client.RunShell(device, "printenv").Select(l => l.Split('=', 2)).Where(p => p.Length == 2))
        {
            variables[pair[0]] = pair[1];
        }
        return variables;
    }

    /// <summary>
    /// Throws with the device's answer unless it is Success.
    /// </summary>
    public static void UninstallPackage(this AdvancedAdbClient client, DeviceData device, string packageName)
    {
        var answer = string.Join(" ", client.RunShell(device, $"pm uninstall {packageName}")).Trim();
        if (answer != "Success")
        {
            throw new InvalidOperationException($"Uninstall of {packageName} failed: {answer}");
        }
    }

    /// <summary>
    /// Streams the APK from its current position to the package manager; throws unless it answers
    /// Success.
    /// </summary>
    public static void Install(this AdvancedAdbClient client, DeviceData device, Stream apk, params string[] arguments)
    {
        using var socket = new AdbSocket();
        socket.SetDevice(device);
        var options = string.Concat(arguments.Select(a => a + " "));
        socket.SendRequest($"exec:cmd package install {options}-S {apk.Length - apk.Position}");
        apk.CopyTo(socket.Stream);
        using var reader = new StreamReader(socket.Stream, Encoding.UTF8);
        var answer = reader.ReadToEnd().Trim();
        if (!answer.StartsWith("Success"))
        {
            throw new InvalidOperationException($"Install failed: {answer}");
        }
    }
}

public class VersionInfo
{
    public string VersionName { get; set; } = string.Empty;
}

/// <summary>
/// The device's packages (package id → APK path) as the package manager lists them.
/// </summary>
public class PackageManager
{
    private readonly AdvancedAdbClient _client;
    private readonly DeviceData _device;

    public PackageManager(AdvancedAdbClient client, DeviceData device, bool thirdPartyOnly = false)
    {
        _client = client;
        _device = device;
        foreach (var line in client.RunShell(device, thirdPartyOnly ? "pm list packages -f -3" : "pm list packages -f"))
        {
            // package:/data/app/com.example-1/base.apk=com.example
            var separator = line.LastIndexOf('=');
            if (line.StartsWith("package:") && separator > 0)
            {
                Packages[line[(separator + 1)..].Trim()] = line["package:".Length..separator];
            }
        }
    }

    public Dictionary<string, string> Packages { get; } = new();

    public VersionInfo GetVersionInfo(string packageName)
    {
        var versionName = _client.RunShell(_device, $"dumpsys package {packageName}")
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("versionName="));
        return new VersionInfo { VersionName = versionName?["versionName=".Length..] ?? string.Empty };
    }
}
