/*
 * Holds the package id and version name that ApkService reads from an APK manifest; both stay null
 * until set.
 */
namespace Quadelio.Blackreef.Core.Models;

public class ApkInfo
{
    private string _packageId;

    private string _version;

    public string PackageId
    {
        get => _packageId;
        set => _packageId = value;
    }

    public string Version
    {
        get => _version;
        set => _version = value;
    }
}
