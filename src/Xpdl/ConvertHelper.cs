using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Xpdl
{
    public static class ConvertHelper
    {
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)\}");

        /// <summary>
        /// Fills each {name} in the text with the condition of that name (a JSON string gives its
        /// text); unknown names stay as they are.
        /// </summary>
        public static string ReplaceActivityDescriptionRegex(string text, IDictionary<string, string> conditions)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Placeholder.Replace(text, match =>
            {
                if (conditions == null || !conditions.TryGetValue(match.Groups[1].Value, out var value) || value == null)
                    return match.Value;
                try
                {
                    var token = JToken.Parse(value);
                    return token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
                }
                catch (JsonReaderException)
                {
                    return value;
                }
            });
        }
    }
}
