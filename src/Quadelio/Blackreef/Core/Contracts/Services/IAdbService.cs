/*
 * Declares the ADB-facing operations on the subsystem device. They cover controlling the local ADB
 * server, connecting to and probing the device, and reading device, app and process info. They
 * also cover managing apps by package id, installing an APK from a stream, and listing and
 * transferring files. Most members are asynchronous. The transfer methods report success as a bool
 * and take an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quadelio.Blackreef.Core.Models;

namespace Quadelio.Blackreef.Core.Contracts.Services;

public interface IAdbService
{
    void StartAdbServer();
    void KillAdbServer();
    void RestartAdbServer();

    Version GetAdbServerVersion();


    bool CheckWsaOnline();
    string TestConnectivity();

    /// <summary>
    /// Wsa客户端无响应异常, Wsa客户端被关闭, WSA虚拟机关闭: FailedAdbOperationException;
    /// WSA无法连接: WsaUnableToConnectException;
    /// </summary>
    /// <returns></returns>
    /// <exception cref="FailedAdbOperationException">ADB操作操作失败</exception>
    /// <exception cref="WsaUnableToConnectException">WSA连接失败</exception>
    Task<DeviceInfo> ConnectWsaAsync();
    Task<BasicInfo> FetchBasicInfoAsync();
    Task<string> GetAdbVersion();

    Task<List<WsaAppInfo>> GetAppInfoAsync();

    Task LaunchAndroidSettingAsync();
    Task StartAppAsync(string packageId);
    Task ForceStopAppAsync(string packageId);
    Task RemoveAppAsync(string packageId);
    Task OpenAppSettingsAsync(string packageId);
    Task OpenLink(string uri);
    /// <summary>
    /// 获取WSA当前进程列表
    /// </summary>
    /// <returns></returns>
    Task<List<ProcessInfo>> GetProcessInfoListAsync();

    Task<bool> InstallApkAsync(Stream fileSteam);

    Task<List<FileItem>> GetFileItemsInPathAsync(string parentPath);
    /// <summary>
    /// Pulls a device file to a local file path.
    /// </summary>
    Task<bool> RetrieveFileAsync(string androidFilePath, string saveFilePath, CancellationToken ctx = default);
    /// <summary>
    /// Same transfer as the overload above, but the destination is a caller-supplied stream instead
    /// of a local path.
    /// </summary>
    Task<bool> RetrieveFileAsync(string androidFilePath, Stream saveFileStream, CancellationToken ctx = default);
    Task<bool> SendFileAsync(string localFilePath, string androidFilePath, CancellationToken ctx = default);
}
