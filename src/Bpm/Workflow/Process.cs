using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Bpm.Workflow
{
    /// <summary>
    /// One version of a process definition, with its XML and how it starts and ends.
    /// </summary>
    public class Process : Entity<long>, IMayHaveTenant, IHasCreationTime
    {
        public int? TenantId { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public string ProcessName { get; set; }

        public string ProcessCode { get; set; }

        public bool IsUsing { get; set; }

        public string XmlContent { get; set; }

        public ProcessStartType StartType { get; set; }

        /// <summary>
        /// The cron expression of a timer start, or the topic of a message start.
        /// </summary>
        public string StartExpression { get; set; }

        public ProcessStartType EndType { get; set; }

        /// <summary>
        /// The topic of a message end.
        /// </summary>
        public string EndExpression { get; set; }

        public DateTime CreationTime { get; set; }
    }

    public enum ProcessStartType
    {
        None = 0,
        Timer = 1,
        Message = 2
    }
}
