using Newtonsoft.Json;

namespace GarsaLor
{
    /// <summary>JSON text of an object (anonymous types, dictionaries and lists included).</summary>
    internal static class SimpleJson
    {
        public static string Serialize(object value, bool indented)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }
    }
}
