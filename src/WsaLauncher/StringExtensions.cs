namespace WsaLauncher;

internal static class StringExtensions
{
    public static string TrimSuffix(this string strUrl, string strSuffix)
    {
        // Removes the suffix once; a string not ending with it is returned unchanged.
        return strUrl.EndsWith(strSuffix) ? strUrl[..^strSuffix.Length] : strUrl;
    }
}
