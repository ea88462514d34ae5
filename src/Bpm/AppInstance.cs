using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm
{
    /// <summary>
    /// One run of an app: its document and the routing conditions (a JSON object) of its process.
    /// </summary>
    public class AppInstance : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long AppId { get; set; }

        public string AppCode { get; set; }

        public string ProcessGuid { get; set; }

        public string ProcessVersion { get; set; }

        public string Document { get; set; }

        public string Conditions { get; set; }

        public long? ParentInstanceId { get; set; }

        public long? RelatedInstanceId { get; set; }

        public JObject GetConditions()
        {
            return string.IsNullOrWhiteSpace(Conditions) ? new JObject() : JObject.Parse(Conditions);
        }

        /// <summary>
        /// The stored conditions as names and JSON-text values.
        /// </summary>
        public IDictionary<string, string> GetConditionTexts()
        {
            return GetConditions().Properties().ToDictionary(p => p.Name, p => p.Value.ToString(Formatting.None));
        }

        public void SetCondition(string name, JToken value)
        {
            var conditions = GetConditions();
            conditions[name] = value ?? JValue.CreateNull();
            Conditions = conditions.ToString(Formatting.None);
        }

        /// <summary>
        /// Stores a condition given as JSON text; text that is not JSON is stored as a string.
        /// </summary>
        public void SetConditionText(string name, string value)
        {
            JToken token;
            try
            {
                token = value == null ? JValue.CreateNull() : JToken.Parse(value);
            }
            catch (JsonReaderException)
            {
                token = new JValue(value);
            }
            SetCondition(name, token);
        }
    }
}
