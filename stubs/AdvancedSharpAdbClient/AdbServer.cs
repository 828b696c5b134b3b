// Stand-in for the AdvancedSharpAdbClient package, which no registry here serves: starts, restarts
// and asks the adb server.
using System.Diagnostics;
using System.Net.Sockets;

namespace AdvancedSharpAdbClient;

public class AdbServerStatus
{
    public bool IsRunning { get; set; }

    public Version Version { get; set; }
}

public class AdbServer
{
    private string _adbPath;

    public static AdbServer Instance { get; } = new();

    /// <summary>
    /// Starts nothing when a server already answers; this stand-in never compares versions, so
    /// restartServerIfNewer has no effect.
    /// </summary>
    public void StartServer(string adbPath, bool restartServerIfNewer)
    {
        _adbPath = adbPath;
        if (GetStatus().IsRunning)
        {
            return;
        }
        if (!File.Exists(adbPath))
        {
            throw new FileNotFoundException("adb was not found", adbPath);
        }
        using var process = Process.Start(new ProcessStartInfo(Path.GetFullPath(adbPath), "start-server") { UseShellExecute = false });
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"adb start-server exited with {process.ExitCode}");
        }
    }

    /// <summary>
    /// Stops the running server, then starts it with the path that StartServer was last given.
    /// </summary>
    public void RestartServer()
    {
        try
        {
            new AdvancedAdbClient().KillAdb();
        }
        catch (SocketException)
        {
            // none was running
        }
        for (var i = 0; i < 50 && GetStatus().IsRunning; i++)
        {
            Thread.Sleep(100);
        }
        StartServer(_adbPath, false);
    }

    public AdbServerStatus GetStatus()
    {
        try
        {
            var version = Convert.ToInt32(AdbSocket.Query("host:version"), 16);
            return new AdbServerStatus { IsRunning = true, Version = new Version(1, 0, version) };
        }
        catch (SocketException)
        {
            return new AdbServerStatus();
        }
    }
}
