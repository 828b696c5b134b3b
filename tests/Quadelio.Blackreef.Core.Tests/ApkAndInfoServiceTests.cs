/*
 * Checks that ApkService reads the package id and version from APK streams and returns null for an
 * archive with no manifest. It also checks that InfoService exposes its assembly name, a version
 * and a fixed list of dependency credits.
 */
using System.IO.Compression;
using Quadelio.Blackreef.Core.Services;

namespace Quadelio.Blackreef.Core.Tests;

/// <summary>
/// Reading an APK, and the about data.
/// </summary>
public class ApkAndInfoServiceTests
{
    [Fact]
    public async Task ReadsPackageAndVersionFromAnApk()
    {
        await using var apk = File.OpenRead("data/hello.apk");
        var info = await new ApkService().GetApkInfoAsync(apk);
        Assert.Equal(("com.example.hello", "1.2.3"), (info.PackageId, info.Version));

        // The platform's own framework resource APK is opened from a fixed system path and must
        // report the package id android.
        await using var framework = File.OpenRead("/usr/share/android-framework-res/framework-res.apk");
        Assert.Equal("android", (await new ApkService().GetApkInfoAsync(framework)).PackageId);
    }

    [Fact]
    public async Task GivesNullForAnArchiveWithoutManifest()
    {
        var zip = new MemoryStream();
        // Leave-open is true so the memory stream stays usable after disposing the archive, which
        // is what writes the zip's central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            await using var entry = archive.CreateEntry("classes.dex").Open();
            entry.WriteByte(1);
        }
        // Rewinding is needed because otherwise reading would start at the end of the written
        // archive.
        zip.Position = 0;
        Assert.Null(await new ApkService().GetApkInfoAsync(zip));
    }

    [Fact]
    public void GivesTheAboutData()
    {
        var info = new InfoService();
        Assert.Equal("Quadelio.Blackreef.Core", info.CrisperInfo.Name);
        Assert.Equal("Quadelio.Blackreef.Core", info.CrisperInfo.Product);
        Assert.False(string.IsNullOrWhiteSpace(info.AppVersion));
        var dependencies = info.GetDependencyList();
        Assert.Equal(14, dependencies.Count);
        Assert.All(dependencies, d => Assert.True(d.Name.Length > 0 && d.Author.Length > 0 && d.Link.StartsWith("https://")));
    }
}
