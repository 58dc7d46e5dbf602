/*
 * Serialises any object to JSON with Newtonsoft's default settings.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class ObjectJsonExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
}
