// Stand-in for the Windows Subsystem for Android (its WsaClient and the Android device behind it),
// which these machines lack. It listens where the subsystem's adb port is (127.0.0.1:58526) and
// answers as an Android device behind adb: a folder stands for /sdcard/, device.json seeds the
// props and packages, and each app it holds gets an Uninstall key in the registry stand-in.
// Usage: WsaClient [folder for /sdcard/] [seed file]
using System.Net;
using System.Net.Sockets;
using WsaClient;

var sdcard = args.Length > 0 ? args[0] : "sdcard";
var device = new Device(sdcard, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "device.json"));
var listener = new TcpListener(IPAddress.Loopback, 58526);
listener.Start();
Console.WriteLine($"WsaClient: listening on {listener.LocalEndpoint}, /sdcard/ is {Path.GetFullPath(sdcard)}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new AdbTransport(client, device).Run());
}
