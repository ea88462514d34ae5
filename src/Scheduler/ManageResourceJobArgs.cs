/*
 * Payload for ManageResourceJob, passed whole to the resource manager: the app and process
 * instance, tenant and user, the service definition that picks the operation, plus condition
 * key/value pairs and a JSON document.
 */
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class ManageResourceJobArgs
    {
        public long AppInstanceId { get; set; }
        public long ProcessInstanceId { get; set; }

        public int? TenantId { get; set; }
        public long? UserId { get; set; }
        public ServiceEntity Service { get; set; }
        public IDictionary<string, string> ConditionKeyPairValue { get; set; }
        public JObject Document { get; set; }
    }
}
