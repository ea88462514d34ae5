using Bpm.Workflow.Engine.Delegate;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// Everything a start, run or backward operation needs: the user, the app instance, the
    /// process, the task, the conditions and variables, and the next performers.
    /// </summary>
    public class WfAppRunner
    {
        public string AppName { get; set; }
        public long AppInstanceId { get; set; }
        public string AppInstanceCode { get; set; }
        public long? ParentProcessInstanceId { get; set; }
        public string ParentProcessGuid { get; set; }
        public string ProcessGuid { get; set; }
        public string ProcessCode { get; set; }
        public string Version { get; set; }
        public long? TaskId { get; set; }
        public string TaskCode { get; set; }
        public int? TenantId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public long? SenderUserId { get; set; }
        public string SenderUserName { get; set; }
        public string SendBackReason { get; set; }
        public string TaskOverdue { get; set; }
        public string MessageTopic { get; set; }
        public JObject Document { get; set; }

        /// <summary>
        /// Routing conditions: names and JSON-text values.
        /// </summary>
        public IDictionary<string, string> Conditions { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> DynamicVariables { get; } = new Dictionary<string, string>();

        public IDictionary<string, PerformerList> NextActivityPerformers { get; set; }

        public NextPerformerIntType NextPerformerType { get; set; }

        [JsonIgnore]
        [XmlIgnore]
        internal DelegateEventList DelegateEventList { get; } = new DelegateEventList();
    }
}
