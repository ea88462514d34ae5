/*
 * Handles the firing of an activity's overdue timer by marking the running activity instance's
 * timer as completed and telling the assigned users that their task is overdue. Execute turns off
 * the MayHaveTenant filter and matches the tenant from the job arguments instead. It joins
 * activity instances to task rows on ActivityInstanceId and takes the first running match. When
 * nothing matches, for example because the activity already finished, the job does nothing.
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
    public class ActivityOverdueJob : BackgroundJob<ActivityOverdueJobArgs>, ITransientDependency
    {
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;
        private readonly IRepository<TaskEntity, long> _taskRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAppNotifier _appNotifier;
        private readonly ILogger _logger;

        public ActivityOverdueJob(IUnitOfWorkManager unitOfWorkManager,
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
        /// Execute relies on an ambient unit of work: Current is used directly below, and the timer
        /// status change is saved when that unit of work completes.
        /// </summary>
        [UnitOfWork]
        public override void Execute(ActivityOverdueJobArgs args)
        {
            /* AbpSession doesn't work in the background , because HttpContext.Current does not exist in background */
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                // find the activity instance
                var activity = _activityInstanceRepository.GetAll()
                    .Join(_taskRepository.GetAll(), activity => activity.Id, task => task.ActivityInstanceId, (activity, task) => new { activity, task })
                    .Where(x => x.activity.Id == args.ActivityInstanceId && x.activity.TenantId == args.TenantId && x.activity.ActivityState == ActivityState.Running)
                    .Select(x => new { x.activity, x.task })
                    .FirstOrDefault();

                // Null when the activity is not running, belongs to another tenant or has no task
                // row, since the join is an inner join.
                if(activity != null)
                {
                    activity.activity.JobTimerStatus = JobTimerStatus.Completed;
                    activity.activity.JobTimerTreatedDateTime = Clock.Now.ToUniversalTime();
                    _activityInstanceRepository.Update(activity.activity);
                    // AssignedToUserIds is comma-separated: "12,34" yields receivers 12 and 34,
                    // both in args.TenantId.
                    string[] memberIds = activity.activity.AssignedToUserIds.Split(",");
                    UserIdentifier[] taskPerformer = new UserIdentifier[memberIds.Length];
                    for (int i = 0; i < memberIds.Length; i++)
                    {
                        // The TryParse result is not checked, so an entry that is not a number,
                        // such as an empty one, leaves userId at 0.
                        long.TryParse(memberIds[i], out long userId);
                        taskPerformer[i] = new UserIdentifier(args.TenantId, userId);
                    }
                    var taskId = activity.task.Id;
                    var taskName = activity.task.ActivityName;
                    var taskUsersNames = activity.activity.AssignedToUserNames;
                    var appName = activity.task.AppName;
                    // Wait blocks until the notification has been sent, keeping it inside this
                    // unit of work and filter scope; a failure surfaces from Execute as an
                    // AggregateException.
                    _appNotifier.TaskOverdue(taskId, taskName, args.AppInstanceId, appName, taskPerformer, taskUsersNames).Wait();
                }
            }
        }

        /// <summary>
        /// Sets the source name again before each lookup so that LocalizationSource resolves
        /// strings from "Bpm".
        /// </summary>
        protected override string L(string name, params object[] args)
        {
            LocalizationSourceName = "Bpm";
            return LocalizationSource.GetString(name, args);
        }
    }
}
