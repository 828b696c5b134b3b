/*
 * ProcessInfo extends WsaAppInfo, so one object carries an installed app's package, icon, name,
 * version and running flag, together with its process name, CPU share and resident memory. Every
 * string starts empty.
 */
namespace Quadelio.Blackreef.Core.Models;

public class ProcessInfo : WsaAppInfo
{
    private string _processName = string.Empty;

    private double _cpuTimePercentage;

    /// <summary>
    /// Resident memory is kept as a display string, not a number, so it cannot be summed or
    /// compared numerically.
    /// </summary>
    private string _memoryRss = string.Empty;

    public string ProcessName
    {
        get => _processName;
        set => _processName = value;
    }
    public double CpuTimePercentage
    {
        get => _cpuTimePercentage;
        set => _cpuTimePercentage = value;
    }
    public string MemoryRss
    {
        get => _memoryRss;
        set => _memoryRss = value;
    }
}

/// <summary>
/// Installed-app record stored by package name in WsaService's dictionary; IsRunning defaults to
/// false.
/// </summary>
public class WsaAppInfo
{
    private string _packageName = string.Empty;

    private string _iconPath= string.Empty;

    private string _appName= string.Empty;

    private string _version= string.Empty;

    private bool _isRunning;

    public string PackageName
    {
        get => _packageName;
        set => _packageName = value;
    }
    public string IconPath
    {
        get => _iconPath;
        set => _iconPath = value;
    }
    public string AppName
    {
        get => _appName;
        set => _appName = value;
    }

    public string Version
    {
        get => _version;
        set => _version = value;
    }

    public bool IsRunning
    {
        get => _isRunning;
        set => _isRunning = value;
    }
}
