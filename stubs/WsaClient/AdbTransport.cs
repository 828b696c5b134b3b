// Part of the stand-in for the Windows Subsystem for Android: the device side of the adb transport
// (24-byte messages CNXN, OPEN, OKAY, WRTE, CLSE) on one connection from the adb server.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace WsaClient;

internal sealed class AdbTransport
{
    private const uint Cnxn = 0x4E584E43, Open = 0x4E45504F, Okay = 0x59414B4F, Wrte = 0x45545257, Clse = 0x45534C43;
    private const uint Version = 0x01000001;
    private const int OwnMaxPayload = 256 * 1024;
    /// <summary>
    /// The banner names only the cmd feature, where a real adbd lists many features in it, and the
    /// adb server uses only the features that the device's banner names.
    /// </summary>
    private const string Banner = "device::ro.product.name=windows_x86_64;ro.product.model=Subsystem_for_Android(TM);ro.product.device=windows_x86_64;features=cmd";

    private readonly NetworkStream _stream;
    private readonly Device _device;
    private readonly ConcurrentDictionary<uint, AdbStream> _streams = new();
    private uint _lastId;

    public AdbTransport(TcpClient client, Device device)
    {
        _stream = client.GetStream();
        _device = device;
    }

    public int MaxPayload { get; private set; } = 4096;

    /// <summary>
    /// Reads the server's messages until it hangs up; each opened service runs on its own task.
    /// </summary>
    public void Run()
    {
        var header = new byte[24];
        try
        {
            while (true)
            {
                // Each header is taken as it comes: the magic word and the checksum are never
                // checked and the payload length is not held to MaxPayload, whereas adbd drops a
                // message whose magic does not match its command.
                _stream.ReadExactly(header);
                var command = BinaryPrimitives.ReadUInt32LittleEndian(header);
                var arg0 = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                var arg1 = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
                var data = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                _stream.ReadExactly(data);
                switch (command)
                {
                    case Cnxn:
                        MaxPayload = (int)Math.Min(arg1, OwnMaxPayload);
                        Send(Cnxn, Version, OwnMaxPayload, Encoding.UTF8.GetBytes(Banner));
                        break;
                    // Every OPEN is answered OKAY before the service is tried, and a failing
                    // service is closed afterwards in Serve, whereas adbd answers with CLSE alone
                    // when it cannot create the service.
                    case Open:
                        var stream = new AdbStream(this, Interlocked.Increment(ref _lastId), arg0);
                        _streams[stream.LocalId] = stream;
                        Send(Okay, stream.LocalId, arg0);
                        var service = Encoding.UTF8.GetString(data).TrimEnd('\0');
                        Task.Run(() => Serve(stream, service));
                        break;
                    case Okay when _streams.TryGetValue(arg1, out var acknowledged):
                        acknowledged.Acknowledge();
                        break;
                    case Wrte when _streams.TryGetValue(arg1, out var target):
                        target.Receive(data);
                        Send(Okay, arg1, arg0);
                        break;
                    case Clse when _streams.TryRemove(arg1, out var closed):
                        closed.MarkClosed();
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException)
        {
            // the server hung up
        }
        foreach (var stream in _streams.Values)
        {
            stream.MarkClosed();
        }
    }

    public void Send(uint command, uint arg0, uint arg1, byte[] data = null)
    {
        data ??= Array.Empty<byte>();
        var header = new byte[24];
        BinaryPrimitives.WriteUInt32LittleEndian(header, command);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), arg0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), arg1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)data.Sum(b => b));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), command ^ 0xFFFFFFFF);
        lock (_stream)
        {
            _stream.Write(header);
            _stream.Write(data);
        }
    }

    public void SendData(AdbStream stream, byte[] data)
    {
        Send(Wrte, stream.LocalId, stream.RemoteId, data);
    }

    private void Serve(AdbStream stream, string service)
    {
        try
        {
            _device.Serve(service, stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WsaClient: {service} failed: {ex.Message}");
        }
        if (_streams.TryRemove(stream.LocalId, out _))
        {
            try
            {
                Send(Clse, stream.LocalId, stream.RemoteId);
            }
            catch (IOException)
            {
                // the server hung up
            }
        }
    }
}

/// <summary>
/// One service stream: what the server writes is read here, and what the device writes goes out
/// as WRTE messages, each sent once the server has acknowledged the one before.
/// </summary>
internal sealed class AdbStream : Stream
{
    private readonly AdbTransport _transport;
    private readonly BlockingCollection<byte[]> _input = new();
    private readonly SemaphoreSlim _acknowledged = new(0);
    private byte[] _current = Array.Empty<byte>();
    private int _offset;
    private volatile bool _closed;

    public AdbStream(AdbTransport transport, uint localId, uint remoteId)
    {
        _transport = transport;
        LocalId = localId;
        RemoteId = remoteId;
    }

    public uint LocalId { get; }

    public uint RemoteId { get; }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public void Receive(byte[] data) => _input.Add(data);

    public void Acknowledge() => _acknowledged.Release();

    public void MarkClosed()
    {
        _closed = true;
        _input.CompleteAdding();
        _acknowledged.Release();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        while (_offset == _current.Length)
        {
            if (!_input.TryTake(out _current, Timeout.Infinite))
            {
                _current = Array.Empty<byte>();
                return 0;
            }
            _offset = 0;
        }
        var n = Math.Min(count, _current.Length - _offset);
        Array.Copy(_current, _offset, buffer, offset, n);
        _offset += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        for (var sent = 0; sent < count; sent += _transport.MaxPayload)
        {
            if (_closed)
            {
                throw new IOException("The stream was closed by the server");
            }
            _transport.SendData(this, buffer.AsSpan(offset + sent, Math.Min(_transport.MaxPayload, count - sent)).ToArray());
            _acknowledged.Wait();
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
}
