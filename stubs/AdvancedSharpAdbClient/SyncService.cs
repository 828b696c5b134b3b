// Stand-in for the AdvancedSharpAdbClient package, which no registry here serves: file transfer
// with the device over the adb sync protocol.
using System.Buffers.Binary;
using System.Text;

namespace AdvancedSharpAdbClient;

/// <summary>
/// Pushes and pulls files; this stand-in reports no progress.
/// </summary>
public class SyncService : IDisposable
{
    private const int MaxChunk = 64 * 1024;

    private readonly AdbSocket _socket = new();

    /// <summary>
    /// The client argument is ignored and the connection always goes to the adb server on the local
    /// default port, whereas the library's SyncService opens its socket to the endpoint of the
    /// client it is given.
    /// </summary>
    public SyncService(AdvancedAdbClient client, DeviceData device)
    {
        _socket.SetDevice(device);
        _socket.SendRequest("sync:");
    }

    public void Push(Stream stream, string remotePath, int permissions, DateTimeOffset timestamp, IProgress<int> progress, CancellationToken cancellationToken)
    {
        SendRequest("SEND", Encoding.UTF8.GetBytes($"{remotePath},{permissions}"));
        var buffer = new byte[MaxChunk];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SendRequest("DATA", buffer.AsSpan(0, read));
        }
        SendHeader("DONE", (uint)timestamp.ToUnixTimeSeconds());
        var (id, length) = ReadHeader();
        if (id != "OKAY")
        {
            throw new InvalidOperationException(_socket.ReadText((int)length));
        }
    }

    public void Pull(string remotePath, Stream stream, IProgress<int> progress, CancellationToken cancellationToken)
    {
        SendRequest("RECV", Encoding.UTF8.GetBytes(remotePath));
        var buffer = new byte[MaxChunk];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (id, length) = ReadHeader();
            switch (id)
            {
                case "DONE":
                    return;
                case "DATA" when length <= MaxChunk:
                    _socket.Stream.ReadExactly(buffer, 0, (int)length);
                    stream.Write(buffer, 0, (int)length);
                    break;
                case "FAIL":
                    throw new InvalidOperationException($"{remotePath}: {_socket.ReadText((int)length)}");
                default:
                    throw new InvalidOperationException($"Unexpected sync answer '{id}'");
            }
        }
    }

    public void Dispose()
    {
        try
        {
            SendHeader("QUIT", 0);
        }
        catch (IOException)
        {
            // the server has closed the connection already
        }
        _socket.Dispose();
    }

    private void SendRequest(string id, ReadOnlySpan<byte> data)
    {
        SendHeader(id, (uint)data.Length);
        _socket.Stream.Write(data);
    }

    private void SendHeader(string id, uint value)
    {
        var header = new byte[8];
        Encoding.ASCII.GetBytes(id, header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), value);
        _socket.Stream.Write(header);
    }

    private (string Id, uint Length) ReadHeader()
    {
        var header = new byte[8];
        _socket.Stream.ReadExactly(header);
        return (Encoding.ASCII.GetString(header, 0, 4), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
    }
}
