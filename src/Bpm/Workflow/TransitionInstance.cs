using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Bpm.Workflow
{
    /// <summary>
    /// A sequence flow that a process instance took, from one activity instance to the next.
    /// </summary>
    public class TransitionInstance : Entity<long>, IMayHaveTenant, IHasCreationTime
    {
        public int? TenantId { get; set; }

        public long ProcessInstanceId { get; set; }

        public long AppInstanceId { get; set; }

        public string ProcessGuid { get; set; }

        public string TransitionGuid { get; set; }

        public long FromActivityInstanceId { get; set; }

        public string FromActivityGuid { get; set; }

        public long ToActivityInstanceId { get; set; }

        public string ToActivityGuid { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
