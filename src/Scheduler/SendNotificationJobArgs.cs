/*
 * Payload for SendNotificationJob: channel flags that default to off, the severity, the topic text
 * and the receivers, each with its own tenant.
 */
using Abp.Notifications;
using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class SendNotificationJobArgs
    {
        public int? TenantId { get; set; }

        public bool SendNotificationInApp { get; set; } = false;
        public bool SendNotificationEmail { get; set; } = false;
        public bool SendNotificationSms { get; set; } = false;
        public NotificationSeverity NotificationSeverity { get; set; }
        public string Topic { get; set; }
        public PerformerList Receivers { get; set; }
    }
}
