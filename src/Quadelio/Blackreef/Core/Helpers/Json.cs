/*
 * Thin wrappers over Newtonsoft.Json with default settings, converting between objects and JSON
 * strings.
 */
using Newtonsoft.Json;

namespace Quadelio.Blackreef.Core.Helpers;

public static class Json
{
    public static T ToObject<T>(string value)
    {
        return JsonConvert.DeserializeObject<T>(value);
    }

    public static string Stringify(object value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
