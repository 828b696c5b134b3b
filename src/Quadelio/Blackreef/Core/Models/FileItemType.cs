/*
 * Classifies a listed entry as file, directory or other.
 */
using Quadelio.Blackreef.Core.Helpers;

namespace Quadelio.Blackreef.Core.Models;

public enum FileItemType
{
    Unknown,
    File,
    Directory
}
