// Stand-in for the AdvancedSharpAdbClient package, which no registry here serves: one connection
// to the adb server on 127.0.0.1:5037, speaking its length-prefixed request protocol.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AdvancedSharpAdbClient;

internal sealed class AdbSocket : IDisposable
{
    private readonly TcpClient _client = new();

    public AdbSocket()
    {
        _client.Connect(new IPEndPoint(IPAddress.Loopback, 5037));
        Stream = _client.GetStream();
    }

    public NetworkStream Stream { get; }

    /// <summary>
    /// Sends one request and reads its OKAY; a FAIL answer throws with the server's message.
    /// </summary>
    public void SendRequest(string request)
    {
        var body = Encoding.UTF8.GetBytes(request);
        Stream.Write(Encoding.ASCII.GetBytes(body.Length.ToString("X4")));
        Stream.Write(body);
        var status = ReadText(4);
        if (status != "OKAY")
        {
            throw new InvalidOperationException(status == "FAIL" ? ReadString() : $"adb answered '{status}' to {request}");
        }
    }

    /// <summary>
    /// Switches this connection to the device, so that the next request is a device service.
    /// </summary>
    public void SetDevice(DeviceData device)
    {
        SendRequest("host:transport:" + device.Serial);
    }

    public string ReadString()
    {
        return ReadText(Convert.ToInt32(ReadText(4), 16));
    }

    public string ReadText(int length)
    {
        var buffer = new byte[length];
        Stream.ReadExactly(buffer);
        return Encoding.UTF8.GetString(buffer);
    }

    /// <summary>
    /// A host request whose answer is text.
    /// </summary>
    public static string Query(string request)
    {
        using var socket = new AdbSocket();
        socket.SendRequest(request);
        return socket.ReadString();
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
