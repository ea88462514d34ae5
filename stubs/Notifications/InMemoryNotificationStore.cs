// Stand-in for Abp.ZeroCore's notification store (not served by any registry here): keeps
// notifications, user notifications and subscriptions in memory, so that what ABP's
// NotificationPublisher publishes is readable through IUserNotificationManager.
using Abp.Dependency;

namespace Abp.Notifications
{
    public class InMemoryNotificationStore : INotificationStore, ISingletonDependency
    {
        private readonly object _lock = new object();
        private readonly List<NotificationSubscriptionInfo> _subscriptions = new List<NotificationSubscriptionInfo>();
        private readonly List<NotificationInfo> _notifications = new List<NotificationInfo>();
        private readonly List<TenantNotificationInfo> _tenantNotifications = new List<TenantNotificationInfo>();
        private readonly List<UserNotificationInfo> _userNotifications = new List<UserNotificationInfo>();

        private static bool Same(UserIdentifier user, int? tenantId, long userId)
        {
            return user.TenantId == tenantId && user.UserId == userId;
        }

        private static bool Matches(NotificationSubscriptionInfo s, string notificationName, string entityTypeName, string entityId)
        {
            return s.NotificationName == notificationName && s.EntityTypeName == entityTypeName && s.EntityId == entityId;
        }

        public void InsertSubscription(NotificationSubscriptionInfo subscription)
        {
            lock (_lock) _subscriptions.Add(subscription);
        }

        public Task InsertSubscriptionAsync(NotificationSubscriptionInfo subscription)
        {
            InsertSubscription(subscription);
            return Task.CompletedTask;
        }

        public void DeleteSubscription(UserIdentifier user, string notificationName, string entityTypeName, string entityId)
        {
            lock (_lock) _subscriptions.RemoveAll(s => Same(user, s.TenantId, s.UserId) && Matches(s, notificationName, entityTypeName, entityId));
        }

        public Task DeleteSubscriptionAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId)
        {
            DeleteSubscription(user, notificationName, entityTypeName, entityId);
            return Task.CompletedTask;
        }

        public void InsertNotification(NotificationInfo notification)
        {
            lock (_lock) _notifications.Add(notification);
        }

        public Task InsertNotificationAsync(NotificationInfo notification)
        {
            InsertNotification(notification);
            return Task.CompletedTask;
        }

        public NotificationInfo GetNotificationOrNull(Guid notificationId)
        {
            lock (_lock) return _notifications.FirstOrDefault(n => n.Id == notificationId);
        }

        public Task<NotificationInfo> GetNotificationOrNullAsync(Guid notificationId)
        {
            return Task.FromResult(GetNotificationOrNull(notificationId));
        }

        public void InsertUserNotification(UserNotificationInfo userNotification)
        {
            lock (_lock) _userNotifications.Add(userNotification);
        }

        public Task InsertUserNotificationAsync(UserNotificationInfo userNotification)
        {
            InsertUserNotification(userNotification);
            return Task.CompletedTask;
        }

        public List<NotificationSubscriptionInfo> GetSubscriptions(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            lock (_lock) return _subscriptions.Where(s => Matches(s, notificationName, entityTypeName, entityId)).ToList();
        }

        public Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return Task.FromResult(GetSubscriptions(notificationName, entityTypeName, entityId, targetNotifiers));
        }

        public List<NotificationSubscriptionInfo> GetSubscriptions(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            lock (_lock) return _subscriptions.Where(s => tenantIds.Contains(s.TenantId) && Matches(s, notificationName, entityTypeName, entityId)).ToList();
        }

        public Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return Task.FromResult(GetSubscriptions(tenantIds, notificationName, entityTypeName, entityId, targetNotifiers));
        }

        public List<NotificationSubscriptionInfo> GetSubscriptions(UserIdentifier user)
        {
            lock (_lock) return _subscriptions.Where(s => Same(user, s.TenantId, s.UserId)).ToList();
        }

        public Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(UserIdentifier user)
        {
            return Task.FromResult(GetSubscriptions(user));
        }

        public bool IsSubscribed(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            lock (_lock) return _subscriptions.Any(s => Same(user, s.TenantId, s.UserId) && Matches(s, notificationName, entityTypeName, entityId));
        }

        public Task<bool> IsSubscribedAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return Task.FromResult(IsSubscribed(user, notificationName, entityTypeName, entityId, targetNotifiers));
        }

        /// <summary>
        /// Here, and in DeleteUserNotification and GetUserNotificationWithNotificationOrNull,
        /// tenantId is ignored and the match is by id alone across all tenants. ABP's store
        /// switches the current unit of work to that tenant before the lookup.
        /// </summary>
        public void UpdateUserNotificationState(int? tenantId, Guid userNotificationId, UserNotificationState state)
        {
            lock (_lock)
            {
                foreach (var n in _userNotifications.Where(n => n.Id == userNotificationId)) n.State = state;
            }
        }

        public Task UpdateUserNotificationStateAsync(int? tenantId, Guid userNotificationId, UserNotificationState state)
        {
            UpdateUserNotificationState(tenantId, userNotificationId, state);
            return Task.CompletedTask;
        }

        public void UpdateAllUserNotificationStates(UserIdentifier user, UserNotificationState state)
        {
            lock (_lock)
            {
                foreach (var n in _userNotifications.Where(n => Same(user, n.TenantId, n.UserId))) n.State = state;
            }
        }

        public Task UpdateAllUserNotificationStatesAsync(UserIdentifier user, UserNotificationState state)
        {
            UpdateAllUserNotificationStates(user, state);
            return Task.CompletedTask;
        }

        public void DeleteUserNotification(int? tenantId, Guid userNotificationId)
        {
            lock (_lock) _userNotifications.RemoveAll(n => n.Id == userNotificationId);
        }

        public Task DeleteUserNotificationAsync(int? tenantId, Guid userNotificationId)
        {
            DeleteUserNotification(tenantId, userNotificationId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// startDate and endDate are ignored, so every matching notification of the user is
        /// removed. ABP's store deletes only those created within that range.
        /// </summary>
        public void DeleteAllUserNotifications(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            lock (_lock) _userNotifications.RemoveAll(n => Same(user, n.TenantId, n.UserId) && (state == null || n.State == state));
        }

        public Task DeleteAllUserNotificationsAsync(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            DeleteAllUserNotifications(user, state, startDate, endDate);
            return Task.CompletedTask;
        }

        private IEnumerable<UserNotificationInfoWithNotificationInfo> Query(UserIdentifier user, UserNotificationState? state)
        {
            return from un in _userNotifications
                   join tn in _tenantNotifications on un.TenantNotificationId equals tn.Id
                   where Same(user, un.TenantId, un.UserId) && (state == null || un.State == state)
                   orderby tn.CreationTime descending
                   select new UserNotificationInfoWithNotificationInfo(un, tn);
        }

        /// <summary>
        /// startDate and endDate are ignored here and in GetUserNotificationCount. ABP's store
        /// pages and counts only notifications whose creation time falls within the range.
        /// </summary>
        public List<UserNotificationInfoWithNotificationInfo> GetUserNotificationsWithNotifications(UserIdentifier user, UserNotificationState? state, int skipCount, int maxResultCount, DateTime? startDate, DateTime? endDate)
        {
            lock (_lock) return Query(user, state).Skip(skipCount).Take(maxResultCount).ToList();
        }

        public Task<List<UserNotificationInfoWithNotificationInfo>> GetUserNotificationsWithNotificationsAsync(UserIdentifier user, UserNotificationState? state, int skipCount, int maxResultCount, DateTime? startDate, DateTime? endDate)
        {
            return Task.FromResult(GetUserNotificationsWithNotifications(user, state, skipCount, maxResultCount, startDate, endDate));
        }

        public int GetUserNotificationCount(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            lock (_lock) return Query(user, state).Count();
        }

        public Task<int> GetUserNotificationCountAsync(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            return Task.FromResult(GetUserNotificationCount(user, state, startDate, endDate));
        }

        public UserNotificationInfoWithNotificationInfo GetUserNotificationWithNotificationOrNull(int? tenantId, Guid userNotificationId)
        {
            lock (_lock)
            {
                var un = _userNotifications.FirstOrDefault(n => n.Id == userNotificationId);
                var tn = un == null ? null : _tenantNotifications.FirstOrDefault(t => t.Id == un.TenantNotificationId);
                return tn == null ? null : new UserNotificationInfoWithNotificationInfo(un, tn);
            }
        }

        public Task<UserNotificationInfoWithNotificationInfo> GetUserNotificationWithNotificationOrNullAsync(int? tenantId, Guid userNotificationId)
        {
            return Task.FromResult(GetUserNotificationWithNotificationOrNull(tenantId, userNotificationId));
        }

        public void InsertTenantNotification(TenantNotificationInfo tenantNotificationInfo)
        {
            lock (_lock) _tenantNotifications.Add(tenantNotificationInfo);
        }

        public Task InsertTenantNotificationAsync(TenantNotificationInfo tenantNotificationInfo)
        {
            InsertTenantNotification(tenantNotificationInfo);
            return Task.CompletedTask;
        }

        public void DeleteNotification(NotificationInfo notification)
        {
            lock (_lock) _notifications.RemoveAll(n => n.Id == notification.Id);
        }

        public Task DeleteNotificationAsync(NotificationInfo notification)
        {
            DeleteNotification(notification);
            return Task.CompletedTask;
        }

        /// <summary>
        /// ABP's store returns the notifications a user published. This stub always throws
        /// NotSupportedException.
        /// </summary>
        public Task<List<GetNotificationsCreatedByUserOutput>> GetNotificationsPublishedByUserAsync(UserIdentifier user, string notificationName, DateTime? startDate, DateTime? endDate)
        {
            throw new NotSupportedException("Notifications published by a user are not kept by this in-memory store.");
        }
    }
}
