/*
 * Argument holders for overdue jobs: an activity job names its activity and app instance, a
 * process job names its process instance, and both carry an optional tenant.
 */
namespace Bpm.Workflow.Engine.Scheduler
{
    public class ActivityOverdueJobArgs
    {
        public int? TenantId { get; set; }

        public long ActivityInstanceId { get; set; }

        public long AppInstanceId { get; set; }
    }

    public class ProcessOverdueJobArgs
    {
        public int? TenantId { get; set; }

        public long ProcessInstanceId { get; set; }
    }
}
