/*
 * Declares loading the installed-app table and looking up an app's name, icon or full info by
 * package id. It also declares launching settings, creating desktop shortcuts and finding the
 * client process id.
 */
using System.Threading.Tasks;
using Quadelio.Blackreef.Core.Models;

namespace Quadelio.Blackreef.Core.Contracts.Services;

public interface IWsaService
{
    void LoadWsaAppInfoDict();
    void LaunchWsaSetting();

    string GetAppNameByPackageId(string packageId);
    string GetAppIconPathByPackageId(string packageId);
    WsaAppInfo GetWsaAppInfoByPackageId(string packageId);

    Task SetDesktopShortcutForApp(string packageId, string displayName);

    int GetWsaClientProcessId();
}
