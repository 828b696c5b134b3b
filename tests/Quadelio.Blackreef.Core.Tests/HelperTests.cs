/*
 * Exercises the static helpers one at a time with no device: ZXing-based QR decoding from a
 * bitmap, Sentry reporting and the XAML-parse wrapper, parsing of directory listing lines and
 * key/value output, Linux path joining and parent lookup, and a JSON round trip of ApkInfo.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Quadelio.Blackreef.Core.Helpers;
using Quadelio.Blackreef.Core.Models;
using Sentry;
using WsaLauncher;
using ZXing;
using ZXing.QrCode;

namespace Quadelio.Blackreef.Core.Tests;

/// <summary>
/// QR codes, crash reports, and the parsing and path rules that the adb services rest on.
/// </summary>
public class HelperTests
{
    [Fact]
    public void ReadsAQrCodeFromABitmap()
    {
        var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { Width = 200, Height = 200 } };
        var pixels = writer.Write("wsa://com.example.hello/");
        using var bitmap = new Bitmap(pixels.Width, pixels.Height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, pixels.Width, pixels.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Copying in one block works because at 32 bits a pixel each row is exactly width times
        // four bytes, so the bitmap stride has no padding.
        Marshal.Copy(pixels.Pixels, 0, data.Scan0, pixels.Pixels.Length);
        bitmap.UnlockBits(data);
        Assert.Equal("wsa://com.example.hello/", QrCodeHelper.ReadQrCodeFromBitmap(bitmap));

        using var blank = new Bitmap(100, 100);
        // An image with no code in it decodes to an empty string, not null.
        Assert.Equal(string.Empty, QrCodeHelper.ReadQrCodeFromBitmap(blank));
    }

    [Fact]
    public void ReportsExceptionsWithoutThrowing()
    {
        // The handle from GetSentry is disposed before LogException runs, so logging must still
        // return without throwing afterwards.
        using (ExceptionHelper.GetSentry())
        {
            Assert.True(SentrySdk.IsEnabled);
        }
        ExceptionHelper.LogException(new InvalidOperationException("reported"));

        var ran = false;
        ExceptionHelper.ExecuteXamlParse(() => ran = true);
        Assert.True(ran);
        var thrown = new ArithmeticException("bad xaml");
        // An exception from the action is rethrown as the very same instance, not wrapped.
        Assert.Same(thrown, Assert.Throws<ArithmeticException>(() => ExceptionHelper.ExecuteXamlParse(() => throw thrown)));
    }

    [Fact]
    public void ParsesListingLines()
    {
        // The fields are block count, mode, link count, owner, group, size, date, time and name.
        // The first mode character picks the type: d gives Directory, - gives File and l gives
        // Unknown. A directory gets an empty extension.
        var folder = AdbOutputParser.ParseFileItem("/sdcard/", "8 drwxrwx--x 2 root sdcard_rw 4096 2023-01-05 14:20 Download");
        Assert.Equal((FileItemType.Directory, 4096L, new DateTime(2023, 1, 5, 14, 20, 0), "Download", ""),
            (folder.Type, folder.Size, folder.LastModifiedTime, folder.Filename, folder.Extension));
        var file = AdbOutputParser.ParseFileItem("/sdcard/", "8 -rw-rw---- 1 root sdcard_rw 1234 2023-01-05 14:20 my holiday\\ photo.tar.gz");
        // The name is everything after the time, with backslash-escaped spaces unescaped. The
        // extension is only the text after the last dot, so tar.gz gives gz.
        Assert.Equal((FileItemType.File, 1234L, "my holiday photo.tar.gz", "gz"), (file.Type, file.Size, file.Filename, file.Extension));
        Assert.Equal(FileItemType.Unknown, AdbOutputParser.ParseFileItem("/", "0 lrwxrwxrwx 1 root root 21 2023-01-05 14:20 sdcard -> /storage/self/primary").Type);
        // A total line, a line cut off after the size, or a size that is not a number each give
        // null rather than throwing.
        Assert.Null(AdbOutputParser.ParseFileItem("/", "total 16"));
        Assert.Null(AdbOutputParser.ParseFileItem("/", "8 drwxrwx--x 2 root sdcard_rw 4096"));
        Assert.Null(AdbOutputParser.ParseFileItem("/", "8 -rw-rw---- 1 root sdcard_rw big 2023-01-05 14:20 name"));

        // Key and value are split at the colon with the padding trimmed, and a colon with nothing
        // after it throws.
        Assert.Equal(new KeyValuePair<string, string>("MemTotal", "16318464 kB"), AdbOutputParser.ParseKeyValuePair("MemTotal:       16318464 kB"));
        Assert.ThrowsAny<Exception>(() => AdbOutputParser.ParseKeyValuePair("MemTotal:"));
        // Spaces and tabs both separate tokens, and leading, trailing or repeated separators yield
        // no empty entries.
        Assert.Equal(new[] { "u0_a57", "com.example.hello", "3.4", "120M" }, AdbOutputParser.SplitNonBlankTokens(" u0_a57   com.example.hello\t3.4 120M "));
    }

    [Fact]
    public void CombinesAndSplitsLinuxPaths()
    {
        // A trailing slash on the base is not doubled, an empty base yields a rooted path, and a
        // null name leaves the base unchanged.
        Assert.Equal("/sdcard/a", PathHelper.CombineLinuxPath("/sdcard", "a"));
        Assert.Equal("/sdcard/a", PathHelper.CombineLinuxPath("/sdcard/", "a"));
        Assert.Equal("/a", PathHelper.CombineLinuxPath("", "a"));
        Assert.Equal("/sdcard", PathHelper.CombineLinuxPath("/sdcard", null));
        // The parent keeps a trailing slash whether or not the input had one, and both the root
        // and a bare name give the root.
        Assert.Equal("/sdcard/", PathHelper.GetLinuxParentPath("/sdcard/Download/"));
        Assert.Equal("/sdcard/", PathHelper.GetLinuxParentPath("/sdcard/Download"));
        Assert.Equal("/", PathHelper.GetLinuxParentPath("/"));
        Assert.Equal("/", PathHelper.GetLinuxParentPath("name"));
        // Only the last dot counts, and a name without a dot or ending in one gives an empty
        // extension.
        Assert.Equal(("gz", "", ""), (PathHelper.GetExtensionFromFilename("a.tar.gz"), PathHelper.GetExtensionFromFilename("README"),
            PathHelper.GetExtensionFromFilename("a.")));
    }

    [Fact]
    public void RoundTripsJson()
    {
        var json = Json.Stringify(new ApkInfo { PackageId = "com.example.hello", Version = "1.2.3" });
        var info = Json.ToObject<ApkInfo>(json);
        Assert.Equal(("com.example.hello", "1.2.3"), (info.PackageId, info.Version));
    }
}
