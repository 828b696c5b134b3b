// Stand-in for the AdvancedSharpAdbClient package, which no registry here serves: the client's host
// requests and shell commands, sent through the adb server.
using System.Net;

namespace AdvancedSharpAdbClient;

public class AdvancedAdbClient
{
    public void KillAdb()
    {
        using var socket = new AdbSocket();
        socket.SendRequest("host:kill");
    }

    public int GetAdbVersion()
    {
        return Convert.ToInt32(AdbSocket.Query("host:version"), 16);
    }

    /// <summary>
    /// The server's answer; a failed connection is an answer too ("failed to connect to …").
    /// </summary>
    public string Connect(DnsEndPoint endpoint)
    {
        return AdbSocket.Query($"host:connect:{endpoint.Host}:{endpoint.Port}");
    }

    public List<DeviceData> GetDevices()
    {
        return AdbSocket.Query("host:devices-l")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(DeviceData.CreateFromAdbData)
            .ToList();
    }

    /// <summary>
    /// Runs the command in the device's shell and hands each line of its output to the receiver.
    /// </summary>
    public async Task ExecuteRemoteCommandAsync(string command, DeviceData device, ConsoleOutputReceiver receiver, CancellationToken cancellationToken)
    {
        using var socket = new AdbSocket();
        socket.SetDevice(device);
        socket.SendRequest("shell:" + command);
        using var reader = new StreamReader(socket.Stream);
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            receiver?.AddOutput(line);
        }
    }

    public Task ExecuteRemoteCommandAsync(string command, DeviceData device)
    {
        return ExecuteRemoteCommandAsync(command, device, null, default);
    }

    /// <summary>
    /// The output lines of a shell command, for the device commands.
    /// </summary>
    internal List<string> RunShell(DeviceData device, string command)
    {
        var receiver = new ConsoleOutputReceiver();
        ExecuteRemoteCommandAsync(command, device, receiver, default).GetAwaiter().GetResult();
        return receiver.Lines;
    }
}

/// <summary>
/// Collects the output lines of a shell command.
/// </summary>
public class ConsoleOutputReceiver
{
    private readonly List<string> _lines = new();

    public bool TrimLines { get; set; }

    internal List<string> Lines
    {
        get
        {
            lock (_lines)
            {
                return _lines.ToList();
            }
        }
    }

    public void AddOutput(string line)
    {
        lock (_lines)
        {
            _lines.Add(TrimLines ? line.Trim() : line);
        }
    }

    /// <summary>
    /// Empties the receiver, so that it can take the next command's output on its own.
    /// </summary>
    public void Flush()
    {
        lock (_lines)
        {
            _lines.Clear();
        }
    }

    public override string ToString()
    {
        return string.Join(Environment.NewLine, Lines);
    }
}

public enum DeviceState
{
    Offline,
    BootLoader,
    Online,
    Host,
    Recovery,
    Rescue,
    NoPermissions,
    Sideload,
    Unauthorized,
    Authorizing,
    Connecting,
    Unknown,
}

public class DeviceData
{
    public string Serial { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string Product { get; set; } = string.Empty;

    public DeviceState State { get; set; }

    /// <summary>
    /// One line of host:devices-l: serial, state word, then key:value pairs.
    /// </summary>
    public static DeviceData CreateFromAdbData(string line)
    {
        var tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var pairs = tokens.Skip(2).Select(t => t.Split(':', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        return new DeviceData
        {
            Serial = tokens[0],
            State = tokens.ElementAtOrDefault(1) switch
            {
                "device" => DeviceState.Online,
                "no" => DeviceState.NoPermissions,
                var word when Enum.TryParse<DeviceState>(word, true, out var state) => state,
                _ => DeviceState.Unknown,
            },
            Model = pairs.GetValueOrDefault("model", string.Empty),
            Product = pairs.GetValueOrDefault("product", string.Empty),
        };
    }
}
