/*
 * Removes a suffix once if present: TrimSuffix("app.apk", ".apk") gives "app".
 */
namespace WsaLauncher;

internal static class StringExtensions
{
    public static string TrimSuffix(this string str, string strSuffix)
    {
        return str.EndsWith(strSuffix) ? str[..^strSuffix.Length] : str;
    }
}
