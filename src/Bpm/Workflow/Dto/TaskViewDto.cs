/*
 * Flattens a task for display. TaskEntity holds a single assignee, while this carries arrays of
 * assigned user ids and names, alongside the app, process and activity identifiers and the task
 * state.
 */
namespace Bpm.Workflow.Dto
{
    /// <summary>
    /// A task with its process and the users it is assigned to.
    /// </summary>
    public class TaskViewDto
    {
        public long Id { get; set; }

        public int? TenantId { get; set; }

        public long AppInstanceId { get; set; }

        public string AppName { get; set; }

        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public long ProcessInstanceId { get; set; }

        public long ActivityInstanceId { get; set; }

        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public TaskState TaskState { get; set; }

        public bool IsEMailSent { get; set; }

        public long[] AssignedUserId { get; set; }

        public string[] AssignedUserName { get; set; }
    }
}
