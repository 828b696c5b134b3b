// Stand-in for the Windows registry (Microsoft.Win32.Registry), which throws off Windows. A key is
// a folder and a value a file holding its text, under the folder named by WSA_REGISTRY_ROOT
// (default ~/.wsa-registry). Compiled into the library only when not building on Windows, and into
// the subsystem stand-in, which writes its apps' keys through it.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey CurrentUser => new(Path.Combine(
        Environment.GetEnvironmentVariable("WSA_REGISTRY_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wsa-registry"),
        "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    public RegistryKey(string folder)
    {
        _folder = folder;
    }

    /// <summary>
    /// Null when the key does not exist, as in the real registry.
    /// </summary>
    public RegistryKey OpenSubKey(string name)
    {
        var folder = PathOf(name);
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public RegistryKey CreateSubKey(string name)
    {
        return new RegistryKey(Directory.CreateDirectory(PathOf(name)).FullName);
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        if (Directory.Exists(PathOf(name)) || throwOnMissingSubKey)
        {
            Directory.Delete(PathOf(name), true);
        }
    }

    public string[] GetSubKeyNames()
    {
        return Directory.GetDirectories(_folder).Select(Path.GetFileName).ToArray();
    }

    public object GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public void SetValue(string name, object value)
    {
        File.WriteAllText(Path.Combine(_folder, name), value.ToString());
    }

    public void Dispose()
    {
    }

    private string PathOf(string name)
    {
        return Path.Combine(new[] { _folder }.Concat(name.Split('\\')).ToArray());
    }
}
