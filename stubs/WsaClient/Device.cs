// Part of the stand-in for the Windows Subsystem for Android: the device's state (props, packages,
// processes, a folder for /sdcard/) and its answers to the shell, exec and sync services, as an
// Android shell prints them.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Quadelio.Blackreef.Core.Services;

namespace WsaClient;

internal sealed class DeviceProcess
{
    public string User { get; set; } = "root";

    public string Cmdline { get; set; } = string.Empty;

    public double Cpu { get; set; }

    public string Rss { get; set; } = "64M";
}

internal sealed class Package
{
    public string Id { get; set; } = string.Empty;

    public string VersionName { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public int Uid { get; set; }

    public bool System { get; set; }

    public bool Running { get; set; }

    public double Cpu { get; set; }

    public string Rss { get; set; } = "64M";
}

internal sealed class DeviceSeed
{
    public Dictionary<string, string> Props { get; set; } = new();

    public Dictionary<string, string> Env { get; set; } = new();

    public List<DeviceProcess> Processes { get; set; } = new();

    public List<Package> Packages { get; set; } = new();
}

internal sealed class Device
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const int MaxSyncChunk = 64 * 1024;

    private readonly string _sdcard;
    private readonly DeviceSeed _state;

    public Device(string sdcard, string seedFile)
    {
        _sdcard = Path.GetFullPath(sdcard);
        Directory.CreateDirectory(_sdcard);
        _state = JsonSerializer.Deserialize<DeviceSeed>(File.ReadAllText(seedFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        foreach (var package in _state.Packages.Where(p => !p.System))
        {
            WriteUninstallKey(package);
        }
    }

    public void Serve(string service, Stream stream)
    {
        if (service == "sync:")
        {
            Sync(stream);
            return;
        }
        var colon = service.IndexOf(':');
        if (colon < 0 || service[..colon] is not ("shell" or "exec"))
        {
            return;
        }
        var output = RunCommandLine(service[(colon + 1)..], stream);
        Console.WriteLine($"WsaClient: {service}\n{output.TrimEnd()}");
        stream.Write(Encoding.UTF8.GetBytes(output));
    }

    /// <summary>
    /// Runs pipelines joined by &amp;&amp; (stopping at the first failure) or ';'; a pipeline's
    /// output is the next command's input.
    /// </summary>
    private string RunCommandLine(string line, Stream stream)
    {
        var output = new StringBuilder();
        var pipeline = new List<List<string>> { new() };
        foreach (var (text, isOperator) in Tokenize(line).Append(("", true)))
        {
            if (!isOperator)
            {
                pipeline[^1].Add(text);
                continue;
            }
            if (text == "|")
            {
                pipeline.Add(new List<string>());
                continue;
            }
            string input = null;
            var code = 0;
            foreach (var args in pipeline.Where(a => a.Count > 0))
            {
                (input, code) = Run(args, input, stream);
            }
            output.Append(input);
            if (text == "&&" && code != 0)
            {
                break;
            }
            pipeline = new List<List<string>> { new() };
        }
        return output.ToString();
    }

    /// <summary>
    /// Words and the operators |, &amp;&amp; and ';'; single quotes and backslashes quote.
    /// </summary>
    private static List<(string Text, bool IsOperator)> Tokenize(string line)
    {
        // Only single quotes and backslashes quote here, unlike sh, where double quotes also group
        // words; a lone '&' only ends a word instead of sending the command to the background.
        var tokens = new List<(string, bool)>();
        var word = new StringBuilder();
        var inWord = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '\'')
            {
                var end = line.IndexOf('\'', i + 1);
                end = end < 0 ? line.Length : end;
                word.Append(line, i + 1, end - i - 1);
                i = end;
                inWord = true;
            }
            else if (c == '\\' && i + 1 < line.Length)
            {
                word.Append(line[++i]);
                inWord = true;
            }
            else if (char.IsWhiteSpace(c) || c is '|' or '&' or ';')
            {
                if (inWord)
                {
                    tokens.Add((word.ToString(), false));
                    word.Clear();
                    inWord = false;
                }
                if (c == '&' && i + 1 < line.Length && line[i + 1] == '&')
                {
                    tokens.Add(("&&", true));
                    i++;
                }
                else if (c is '|' or ';')
                {
                    tokens.Add((c.ToString(), true));
                }
            }
            else
            {
                word.Append(c);
                inWord = true;
            }
        }
        if (inWord)
        {
            tokens.Add((word.ToString(), false));
        }
        return tokens;
    }

    private (string Output, int Code) Run(List<string> args, string input, Stream stream)
    {
        string Arg(int i) => i < args.Count ? args[i] : string.Empty;
        switch (args[0])
        {
            case "getprop":
                return (_state.Props.GetValueOrDefault(Arg(1), string.Empty) + "\n", 0);
            case "uname":
                // Any argument other than -r prints just "Linux", unlike uname, where -a prints
                // all fields.
                return ((Arg(1) == "-r" ? File.ReadAllText("/proc/sys/kernel/osrelease").Trim() : "Linux") + "\n", 0);
            case "cat":
                // Only /proc/meminfo and files under /sdcard can be read; any other path reports a
                // missing file.
                var file = Arg(1) == "/proc/meminfo" ? Arg(1) : LocalPath(Arg(1));
                return File.Exists(file) ? (File.ReadAllText(file), 0) : ($"cat: {Arg(1)}: No such file or directory\n", 1);
            case "grep":
                // The first argument is always the .NET regex, so an option such as -v would be
                // taken as the pattern.
                var matches = (input ?? string.Empty).Split('\n').Where(l => l.Length > 0 && Regex.IsMatch(l, Arg(1))).ToList();
                return (string.Concat(matches.Select(l => l + "\n")), matches.Count > 0 ? 0 : 1);
            case "ls":
                return List(args.Skip(1).LastOrDefault(a => !a.StartsWith('-')) ?? "/");
            case "ps":
                // Only USER and CMDLINE columns are printed, whatever the options, unlike
                // Android's ps, which also shows PID and other columns.
                return ("USER           CMDLINE\n" + string.Concat(Processes().Select(p => $"{p.User,-14} {p.Cmdline}\n")), 0);
            case "top":
                // Options other than -q are ignored, so -n, -b or -o change nothing.
                return ((args.Contains("-q") ? string.Empty : "USER           CMDLINE %CPU RES\n") + string.Concat(Processes().Select(p =>
                    $"{p.User,-14} {p.Cmdline} {p.Cpu.ToString("0.0", CultureInfo.InvariantCulture)} {p.Rss}\n")), 0);
            case "printenv":
                return (string.Concat(_state.Env.Select(e => $"{e.Key}={e.Value}\n")), 0);
            case "pm":
                return PackageCommand(args.Skip(1).ToList(), stream);
            case "cmd" when Arg(1) == "package":
                return PackageCommand(args.Skip(2).ToList(), stream);
            case "dumpsys" when Arg(1) == "package":
                var package = Find(Arg(2));
                return package == null
                    ? ($"Unable to find package: {Arg(2)}\n", 0)
                    : ($"Packages:\n  Package [{package.Id}]:\n    userId={package.Uid}\n    versionName={package.VersionName}\n", 0);
            case "monkey" when Arg(1) == "-p":
                return SetRunning(Arg(2), true) ? ("Events injected: 1\n", 0) : ("** No activities found to run, monkey aborted.\n", 252);
            case "am" when Arg(1) == "force-stop":
                SetRunning(Arg(2), false);
                return (string.Empty, 0);
            case "am" when Arg(1) == "start":
                return StartActivity(args);
            default:
                return ($"/system/bin/sh: {args[0]}: inaccessible or not found\n", 127);
        }
    }

    /// <summary>
    /// Starts the activity that -n names, or else hands the intent of -a and -d on; either way
    /// the intent line is printed.
    /// </summary>
    private (string Output, int Code) StartActivity(List<string> args)
    {
        var parts = new List<string>();
        foreach (var (option, key) in new[] { ("-a", "act"), ("-d", "dat"), ("-n", "cmp") })
        {
            var i = args.IndexOf(option);
            if (i > 0 && i + 1 < args.Count)
            {
                parts.Add($"{key}={args[i + 1]}");
            }
        }
        var component = args.IndexOf("-n") is var n and > 0 && n + 1 < args.Count ? args[n + 1] : null;
        if (component != null && !SetRunning(component.Split('/')[0], true))
        {
            return ($"Error: Activity class {{{component}}} does not exist.\n", 1);
        }
        return ($"Starting: Intent {{ {string.Join(" ", parts)} }}\n", 0);
    }

    private (string Output, int Code) PackageCommand(List<string> args, Stream stream)
    {
        switch (args.FirstOrDefault())
        {
            case "list" when args.ElementAtOrDefault(1) == "packages":
                lock (_state)
                {
                    return (string.Concat(_state.Packages
                        .Where(p => !args.Contains("-3") || !p.System)
                        .Select(p => "package:" + (args.Contains("-f") ? ApkPath(p) + "=" : string.Empty) + p.Id + "\n")), 0);
                }
            case "uninstall":
                lock (_state)
                {
                    var package = Find(args.LastOrDefault());
                    if (package == null || package.System)
                    {
                        return ("Failure [DELETE_FAILED_INTERNAL_ERROR]\n", 1);
                    }
                    _state.Packages.Remove(package);
                    using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallPath);
                    uninstall.DeleteSubKeyTree(package.Id, false);
                    return ("Success\n", 0);
                }
            case "install" when args.IndexOf("-S") is var s and > 0 && long.TryParse(args.ElementAtOrDefault(s + 1), out var size):
                return Install(stream, size);
            default:
                return ($"Unknown command: {string.Join(" ", args)}\n", 1);
        }
    }

    /// <summary>
    /// Reads the APK that follows on the stream and installs it under its manifest's package id.
    /// </summary>
    private (string Output, int Code) Install(Stream stream, long size)
    {
        var apk = new byte[size];
        stream.ReadExactly(apk);
        var info = new ApkService().GetApkInfoAsync(new MemoryStream(apk)).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(info?.PackageId))
        {
            return ("Failure [INSTALL_PARSE_FAILED_NO_CERTIFICATES: no manifest]\n", 1);
        }
        lock (_state)
        {
            var old = Find(info.PackageId);
            var package = new Package
            {
                Id = info.PackageId,
                VersionName = info.Version ?? string.Empty,
                Label = old?.Label ?? info.PackageId,
                Uid = old?.Uid ?? _state.Packages.Max(p => p.Uid) + 1,
            };
            _state.Packages.Remove(old);
            _state.Packages.Add(package);
            WriteUninstallKey(package);
        }
        return ("Success\n", 0);
    }

    private (string Output, int Code) List(string devicePath)
    {
        var folder = LocalPath(devicePath);
        if (!Directory.Exists(folder))
        {
            return ($"ls: {devicePath}: No such file or directory\n", 1);
        }
        var rows = new DirectoryInfo(folder).GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal).Select(e =>
        {
            var type = e.LinkTarget != null ? 'l' : e is DirectoryInfo ? 'd' : '-';
            var size = e is FileInfo file && type == '-' ? file.Length : 4096;
            var blocks = (size + 4095) / 4096 * 8;
            var mode = string.Concat(Enumerable.Range(0, 9).Select(i => ((int)e.UnixFileMode & (1 << (8 - i))) != 0 ? "rwx"[i % 3] : '-'));
            var name = type == 'l' ? $"{e.Name} -> {e.LinkTarget}" : e.Name;
            // The listing is always long-form with owner root and group sdcard_rw, even without
            // -l, unlike ls, which then prints names only.
            return (Blocks: blocks, Text: $"{blocks} {type}{mode} {(type == 'd' ? 2 : 1)} root sdcard_rw {size} {e.LastWriteTime:yyyy-MM-dd HH:mm} {name}\n");
        }).ToList();
        return ($"total {rows.Sum(r => r.Blocks)}\n" + string.Concat(rows.Select(r => r.Text)), 0);
    }

    /// <summary>
    /// SEND writes a file with the mode's permission bits, RECV sends one back, QUIT ends.
    /// </summary>
    private void Sync(Stream stream)
    {
        while (ReadSyncHeader(stream) is var (id, length) && id != "QUIT")
        {
            var argument = Encoding.UTF8.GetString(ReadBytes(stream, length));
            Console.WriteLine($"WsaClient: sync: {id} {argument}");
            if (id == "SEND")
            {
                ReceiveFile(stream, argument);
            }
            else if (id == "RECV")
            {
                SendFile(stream, argument);
            }
            else
            {
                WriteSync(stream, "FAIL", Encoding.UTF8.GetBytes($"unknown sync request {id}"));
                return;
            }
        }
    }

    private void ReceiveFile(Stream stream, string argument)
    {
        var comma = argument.LastIndexOf(',');
        var path = LocalPath(argument[..comma]);
        using var content = new MemoryStream();
        (string Id, uint Length) header;
        while ((header = ReadSyncHeader(stream)).Id == "DATA")
        {
            content.Write(ReadBytes(stream, header.Length));
        }
        try
        {
            File.WriteAllBytes(path ?? throw new UnauthorizedAccessException("Permission denied"), content.ToArray());
            File.SetUnixFileMode(path, (UnixFileMode)(int.Parse(argument[(comma + 1)..]) & 0x1FF));
            File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeSeconds(header.Length).UtcDateTime);
            WriteSync(stream, "OKAY", Array.Empty<byte>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WriteSync(stream, "FAIL", Encoding.UTF8.GetBytes($"couldn't create file: {ex.Message}"));
        }
    }

    private void SendFile(Stream stream, string devicePath)
    {
        var path = LocalPath(devicePath);
        if (!File.Exists(path))
        {
            WriteSync(stream, "FAIL", Encoding.UTF8.GetBytes("No such file or directory"));
            return;
        }
        var content = File.ReadAllBytes(path);
        for (var i = 0; i < content.Length; i += MaxSyncChunk)
        {
            WriteSync(stream, "DATA", content.AsSpan(i, Math.Min(MaxSyncChunk, content.Length - i)).ToArray());
        }
        WriteSync(stream, "DONE", Array.Empty<byte>());
    }

    private static (string Id, uint Length) ReadSyncHeader(Stream stream)
    {
        var header = ReadBytes(stream, 8);
        return (Encoding.ASCII.GetString(header, 0, 4), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
    }

    private static byte[] ReadBytes(Stream stream, uint length)
    {
        var bytes = new byte[length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static void WriteSync(Stream stream, string id, byte[] data)
    {
        var message = new byte[8 + data.Length];
        Encoding.ASCII.GetBytes(id, message);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(4), (uint)data.Length);
        data.CopyTo(message, 8);
        stream.Write(message);
    }

    /// <summary>
    /// The local path of a device path under /sdcard/; null for any other.
    /// </summary>
    private string LocalPath(string devicePath)
    {
        // Paths outside /sdcard give null, so sync pushes there fail with permission denied, even
        // where a real device allows writes, such as /data/local/tmp.
        if (devicePath != "/sdcard" && !devicePath.StartsWith("/sdcard/"))
        {
            return null;
        }
        var path = Path.GetFullPath(Path.Combine(_sdcard, devicePath["/sdcard".Length..].TrimStart('/')));
        return path.StartsWith(_sdcard) ? path : null;
    }

    private List<DeviceProcess> Processes()
    {
        lock (_state)
        {
            return _state.Processes.Concat(_state.Packages.Where(p => p.Running).Select(p => new DeviceProcess
            {
                User = p.Uid >= 10000 ? $"u0_a{p.Uid - 10000}" : p.Uid == 1000 ? "system" : "root",
                Cmdline = p.Id,
                Cpu = p.Cpu,
                Rss = p.Rss,
            })).ToList();
        }
    }

    private bool SetRunning(string packageId, bool running)
    {
        lock (_state)
        {
            var package = Find(packageId);
            if (package != null)
            {
                package.Running = running;
            }
            return package != null;
        }
    }

    private Package Find(string packageId)
    {
        lock (_state)
        {
            return _state.Packages.FirstOrDefault(p => p.Id == packageId);
        }
    }

    private static string ApkPath(Package package)
    {
        return package.System ? $"/system/priv-app/{package.Id}/{package.Id}.apk" : $"/data/app/{package.Id}-1/base.apk";
    }

    /// <summary>
    /// The Uninstall key that the subsystem writes for each app it installs.
    /// </summary>
    private void WriteUninstallKey(Package package)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallPath + "\\" + package.Id);
        key.SetValue("AndroidPackageName", package.Id);
        key.SetValue("DisplayName", package.Label);
        key.SetValue("DisplayIcon", Path.Combine(Path.GetDirectoryName(_sdcard)!, "LocalState", package.Id + ".ico"));
    }
}
