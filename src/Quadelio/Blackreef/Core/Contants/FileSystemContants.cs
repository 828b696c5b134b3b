/*
 * Holds Android-side directory paths: the user storage directory and the filesystem root.
 */
namespace Quadelio.Blackreef.Core.Contants;

public class FileSystemContants
{
    public const string WsaUserDirectoryPath = "/sdcard/";
    public static string WsaRootDirectoryPath = "/";
}
