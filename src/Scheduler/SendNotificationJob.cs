/*
 * Turns the receiver list from the arguments into user identifiers and, when the in-app flag is
 * set, sends the topic text as an in-app notification with the given severity. Each receiver is
 * logged by user id before anything is sent.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Bpm.Authorization.Users;
using Bpm.Notifications;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Castle.Core.Logging;

namespace Bpm.Workflow.Engine.Scheduler
{
    /// <summary>
    /// Sends notifications to the receivers by background job
    /// </summary>
    public class SendNotificationJob : BackgroundJob<SendNotificationJobArgs>, ITransientDependency
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IUserEmailer _emailer;
        private readonly IResourceServiceManager _resourceManager;
        private readonly TaskManager _taskManager;
        private readonly IAppNotifier _notifier;
        private readonly IUserAppService _userAppService;
        private readonly ILogger _logger;

        public SendNotificationJob(IUnitOfWorkManager unitOfWorkManager, IResourceServiceManager resourceManager, IAppNotifier notifier, IUserEmailer emailer, TaskManager taskManager, IUserAppService userAppService, ILogger logger)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _resourceManager = resourceManager;
            _taskManager = taskManager;
            _notifier = notifier;
            _emailer = emailer;
            _userAppService = userAppService;
            _logger = logger;
        }
        [UnitOfWork]
        public override void Execute(SendNotificationJobArgs args)
        {
            _logger.Info("Send notification job is working for " + args.Topic + " topic.");
            var receivers = args.Receivers;
            // One identifier per receiver; each keeps its own TenantId rather than args.TenantId,
            // so one list may span tenants.
            var notificationReceivers = new UserIdentifier[receivers.Count];
            for (var i = 0; i < receivers.Count; i++)
            {
                var receiver = new UserIdentifier(receivers[i].TenantId, receivers[i].UserId);
                notificationReceivers[i] = receiver;
                _logger.Info("receiver.UserId: " + receiver.UserId);
            }
            // SendNotificationInApp defaults to false, so a job built without setting it only logs
            // the receivers.
            if (args.SendNotificationInApp)
            {
                // Wait blocks until the notifier finishes, so a failure fails this job run.
                _notifier.SendNotification(notificationReceivers, args.Topic, args.NotificationSeverity).Wait();
            }
        }
    }
}
