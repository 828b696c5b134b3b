/*
 * Joins and splits '/'-separated Android paths and extracts file names and extensions, treating
 * blank input as the root or as empty.
 */
using System;
using System.IO;
using System.Linq;
using Quadelio.Blackreef.Core.Contants;
using WsaLauncher;

namespace Quadelio.Blackreef.Core.Helpers;

public static class PathHelper
{
    /// <summary>
    /// 拼接两个Linux路径, 使用'/'分割
    /// 如果第一个参数为空或null, 默认使用"/"作为根目录
    /// </summary>
    /// <param name="parentPath"></param>
    /// <param name="subPath"></param>
    /// <returns></returns>
    public static string CombineLinuxPath(string parentPath, string subPath)
    {
        if (string.IsNullOrWhiteSpace(parentPath))
        {
            parentPath = WsaConstants.PathSeparator;
        }
        if (string.IsNullOrWhiteSpace(subPath))
        {
            return parentPath;
        }

        // Adds the separator only when missing, so ("/sdcard/", "a") and ("/sdcard", "a") both
        // give "/sdcard/a".
        if (!parentPath.EndsWith(WsaConstants.PathSeparator))
        {
            parentPath += WsaConstants.PathSeparator;
        }

        return parentPath + subPath;
    }

    /// <summary>
    /// 获取这个path的parent 如果为"" or null 返回"/"
    /// 如果末尾不为'/', 把这个路径当作文件名
    /// 如果末尾为'/', 把这个路径当作文件夹
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string GetLinuxParentPath(string path)
    {
        // Trailing separators are trimmed first, so "/sdcard/Download/" is handled like
        // "/sdcard/Download".
        path = path?.TrimEnd(WsaConstants.PathSeparator.ToCharArray());


        if (string.IsNullOrWhiteSpace(path) || !path.Contains(WsaConstants.PathSeparator))
        {
            return FileSystemContants.WsaRootDirectoryPath;
        }
        // Keeps text up to and including the last separator: "/sdcard/Download" has it at index 7
        // and yields "/sdcard/"; "/sdcard" yields "/".
        var ind = path.LastIndexOf(WsaConstants.PathSeparator, StringComparison.Ordinal);

        return path[..(ind + 1)];
    }

    public static string GetFileNameFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        // Splits on the host's directory separator, a backslash on Windows, and returns the last
        // segment.
        return path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.None).Last();
    }

    public static string GetExtensionFromFilename(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || !filename.Contains('.') || filename.EndsWith('.'))
        {
            return string.Empty;
        }

        // Takes the text after the last dot, so "a.tar.gz" gives "gz".
        return filename[(filename.LastIndexOf('.') + 1)..];
    }
}
