// The front end's part and no more: creates the services as the front end does, connects to the
// subsystem and prints what it holds. Given an APK path, it reads and installs that APK first.
// Start it with example/run.sh, which brings up the stand-ins.
using Quadelio.Blackreef.Core.Contants;
using Quadelio.Blackreef.Core.Services;

var wsa = new WsaService();
wsa.LoadWsaAppInfoDict();
var adb = new AdbService(wsa);
var device = await adb.ConnectWsaAsync();
if (device == null)
{
    Console.WriteLine("The subsystem did not answer.");
    return 1;
}
Console.WriteLine($"Connected to {device.Model} ({device.Product}) as {adb.TestConnectivity()}, adb {await adb.GetAdbVersion()}");

if (args.Length > 0)
{
    await using (var apk = File.OpenRead(args[0]))
    {
        var apkInfo = await new ApkService().GetApkInfoAsync(apk);
        Console.WriteLine($"APK {args[0]}: package {apkInfo?.PackageId}, version {apkInfo?.Version}");
    }
    await using (var apk = File.OpenRead(args[0]))
    {
        Console.WriteLine($"Installed: {await adb.InstallApkAsync(apk)}");
    }
    // The subsystem has written the new app's registry key; the names load again in the background.
    wsa.LoadWsaAppInfoDict();
    await Task.Delay(500);
}

var info = await adb.FetchBasicInfoAsync();
Console.WriteLine($"Android {info.AndroidVersion}, build {info.BuildId}, kernel {info.KernelVersion}, memory {info.TotalMemoryMb} MB");
Console.WriteLine("Apps:");
foreach (var app in await adb.GetAppInfoAsync())
{
    Console.WriteLine($"  {app.PackageName} {app.Version} \"{app.AppName}\" {(app.IsRunning ? "running" : "stopped")} icon {app.IconPath}");
}
Console.WriteLine("Processes:");
foreach (var process in await adb.GetProcessInfoListAsync())
{
    Console.WriteLine($"  {process.ProcessName} ({process.AppName}) CPU {process.CpuTimePercentage}% RSS {process.MemoryRss}");
}
Console.WriteLine(FileSystemContants.WsaUserDirectoryPath + ":");
foreach (var item in await adb.GetFileItemsInPathAsync(FileSystemContants.WsaUserDirectoryPath))
{
    Console.WriteLine($"  {item.Type,-9} {item.Size,8} {item.LastModifiedTime:yyyy-MM-dd HH:mm} {item.Filename}");
}
return 0;
