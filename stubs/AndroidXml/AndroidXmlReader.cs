// Stand-in for the AndroidXml package, which no registry here serves: reads Android binary XML
// (the AndroidManifest.xml inside an APK) node by node, with only the members that the callers use.
using System.Buffers.Binary;
using System.Text;
using System.Xml;

namespace AndroidXml;

/// <summary>
/// Unlike the package's reader, which derives from XmlReader, this class has no base type, so it
/// cannot be passed where an XmlReader is expected.
/// </summary>
public class AndroidXmlReader : IDisposable
{
    private const uint NoIndex = 0xFFFFFFFF;

    private readonly Stream _stream;
    private readonly Dictionary<string, string> _prefixByUri = new();
    private readonly List<(string Name, string Value)> _attributes = new();
    private string[] _strings = Array.Empty<string>();
    private byte[] _data;
    private int _position;
    private string _elementName = string.Empty;
    private int _attributeIndex = -1;

    public AndroidXmlReader(Stream stream)
    {
        _stream = stream;
    }

    public XmlNodeType NodeType { get; private set; } = XmlNodeType.None;

    public int AttributeCount => _attributes.Count;

    /// <summary>
    /// The attribute's name after MoveToAttribute, `prefix:name` in a namespace; else the element's.
    /// </summary>
    public string Name => _attributeIndex >= 0 ? _attributes[_attributeIndex].Name : _elementName;

    /// <summary>
    /// The attribute's value as text: its raw string, else its typed data written out.
    /// </summary>
    public string Value => _attributeIndex >= 0 ? _attributes[_attributeIndex].Value : string.Empty;

    public void MoveToAttribute(int i)
    {
        if (i < 0 || i >= _attributes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(i));
        }
        _attributeIndex = i;
    }

    /// <summary>
    /// Moves to the next element, end element or text node; false at the end of the document.
    /// </summary>
    public async Task<bool> ReadAsync()
    {
        if (_data == null)
        {
            using var buffer = new MemoryStream();
            await _stream.CopyToAsync(buffer);
            _data = buffer.ToArray();
            if (_data.Length < 8 || U16(0) != 0x0003)
            {
                throw new XmlException("Not an Android binary XML document");
            }
            _position = U16(2);
        }
        _attributes.Clear();
        _attributeIndex = -1;
        while (_position + 8 <= _data.Length)
        {
            var chunk = _position;
            var type = U16(chunk);
            var body = chunk + U16(chunk + 2);
            var size = (int)U32(chunk + 4);
            if (size < 8)
            {
                throw new XmlException($"Bad chunk size at {chunk}");
            }
            _position = chunk + size;
            switch (type)
            {
                case 0x0001:
                    ReadStringPool(chunk);
                    break;
                case 0x0100:
                    _prefixByUri[String(U32(chunk + 20))] = String(U32(chunk + 16));
                    break;
                case 0x0102:
                    ReadStartElement(body);
                    NodeType = XmlNodeType.Element;
                    return true;
                case 0x0103:
                    _elementName = String(U32(chunk + 20));
                    NodeType = XmlNodeType.EndElement;
                    return true;
                case 0x0104:
                    _elementName = string.Empty;
                    NodeType = XmlNodeType.Text;
                    return true;
            }
        }
        NodeType = XmlNodeType.None;
        return false;
    }

    public void Dispose()
    {
        _stream.Dispose();
    }

    private void ReadStartElement(int body)
    {
        _elementName = String(U32(body + 4));
        var start = body + U16(body + 8);
        var size = U16(body + 10);
        for (var i = 0; i < U16(body + 12); i++)
        {
            var a = start + i * size;
            var name = String(U32(a + 4));
            var uri = String(U32(a));
            if (uri.Length > 0 && _prefixByUri.TryGetValue(uri, out var prefix))
            {
                name = prefix + ":" + name;
            }
            var raw = U32(a + 8);
            _attributes.Add((name, raw != NoIndex ? String(raw) : TypedValue(_data[a + 15], U32(a + 16))));
        }
    }

    private string TypedValue(byte dataType, uint data)
    {
        return dataType switch
        {
            0x03 => String(data),
            0x10 => ((int)data).ToString(),
            0x11 => "0x" + data.ToString("x8"),
            0x12 => data != 0 ? "true" : "false",
            0x01 => "@" + data.ToString("X8"),
            _ => data.ToString(),
        };
    }

    private void ReadStringPool(int chunk)
    {
        var count = (int)U32(chunk + 8);
        var utf8 = (U32(chunk + 16) & 0x100) != 0;
        var stringsStart = chunk + (int)U32(chunk + 20);
        var offsets = chunk + U16(chunk + 2);
        _strings = new string[count];
        for (var i = 0; i < count; i++)
        {
            var p = stringsStart + (int)U32(offsets + i * 4);
            if (utf8)
            {
                ReadLength8(ref p);
                var bytes = ReadLength8(ref p);
                _strings[i] = Encoding.UTF8.GetString(_data, p, bytes);
            }
            else
            {
                int length = U16(p);
                p += 2;
                if ((length & 0x8000) != 0)
                {
                    length = ((length & 0x7FFF) << 16) | U16(p);
                    p += 2;
                }
                _strings[i] = Encoding.Unicode.GetString(_data, p, length * 2);
            }
        }
    }

    /// <summary>
    /// A UTF-8 pool length: one byte, or two when the first has its high bit set.
    /// </summary>
    private int ReadLength8(ref int p)
    {
        int length = _data[p++];
        return (length & 0x80) != 0 ? ((length & 0x7F) << 8) | _data[p++] : length;
    }

    private string String(uint index)
    {
        return index < _strings.Length ? _strings[index] : string.Empty;
    }

    private ushort U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(offset));

    private uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset));
}
