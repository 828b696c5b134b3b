/*
 * Describes one entry in a file listing: parent path, name, extension, kind, last write time and
 * size. Strings default to empty, while Type, LastModifiedTime and Size start at the default
 * FileItemType, DateTime.MinValue and 0.
 */
using System;

namespace Quadelio.Blackreef.Core.Models;

public class FileItem
{
    private string _parentPath = string.Empty;

    private string _filename = string.Empty;

    private string _extension = string.Empty;

    private FileItemType _type;

    private DateTime _lastModifiedTime;

    private long _size;

    public string ParentPath
    {
        get => _parentPath;
        set => _parentPath = value;
    }

    public string Filename
    {
        get => _filename;
        set => _filename = value;
    }

    public string Extension
    {
        get => _extension;
        set => _extension = value;
    }

    public FileItemType Type
    {
        get => _type;
        set => _type = value;
    }

    public DateTime LastModifiedTime
    {
        get => _lastModifiedTime;
        set => _lastModifiedTime = value;
    }

    public long Size
    {
        get => _size;
        set => _size = value;
    }
}
