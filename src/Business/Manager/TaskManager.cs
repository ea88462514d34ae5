/*
 * Reads and changes workflow tasks and the app instance rows they hang off. Each task is a row
 * assigned to one user at an activity instance of an app instance. Queries find tasks by app
 * instance, activity and user, mostly preferring ready ones, and map them to view objects that
 * carry the single assignee as one-element arrays. Entrust and Replace make ready copies of a task
 * for other users and rewrite the activity instance's comma-separated assignee lists, keeping ids
 * and names aligned by position. IsLastTask builds the process model to inspect the next steps,
 * and the end-message query joins process definitions to running instances by guid and version.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Timing;
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Xpdl;

namespace Bpm.Workflow.Engine.Business.Manager
{
    /// <summary>
    /// Tasks, their app instances, and what users do with them.
    /// </summary>
    public class TaskManager : BpmDomainServiceBase
    {
        private readonly IRepository<TaskEntity, long> _taskRepository;
        private readonly IRepository<AppInstance, long> _appInstanceRepository;
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;
        private readonly IRepository<ProcessInstance, long> _processInstanceRepository;
        private readonly IRepository<Process, long> _processRepository;
        /// <summary>
        /// Only used to build the process model in IsLastTask.
        /// </summary>
        private readonly IIocResolver _iocResolver;

        public TaskManager(
            IRepository<TaskEntity, long> taskRepository,
            IRepository<AppInstance, long> appInstanceRepository,
            IRepository<ActivityInstance, long> activityInstanceRepository,
            IRepository<ProcessInstance, long> processInstanceRepository,
            IRepository<Process, long> processRepository,
            IIocResolver iocResolver)
        {
            _taskRepository = taskRepository;
            _appInstanceRepository = appInstanceRepository;
            _activityInstanceRepository = activityInstanceRepository;
            _processInstanceRepository = processInstanceRepository;
            _processRepository = processRepository;
            _iocResolver = iocResolver;
        }

        public long InsertAppInstanceAndGetId(AppInstance appInstance)
        {
            return _appInstanceRepository.InsertAndGetId(appInstance);
        }

        /// <summary>
        /// The user's task at the activity of the app instance, a ready one first.
        /// </summary>
        public TaskEntity GetFirstTask(long appInstanceId, string activityGuid, long userId)
        {
            // TaskState != Ready is false for ready tasks, and false sorts before true, so ready
            // tasks come first and then the lowest Id. Id 7 completed and Id 9 ready give 9. With
            // no ready task, the oldest other task is returned, and with none at all, null.
            return _taskRepository.GetAll()
                .Where(t => t.AppInstanceId == appInstanceId && t.ActivityGuid == activityGuid && t.AssignedToUserId == userId)
                .OrderBy(t => t.TaskState != TaskState.Ready).ThenBy(t => t.Id)
                .FirstOrDefault();
        }

        public TaskEntity GetFirstTask(long appInstanceId, string activityGuid, int? tenantId, long userId)
        {
            // The tenant set here replaces the session tenant for the query and is restored when
            // the scope is disposed.
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                return GetFirstTask(appInstanceId, activityGuid, userId);
            }
        }

        public Task<TaskEntity> GetTaskByAppInstance(long appInstanceId, string activityGuid)
        {
            // The newest ready task at the activity for any user. It is wrapped in a completed
            // Task, so the query runs synchronously.
            return Task.FromResult(_taskRepository.GetAll()
                .Where(t => t.AppInstanceId == appInstanceId && t.ActivityGuid == activityGuid && t.TaskState == TaskState.Ready)
                .OrderByDescending(t => t.Id)
                .FirstOrDefault());
        }

        public TaskViewDto GetTaskOfMine(long appInstanceId, string processGuid, long userId)
        {
            // The user's newest ready task for this process in the app instance. Finding none
            // throws rather than returning null.
            var task = _taskRepository.GetAll()
                .Where(t => t.AppInstanceId == appInstanceId && t.ProcessGuid == processGuid && t.AssignedToUserId == userId && t.TaskState == TaskState.Ready)
                .OrderByDescending(t => t.Id)
                .FirstOrDefault();
            return task == null ? throw new WorkflowException($"User {userId} has no ready task in app instance {appInstanceId}.") : ToView(task);
        }

        public TaskViewDto GetTaskView(long taskId)
        {
            // A missing id throws WorkflowException rather than returning null.
            var task = _taskRepository.FirstOrDefault(taskId) ?? throw new WorkflowException($"Task {taskId} was not found.");
            return ToView(task);
        }

        public TaskViewDto GetTaskView(int? tenantId, long taskId)
        {
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                return GetTaskView(taskId);
            }
        }

        public Task<TaskViewDto> GetTaskViewAsync(long taskId)
        {
            // GetTaskView runs before the Task is made, so a missing task throws from the call
            // itself, not from the returned Task.
            return Task.FromResult(GetTaskView(taskId));
        }

        private static TaskViewDto ToView(TaskEntity task)
        {
            return new TaskViewDto
            {
                Id = task.Id,
                TenantId = task.TenantId,
                AppInstanceId = task.AppInstanceId,
                AppName = task.AppName,
                ProcessGuid = task.ProcessGuid,
                Version = task.Version,
                ProcessInstanceId = task.ProcessInstanceId,
                ActivityInstanceId = task.ActivityInstanceId,
                ActivityGuid = task.ActivityGuid,
                ActivityName = task.ActivityName,
                TaskState = task.TaskState,
                IsEMailSent = task.IsEMailSent,
                AssignedUserId = new[] { task.AssignedToUserId },
                AssignedUserName = new[] { task.AssignedToUserName }
            };
        }

        /// <summary>
        /// Marks the runner's task (TaskId, else the runner's ready task of the app instance) as read.
        /// </summary>
        public void SetTaskRead(WfAppRunner runner)
        {
            // Get throws when TaskId has no row, and First throws when the runner has no ready
            // task, so a missing task fails the call. If there are several ready tasks, First
            // takes whichever the database returns first.
            var task = runner.TaskId.HasValue
                ? _taskRepository.Get(runner.TaskId.Value)
                : _taskRepository.GetAll().First(t => t.AppInstanceId == runner.AppInstanceId && t.ProcessGuid == runner.ProcessGuid
                                                      && t.AssignedToUserId == runner.UserId && t.TaskState == TaskState.Ready);
            // There is no SaveChanges here; the tracked change is written when the unit of work
            // saves. The same holds for the e-mail flag below.
            task.ReadedDateTime = Clock.Now;
        }

        public void SetTaskEMailSent(long taskId)
        {
            _taskRepository.Get(taskId).IsEMailSent = true;
        }

        public TaskViewDto GetFirstRunningTask(long activityInstanceId)
        {
            // The oldest ready task of the activity instance, or null when none is ready.
            var task = _taskRepository.GetAll()
                .Where(t => t.ActivityInstanceId == activityInstanceId && t.TaskState == TaskState.Ready)
                .OrderBy(t => t.Id)
                .FirstOrDefault();
            return task == null ? null : ToView(task);
        }

        public IList<TaskViewDto> GetTaskListEMailUnSent()
        {
            // ToList runs the query before Select, so ToView maps in memory instead of being
            // translated into SQL. Tasks come oldest first.
            return _taskRepository.GetAll()
                .Where(t => t.TaskState == TaskState.Ready && !t.IsEMailSent)
                .OrderBy(t => t.Id)
                .ToList()
                .Select(ToView)
                .ToList();
        }

        public IList<TaskViewDto> GetReadyTaskOfApp(WfAppRunner runner)
        {
            // Returns every assignee's ready tasks, not just the runner's; runner.UserId plays no
            // part.
            return _taskRepository.GetAll()
                .Where(t => t.AppInstanceId == runner.AppInstanceId && t.ProcessGuid == runner.ProcessGuid && t.TaskState == TaskState.Ready)
                .OrderBy(t => t.Id)
                .ToList()
                .Select(ToView)
                .ToList();
        }

        /// <summary>
        /// Whether the task's activity leads straight to the end of the process.
        /// </summary>
        public bool IsLastTask(long taskId)
        {
            var task = _taskRepository.Get(taskId);
            var model = ProcessModelFactory.Create(task.ProcessGuid, task.Version, _iocResolver);
            // Next steps are taken from the process model of the task's own version.
            var steps = model.GetNextActivityTree(task.ActivityGuid, taskId, null).StepList;
            // An empty step list gives false, because All by itself would return true on it.
            return steps.Count > 0 && steps.All(s => s.ActivityType == ActivityType.EndNode);
        }

        /// <summary>
        /// Gives a copy of the task to another user; the original task is cancelled unless told not to.
        /// </summary>
        public bool Entrust(TaskEntrustedEntity entrusted, bool cancalOriginalTask)
        {
            // A missing task returns false instead of throwing. Only a ready task can be
            // entrusted.
            var original = _taskRepository.FirstOrDefault(entrusted.TaskId);
            if (original == null || original.TaskState != TaskState.Ready) return false;
            // The copy is a new ready task at the same activity instance, assigned to the
            // entrusted user and created by the runner.
            var copy = CopyTask(original, entrusted.EntrustToUserId, entrusted.EntrustToUserName, entrusted.RunnerId, entrusted.RunnerName);
            _taskRepository.Insert(copy);
            var activity = _activityInstanceRepository.Get(original.ActivityInstanceId);
            // Assignees are kept as parallel comma-separated id and name lists. Empty entries are
            // dropped, and a null list counts as empty.
            var userIds = (activity.AssignedToUserIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var userNames = (activity.AssignedToUserNames ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Take ids "3,5" and names "A,B", with user 5 entrusting to user 8, "C". Cancelling
            // gives "3,8" and "A,C". Not cancelling gives "3,5,8" and "A,B,C".
            if (cancalOriginalTask)
            {
                original.End(TaskState.Canceled, entrusted.RunnerId, entrusted.RunnerName);
                // Only the first occurrence of the original user is removed, together with the
                // name at the same position. If the name list is shorter than that position, no
                // name is removed.
                var index = userIds.IndexOf(original.AssignedToUserId.ToString());
                if (index >= 0)
                {
                    userIds.RemoveAt(index);
                    if (index < userNames.Count) userNames.RemoveAt(index);
                }
            }
            userIds.Add(entrusted.EntrustToUserId.ToString());
            userNames.Add(entrusted.EntrustToUserName);
            activity.AssignedToUserIds = string.Join(",", userIds);
            activity.AssignedToUserNames = string.Join(",", userNames);
            // Saved at once, so the inserted copy, the cancelled original and the rewritten lists
            // are flushed together before true is returned.
            CurrentUnitOfWork.SaveChanges();
            return true;
        }

        /// <summary>
        /// Fields that are not copied, such as the read time and the e-mail flag, start at their
        /// defaults on the new task.
        /// </summary>
        private static TaskEntity CopyTask(TaskEntity task, long userId, string userName, long creatorUserId, string creatorUserName)
        {
            return new TaskEntity
            {
                TenantId = task.TenantId,
                AppName = task.AppName,
                AppInstanceId = task.AppInstanceId,
                ProcessGuid = task.ProcessGuid,
                Version = task.Version,
                ProcessInstanceId = task.ProcessInstanceId,
                ActivityInstanceId = task.ActivityInstanceId,
                ActivityGuid = task.ActivityGuid,
                ActivityName = task.ActivityName,
                ActivityCode = task.ActivityCode,
                TaskState = TaskState.Ready,
                AssignedToUserId = userId,
                AssignedToUserName = userName,
                CreatorUserId = creatorUserId,
                CreatorUserName = creatorUserName
            };
        }

        public TaskEntity GetTask(long taskId)
        {
            return _taskRepository.Get(taskId);
        }

        public Task<TaskEntity> GetTaskAsync(long taskId)
        {
            return _taskRepository.GetAsync(taskId);
        }

        /// <summary>
        /// The activity's ready tasks are closed and go to the replacing users.
        /// </summary>
        public Task<bool> Replace(long activityInstanceId, List<TaskReplacedEntity> replaced, WfAppRunner runner)
        {
            var readyTasks = _taskRepository.GetAll().Where(t => t.ActivityInstanceId == activityInstanceId && t.TaskState == TaskState.Ready).ToList();
            // Nothing changes, and false is returned, when the activity has no ready task or no
            // replacing user is given.
            if (readyTasks.Count == 0 || replaced == null || replaced.Count == 0) return Task.FromResult(false);
            // Every ready task is closed, not cancelled, and the runner is recorded as the one who
            // ended it.
            foreach (var task in readyTasks)
            {
                task.End(TaskState.Closed, runner.UserId, runner.UserName);
            }
            foreach (var user in replaced)
            {
                // Each new task copies the first ready task found. With ready tasks for users 3
                // and 5 and replacing users 10 and 11, both old tasks are closed and two new ready
                // tasks go to 10 and 11.
                _taskRepository.Insert(CopyTask(readyTasks[0], user.ReplacedByUserId, user.ReplacedByUserName, runner.UserId, runner.UserName));
            }
            var activity = _activityInstanceRepository.Get(activityInstanceId);
            // The assignee lists are overwritten, not appended to, so after that example the ids
            // read "10,11".
            activity.AssignedToUserIds = string.Join(",", replaced.Select(r => r.ReplacedByUserId));
            activity.AssignedToUserNames = string.Join(",", replaced.Select(r => r.ReplacedByUserName));
            CurrentUnitOfWork.SaveChanges();
            return Task.FromResult(true);
        }

        /// <summary>
        /// The running instances whose process ends on this message topic.
        /// </summary>
        public Task<IList<ProcessInstance>> GetRunningProcessesByEndMessageTopic(string endMessageTopic)
        {
            // Kept as an unexecuted query and used inside the next one, so the guid-and-version
            // match runs in the database as a single query.
            var processes = _processRepository.GetAll().Where(p => p.EndType == ProcessStartType.Message && p.EndExpression == endMessageTopic);
            IList<ProcessInstance> instances = _processInstanceRepository.GetAll()
                .Where(pi => pi.ProcessState == ProcessState.Running
                             && processes.Any(p => p.ProcessGuid == pi.ProcessGuid && p.Version == pi.Version))
                .OrderBy(pi => pi.Id)
                .ToList();
            return Task.FromResult(instances);
        }

        /// <summary>
        /// Stores a condition (JSON text) on the app instance, where routing and delegates see it.
        /// </summary>
        public void SetConditionOnAppInstance(long appInstanceId, string key, string value)
        {
            // Get throws when the app instance is missing. SaveChanges flushes at once so that
            // later reads in the same unit of work see the condition.
            var appInstance = _appInstanceRepository.Get(appInstanceId);
            appInstance.SetConditionText(key, value);
            CurrentUnitOfWork.SaveChanges();
        }
    }
}
