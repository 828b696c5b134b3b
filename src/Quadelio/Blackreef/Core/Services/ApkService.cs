/*
 * Opens an APK stream as an archive and finds AndroidManifest.xml by case-insensitive entry name.
 * It copies that entry to memory and walks the binary XML with AndroidXmlReader to extract the
 * package id and version name. Returns null when the entry is absent.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using AndroidXml;
using Quadelio.Blackreef.Core.Contracts.Services;
using Quadelio.Blackreef.Core.Models;
using SharpCompress.Archives;

namespace Quadelio.Blackreef.Core.Services;

public class ApkService : IApkService
{
    public async Task<ApkInfo> GetApkInfoAsync(Stream fileStream)
    {
        using var archive = ArchiveFactory.Open(fileStream);
        var manifestEntry = archive.Entries.FirstOrDefault(entry => entry.Key.ToLower().Equals("androidmanifest.xml"));
        if (manifestEntry == null)
        {
            return null;
        }

        using var stream = new MemoryStream();
        using var entryStream = manifestEntry.OpenEntryStream();
        await entryStream.CopyToAsync(stream);
        // The buffered manifest is rewound so the reader starts from its first byte.
        stream.Seek(0, SeekOrigin.Begin);
        var output = new ApkInfo();
        using var xmlReader = new AndroidXmlReader(stream);
        while (await xmlReader.ReadAsync())
        {
            if (xmlReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // Every attribute of every element is checked. A later package attribute overwrites an
            // earlier one, while versionName keeps the first value met in document order.
            for (var i = 0; i < xmlReader.AttributeCount; i++)
            {
                xmlReader.MoveToAttribute(i);
                switch (xmlReader.Name)
                {
                    case "package":
                        output.PackageId = xmlReader.Value;
                        break;
                    case "android:versionName" when string.IsNullOrEmpty(output.Version):
                        output.Version = xmlReader.Value;
                        break;
                }
            }
        }

        return output;
    }
}
