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
            return token switch
            {
                JObject obj => obj.JTokenToDictionary(),
                JArray array => array.Select(ToPlainValue).ToList(),
                JValue value => value.Value,
                _ => null
            };
        }
    }
}
