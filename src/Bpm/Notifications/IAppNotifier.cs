/*
 * Contract for publishing the engine's task and plain notifications to given users, and for
 * subscribing a user to task-performed notifications of one app instance.
 */
using Abp;
using Abp.Notifications;
using Bpm.Timing;

namespace Bpm.Notifications
{
    public interface IAppNotifier
    {
        Task TaskPerformed(string currentUserName, string appName, string activityName, long taskId, string message, UserIdentifier[] receivers, string fromTaskCode);

        /// <summary>
        /// The same as the overload above, with the localized text in place of a custom message.
        /// </summary>
        Task TaskPerformed(string currentUserName, string appName, string activityName, long taskId, UserIdentifier[] receivers, string fromTaskCode);

        Task TaskOverdue(long taskId, string taskName, long appInstanceId, string appName, UserIdentifier[] receivers, string assignedUserNames);

        Task TaskBeforeOverdue(long taskId, string taskName, string appName, UserIdentifier fromUser, UserIdentifier[] receivers, string assignedUserNames, TimeDuration remainedDuration);

        Task SendNotification(UserIdentifier[] receivers, string message, NotificationSeverity severity);

        Task SubscribeTaskPerform(int? tenantId, long userId, long appInstanceId);

        /// <summary>
        /// Synchronous counterpart of SubscribeTaskPerform for callers that cannot await.
        /// </summary>
        void SubscribeTaskPerformSync(int? tenantId, long userId, long appInstanceId);
    }
}
