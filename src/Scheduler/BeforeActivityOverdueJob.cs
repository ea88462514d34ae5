/*
 * Sends the reminder that an activity is about to become overdue, and records that its timer was
 * handled. Execute uses the same lookup as the overdue job: the MayHaveTenant filter is off, the
 * tenant is matched from the arguments, and the first running activity joined to its task row is
 * taken. The activity's creator becomes the sender and its assignees the receivers.
 * args.RemainedDuration is passed on so that the message can carry the time left.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Localization.Sources;
using Abp.Notifications;
using Abp.Timing;
using Bpm.Notifications;
using Bpm.Timing;
using Castle.Core.Logging;
using System;
using System.Linq;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class BeforeActivityOverdueJob : BackgroundJob<BeforeActivityOverdueJobArgs>, ITransientDependency
    {
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;
        private readonly IRepository<TaskEntity, long> _taskRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAppNotifier _appNotifier;
        private readonly ILogger _logger;

        public BeforeActivityOverdueJob(IUnitOfWorkManager unitOfWorkManager,
            IRepository<ActivityInstance, long> activityInstanceRepository,
            IAppNotifier appNotifier,
            IRepository<TaskEntity, long> taskRepository,
            ILogger logger
            )
        {
            _unitOfWorkManager = unitOfWorkManager;
            _activityInstanceRepository = activityInstanceRepository;
            _appNotifier = appNotifier;
            _logger = logger;
            LocalizationSourceName = "Bpm";
            _taskRepository = taskRepository;
        }
        /// <summary>
        /// The ambient unit of work opened here is what Current refers to below, and it is what
        /// persists the status change.
        /// </summary>
        [UnitOfWork]
        public override void Execute(BeforeActivityOverdueJobArgs args)
        {
            /* AbpSession doesn't work in the background , because HttpContext.Current does not exist in background */
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                // find the activity instance
                var activity = _activityInstanceRepository.GetAll()
                    .Join(_taskRepository.GetAll(), activity => activity.Id, task => task.ActivityInstanceId, (activity, task) => new { activity, task })
                    .Where(x => x.activity.Id == args.ActivityInstanceId && x.activity.TenantId == args.TenantId && x.activity.ActivityState == ActivityState.Running)
                    .Select(x => new { x.activity,x.task })
                    .FirstOrDefault();

                // If there is no running match for this id and tenant, or no task row, no reminder
                // is sent and no status changes.
                if(activity != null)
                {
                    // Completed refers only to this reminder timer; ActivityState is not touched,
                    // so the activity keeps running.
                    activity.activity.JobTimerStatus = JobTimerStatus.Completed;
                    activity.activity.JobTimerTreatedDateTime = Clock.Now.ToUniversalTime();
                    _activityInstanceRepository.Update(activity.activity);
                    string[] memberIds = activity.activity.AssignedToUserIds.Split(",");
                    // Requires CreatorUserId to be set: Value throws InvalidOperationException on
                    // a null creator, which fails the job before any notification goes out.
                    var fromUser = new UserIdentifier(args.TenantId, activity.activity.CreatorUserId.Value);
                    UserIdentifier[] taskPerformer = new UserIdentifier[memberIds.Length];
                    for (int i = 0; i < memberIds.Length; i++)
                    {
                        // An id that does not parse becomes user 0 because the TryParse result is
                        // ignored; "5,x" gives receivers 5 and 0.
                        long.TryParse(memberIds[i], out long userId);
                        taskPerformer[i] = new UserIdentifier(args.TenantId, userId);
                    }
                    var taskId = activity.task.Id;
                    var taskName = activity.task.ActivityName;
                    var taskUsersNames = activity.activity.AssignedToUserNames;
                    var appName = activity.task.AppName;
                    // Blocks until the reminder is sent, so it completes inside this unit of work.
                    _appNotifier.TaskBeforeOverdue(taskId, taskName, appName, fromUser, taskPerformer, taskUsersNames, args.RemainedDuration).Wait();
                }
            }
        }

        /// <summary>
        /// Sets the source name again before each lookup so strings come from "Bpm".
        /// </summary>
        protected override string L(string name, params object[] args)
        {
            LocalizationSourceName = "Bpm";
            return LocalizationSource.GetString(name, args);
        }
    }
}
