/*
 * Turns lines of ADB shell output into values: key/value pairs, whitespace tokens, and FileItem
 * entries from one line of a long-format listing. ParseFileItem returns null for blank, header,
 * short or unparsable lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quadelio.Blackreef.Core.Helpers;
using Quadelio.Blackreef.Core.Models;

namespace WsaLauncher;

internal class AdbOutputParser
{
    /// <summary>
    /// Splits on every ':' and keeps only the first two parts, so "a:b:c" yields ("a","b"); a line
    /// with no value throws on parts[1].
    /// </summary>
    public static KeyValuePair<string, string> ParseKeyValuePair(string s)
    {
        var parts = s.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        return new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim());
    }

    public static List<string> SplitNonBlankTokens(string s)
    {
        // Split() with no arguments leaves empty strings between runs of whitespace; the filter
        // drops them.
        return s.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    public static FileItem ParseFileItem(string parentPath, string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.StartsWith("ls") || s.StartsWith("total"))
        {
            return null;
        }
        var tokens = SplitNonBlankTokens(s);
        var res = new FileItem { ParentPath = parentPath };

        // Fewer than nine tokens cannot supply the type, size, date, time and name read below.
        if (tokens.Count < 9)
            return null;
        try
        {
            var fileType = tokens[1];
            // Only the first character of the second token decides the type.
            if (fileType[0] == 'd') // directory
            {
                res.Type = FileItemType.Directory;
            }
            else if (fileType[0] == '-')
            {
                res.Type = FileItemType.File;
            }
            else
            {
                // Other type characters return early with only ParentPath and Type set.
                res.Type = FileItemType.Unknown;
                return res;
            }
            res.Size = long.Parse(tokens[5]);
            var dateTimeText = tokens[6] + " " + tokens[7];
            res.LastModifiedTime = DateTime.Parse(dateTimeText);
            // The name is everything after the date-time text, so names with spaces survive
            // tokenizing; "\ " becomes a space.
            res.Filename = s[(s.IndexOf(dateTimeText, StringComparison.Ordinal) + dateTimeText.Length)..].TrimStart().Replace("\\ ", " ");
            if (res.Type == FileItemType.File)
            {
                res.Extension = PathHelper.GetExtensionFromFilename(res.Filename);
            }
            return res;
        }
        catch (Exception)
        {
            // A bad size or date drops the line.
            return null;
        }

    }
}
