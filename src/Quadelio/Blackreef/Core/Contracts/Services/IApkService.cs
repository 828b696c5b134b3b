/*
 * Declares reading APK metadata from a stream into an ApkInfo.
 */
using System.IO;
using System.Threading.Tasks;
using Quadelio.Blackreef.Core.Models;

namespace Quadelio.Blackreef.Core.Contracts.Services;

public interface IApkService
{
    Task<ApkInfo> GetApkInfoAsync(Stream fileStream);
}
