using Abp.Domain.Entities;
using Bpm.Flow.Web.Api;

namespace Bpm.Workflow
{
    /// <summary>
    /// A named value that a run stored on its process instance.
    /// </summary>
    public class ProcessVariable : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long ProcessInstanceId { get; set; }

        public long AppInstanceId { get; set; }

        public ProcessVariableType VariableType { get; set; }

        public string ActivityGuid { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
