/*
 * Settable record of device details: Android and kernel versions start as "Unknown", the build id
 * as empty, and total memory as 0 until a caller fills them in.
 */
namespace Quadelio.Blackreef.Core.Models;

public class BasicInfo
{
    private string _androidVersion = "Unknown";

    private string _kernelVersion = "Unknown";

    private string _buildId = string.Empty;

    private long _totalMemoryMb;

    public string AndroidVersion
    {
        get => _androidVersion;
        set => _androidVersion = value;
    }

    public string KernelVersion
    {
        get => _kernelVersion;
        set => _kernelVersion = value;
    }

    public string BuildId
    {
        get => _buildId;
        set => _buildId = value;
    }

    public long TotalMemoryMb
    {
        get => _totalMemoryMb;
        set => _totalMemoryMb = value;
    }
}
