/*
 * Records one run of a process version for an app instance. It holds the run's state, an optional
 * parent instance, overdue-timer fields and who ended it and when.
 * ProcessInstanceManager.SetOverdue fills the timer fields and queues ProcessOverdueJob. End
 * stamps the closing state, and Reopen clears that stamp and sets the run back to Running.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Bpm.Workflow
{
    public class ProcessInstance : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public string ProcessName { get; set; }

        public string AppName { get; set; }

        public long AppInstanceId { get; set; }

        public string AppInstanceCode { get; set; }

        public ProcessState ProcessState { get; set; }

        /// <summary>
        /// Null when the instance has no parent.
        /// </summary>
        public long? ParentProcessInstanceId { get; set; }

        public string ParentProcessGuid { get; set; }

        public string CreatorUserName { get; set; }

        /// <summary>
        /// SetOverdue stores this in UTC.
        /// </summary>
        public DateTime? OverdueDateTime { get; set; }

        public JobTimerStatus JobTimerStatus { get; set; }

        public DateTime? JobTimerTreatedDateTime { get; set; }

        public DateTime? EndedDateTime { get; set; }

        public long? EndedByUserId { get; set; }

        public string EndedByUserName { get; set; }

        /// <summary>
        /// Sets the state and stamps Clock.Now, whatever the state was before.
        /// </summary>
        public void End(ProcessState state, long? userId, string userName)
        {
            ProcessState = state;
            EndedDateTime = Abp.Timing.Clock.Now;
            EndedByUserId = userId;
            EndedByUserName = userName;
        }

        /// <summary>
        /// Runs an ended instance again; nobody has ended it any more.
        /// </summary>
        public void Reopen()
        {
            // Sets Running from any state and leaves the overdue-timer fields as they are.
            ProcessState = ProcessState.Running;
            EndedDateTime = null;
            EndedByUserId = null;
            EndedByUserName = null;
        }
    }

    /// <summary>
    /// The numbers are stored and must not change; Running starts at 2.
    /// </summary>
    public enum ProcessState
    {
        Running = 2,
        Completed = 4,
        Suspended = 5,
        Canceled = 6,
        Discarded = 7,
        Terminated = 8
    }

    /// <summary>
    /// Shared by ProcessInstance and ActivityInstance; SetOverdue sets Scheduled.
    /// </summary>
    public enum JobTimerStatus
    {
        None = 0,
        Scheduled = 1,
        Completed = 2
    }
}
