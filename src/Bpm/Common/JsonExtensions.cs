using Newtonsoft.Json.Linq;

namespace Bpm.Common
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The properties of a JSON object as names and plain values; nested objects and arrays
        /// become dictionaries and lists.
        /// </summary>
        public static IDictionary<string, object> JTokenToDictionary(this JToken token)
        {
            return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlainValue(p.Value));
        }

        private static object ToPlainValue(JToken token)
        {
            if (token is JObject)
            {
                return token.JTokenToDictionary();
            }
            if (token is JArray)
            {
                return ((JArray)token).Select(ToPlainValue).ToList();
            }
            if (token is JValue)
            {
                return ((JValue)token).Value;
            }
            return null;
        }
    }
}
