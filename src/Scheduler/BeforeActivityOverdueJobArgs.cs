/*
 * Arguments for the reminder job: the tenant and activity instance to look up, and the remaining
 * time handed to the notification.
 */
using Bpm.Timing;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class BeforeActivityOverdueJobArgs
    {
        public int? TenantId { get; set; }

        public long ActivityInstanceId { get; set; }
        public TimeDuration RemainedDuration { get; set; }
    }
}
