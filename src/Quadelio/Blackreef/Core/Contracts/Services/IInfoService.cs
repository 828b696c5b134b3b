/*
 * Declares access to the application version, a CrisperInfo value and the dependency descriptions.
 */
using System.Collections.Generic;
using Quadelio.Blackreef.Core.Models;
using Quadelio.Common.Carbon.Basic;

namespace Quadelio.Blackreef.Core.Contracts.Services;

public interface IInfoService
{
    string AppVersion { get; }
    CrisperInfo CrisperInfo { get; }
    List<DependencyInfo> GetDependencyList();
}
