/*
 * Builds localized message notifications for task events, publishes them to the given users
 * through ABP, and subscribes users to task-performed notifications of one app instance. Texts
 * come from the "Bpm" source and are filled with string.Format. Each payload is a
 * MessageNotificationData that also carries keys such as taskId. Overdue warnings are published
 * with Warn severity, the other task notifications with ABP's default severity.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Localization;
using Abp.Notifications;
using Bpm.Timing;

namespace Bpm.Notifications
{
    /// <summary>
    /// Publishes the engine's notifications through ABP's notification system.
    /// </summary>
    public class AppNotifier : IAppNotifier, ITransientDependency
    {
        /// <summary>
        /// Notification names. A subscription only matches notifications published under the same
        /// string.
        /// </summary>
        public const string TaskPerformedNotification = "App.TaskPerformed";
        public const string TaskOverdueNotification = "App.TaskOverdue";
        public const string TaskBeforeOverdueNotification = "App.TaskBeforeOverdue";
        public const string SimpleMessageNotification = "App.SimpleMessage";

        private readonly INotificationPublisher _notificationPublisher;
        private readonly INotificationSubscriptionManager _notificationSubscriptionManager;
        private readonly ILocalizationManager _localizationManager;

        public AppNotifier(
            INotificationPublisher notificationPublisher,
            INotificationSubscriptionManager notificationSubscriptionManager,
            ILocalizationManager localizationManager)
        {
            _notificationPublisher = notificationPublisher;
            _notificationSubscriptionManager = notificationSubscriptionManager;
            _localizationManager = localizationManager;
        }

        private string L(string name, params object[] args)
        {
            // Fetches the text from the "Bpm" source and fills its {0}, {1}… placeholders in
            // order. A text that uses more placeholders than there are args throws
            // FormatException.
            return string.Format(_localizationManager.GetString(BpmCoreModule.LocalizationSourceName, name), args);
        }

        /// <summary>
        /// Ties a subscription to a single AppInstance row by its type and id.
        /// </summary>
        private static EntityIdentifier AppInstanceEntity(long appInstanceId)
        {
            return new EntityIdentifier(typeof(AppInstance), appInstanceId);
        }

        public Task TaskPerformed(string currentUserName, string appName, string activityName, long taskId, string message, UserIdentifier[] receivers, string fromTaskCode)
        {
            // A given message is used as it is. Only a null message builds the localized text,
            // with the user name, activity name and app name as {0}, {1} and {2}.
            var data = new MessageNotificationData(message ?? L("notification.taskperformed", currentUserName, activityName, appName))
            {
                ["taskId"] = taskId,
                ["fromTaskCode"] = fromTaskCode
            };
            // When userIds are given, ABP delivers to exactly those users rather than looking up
            // subscribers.
            return _notificationPublisher.PublishAsync(TaskPerformedNotification, data, userIds: receivers);
        }

        public Task TaskPerformed(string currentUserName, string appName, string activityName, long taskId, UserIdentifier[] receivers, string fromTaskCode)
        {
            // Passing null for the message makes the overload above build the localized text.
            return TaskPerformed(currentUserName, appName, activityName, taskId, null, receivers, fromTaskCode);
        }

        public Task TaskOverdue(long taskId, string taskName, long appInstanceId, string appName, UserIdentifier[] receivers, string assignedUserNames)
        {
            // Placeholders are the task name, the app name and the assigned user names, in that
            // order.
            var data = new MessageNotificationData(L("notification.taskoverdue", taskName, appName, assignedUserNames))
            {
                ["taskId"] = taskId,
                ["appInstanceId"] = appInstanceId
            };
            return _notificationPublisher.PublishAsync(TaskOverdueNotification, data, severity: NotificationSeverity.Warn, userIds: receivers);
        }

        public Task TaskBeforeOverdue(long taskId, string taskName, string appName, UserIdentifier fromUser, UserIdentifier[] receivers, string assignedUserNames, TimeDuration remainedDuration)
        {
            // remainedDuration fills the fourth placeholder through string.Format. Only fromUser's
            // user id goes into the data; its tenant id is not stored.
            var data = new MessageNotificationData(L("notification.taskbeforeoverdue", taskName, appName, assignedUserNames, remainedDuration))
            {
                ["taskId"] = taskId,
                ["fromUserId"] = fromUser.UserId
            };
            return _notificationPublisher.PublishAsync(TaskBeforeOverdueNotification, data, severity: NotificationSeverity.Warn, userIds: receivers);
        }

        public Task SendNotification(UserIdentifier[] receivers, string message, NotificationSeverity severity)
        {
            // A plain message with the caller's severity and no extra data keys.
            return _notificationPublisher.PublishAsync(SimpleMessageNotification, new MessageNotificationData(message), severity: severity, userIds: receivers);
        }

        public Task SubscribeTaskPerform(int? tenantId, long userId, long appInstanceId)
        {
            // Subscribes the user to task-performed notifications of this app instance only.
            return _notificationSubscriptionManager.SubscribeAsync(new UserIdentifier(tenantId, userId), TaskPerformedNotification, AppInstanceEntity(appInstanceId));
        }

        public void SubscribeTaskPerformSync(int? tenantId, long userId, long appInstanceId)
        {
            // Blocking form of SubscribeTaskPerform, using the manager's synchronous Subscribe.
            _notificationSubscriptionManager.Subscribe(new UserIdentifier(tenantId, userId), TaskPerformedNotification, AppInstanceEntity(appInstanceId));
        }
    }
}
