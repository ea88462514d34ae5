/*
 * Records one activity visit in a process instance. It keeps copies of the process, app and
 * activity identifiers and names, so queries can filter without joins. It also holds the
 * activity's state and type, its assignees as comma-separated text, a token count for joins,
 * overdue-timer fields, and who ended it and when.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow
{
    /// <summary>
    /// One visit of a process instance to an activity of the model.
    /// </summary>
    public class ActivityInstance : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long ProcessInstanceId { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public long AppInstanceId { get; set; }

        public string AppName { get; set; }

        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public string ActivityCode { get; set; }

        public ActivityType ActivityType { get; set; }

        public ActivityState ActivityState { get; set; }

        /// <summary>
        /// How many incoming branches have reached a joining gateway.
        /// </summary>
        public int TokensHad { get; set; }

        /// <summary>
        /// Comma-separated user ids, matched as exact strings by
        /// ActivityInstanceManager.IsMineTask.
        /// </summary>
        public string AssignedToUserIds { get; set; }

        public string AssignedToUserNames { get; set; }

        public string CreatorUserName { get; set; }

        public string SendBackReason { get; set; }

        public DateTime? OverdueDateTime { get; set; }

        /// <summary>
        /// Uses the JobTimerStatus declared beside ProcessInstance.
        /// </summary>
        public JobTimerStatus JobTimerStatus { get; set; }

        public DateTime? JobTimerTreatedDateTime { get; set; }

        public DateTime? EndedDateTime { get; set; }

        public long? EndedByUserId { get; set; }

        public string EndedByUserName { get; set; }

        /// <summary>
        /// Sets the state and stamps Clock.Now without checking the current state. The change is
        /// saved only when the caller's unit of work saves.
        /// </summary>
        public void End(ActivityState state, long? userId, string userName)
        {
            ActivityState = state;
            EndedDateTime = Abp.Timing.Clock.Now;
            EndedByUserId = userId;
            EndedByUserName = userName;
        }
    }

    /// <summary>
    /// Ready and Running are the states ActivityInstanceManager.OpenStates treats as open. The
    /// numbers are stored, so they must not change.
    /// </summary>
    public enum ActivityState
    {
        Ready = 1,
        Running = 2,
        Completed = 4,
        Suspended = 5,
        Cancelled = 6,
        Withdrawn = 7,
        SendBack = 8,
        Closed = 9
    }
}
