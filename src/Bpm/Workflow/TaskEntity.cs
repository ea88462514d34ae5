/*
 * Records one user's to-do at an activity instance, so an activity assigned to several users has
 * one row per user. It keeps copies of the app, process and activity identifiers, plus the task's
 * state, read and email flags, and who ended it and when.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Bpm.Workflow
{
    /// <summary>
    /// A to-do of one user at an activity instance.
    /// </summary>
    public class TaskEntity : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string AppName { get; set; }

        public long AppInstanceId { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public long ProcessInstanceId { get; set; }

        public long ActivityInstanceId { get; set; }

        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public string ActivityCode { get; set; }

        public TaskState TaskState { get; set; }

        /// <summary>
        /// A single user id, unlike the comma-separated list on ActivityInstance.
        /// </summary>
        public long AssignedToUserId { get; set; }

        public string AssignedToUserName { get; set; }

        public string CreatorUserName { get; set; }

        public bool IsEMailSent { get; set; }

        public DateTime? ReadedDateTime { get; set; }

        public DateTime? EndedDateTime { get; set; }

        public long? EndedByUserId { get; set; }

        public string EndedByUserName { get; set; }

        /// <summary>
        /// Sets the state and stamps Clock.Now without checking the current state.
        /// ProcessInstanceManager.End calls it with Closed.
        /// </summary>
        public void End(TaskState state, long? userId, string userName)
        {
            TaskState = state;
            EndedDateTime = Abp.Timing.Clock.Now;
            EndedByUserId = userId;
            EndedByUserName = userName;
        }
    }

    /// <summary>
    /// ProcessInstanceManager.End closes only tasks in Ready. Unlike ActivityState, there is no
    /// Running value.
    /// </summary>
    public enum TaskState
    {
        Ready = 1,
        Completed = 4,
        Suspended = 5,
        Canceled = 6,
        Withdrawn = 7,
        SendBack = 8,
        Closed = 9
    }
}
