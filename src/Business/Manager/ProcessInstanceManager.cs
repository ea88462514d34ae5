/*
 * Reads process instances and changes their state, together with the activity instances,
 * transitions and tasks linked to them. Suspend and Resume switch one instance, found by id,
 * between Running and Suspended. Cancel, Discard and Terminate all go through End. End takes the
 * newest instance for an app instance and process, checks it against allowed states, closes its
 * open activities and ready tasks, and saves. Delete removes a version's instances with everything
 * under them. SetOverdue records a due time and queues ProcessOverdueJob through ABP background
 * jobs.
 */
using Abp.BackgroundJobs;
using Abp.Domain.Repositories;
using Abp.Timing;
using Bpm.Authorization.Users;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Scheduler;

namespace Bpm.Workflow.Engine.Business.Manager
{
    /// <summary>
    /// Queries process instances and changes their state.
    /// </summary>
    public class ProcessInstanceManager : BpmDomainServiceBase
    {
        private readonly IRepository<ProcessInstance, long> _processInstanceRepository;
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;
        private readonly IRepository<TaskEntity, long> _taskRepository;
        private readonly IRepository<TransitionInstance, long> _transitionInstanceRepository;
        private readonly IRepository<User, long> _userRepository;
        private readonly IBackgroundJobManager _backgroundJobManager;

        public ProcessInstanceManager(
            IRepository<ProcessInstance, long> processInstanceRepository,
            IRepository<ActivityInstance, long> activityInstanceRepository,
            IRepository<TaskEntity, long> taskRepository,
            IRepository<TransitionInstance, long> transitionInstanceRepository,
            IRepository<User, long> userRepository,
            IBackgroundJobManager backgroundJobManager)
        {
            _processInstanceRepository = processInstanceRepository;
            _activityInstanceRepository = activityInstanceRepository;
            _taskRepository = taskRepository;
            _transitionInstanceRepository = transitionInstanceRepository;
            _userRepository = userRepository;
            _backgroundJobManager = backgroundJobManager;
        }

        /// <summary>
        /// Deletes the instances of a process version with their activities, transitions and tasks.
        /// </summary>
        public bool Delete(string processGuid, string version)
        {
            // Ids are gathered first, and child rows go before their process instances, so no
            // remaining row points at a removed instance. If no instance matches, nothing is
            // deleted, and the method still returns true.
            var ids = _processInstanceRepository.GetAll().Where(p => p.ProcessGuid == processGuid && p.Version == version).Select(p => p.Id).ToList();
            _taskRepository.Delete(t => ids.Contains(t.ProcessInstanceId));
            _transitionInstanceRepository.Delete(t => ids.Contains(t.ProcessInstanceId));
            _activityInstanceRepository.Delete(a => ids.Contains(a.ProcessInstanceId));
            _processInstanceRepository.Delete(p => ids.Contains(p.Id));
            return true;
        }

        public async Task ResumeAsync(long processInstanceId, WfAppRunner runner)
        {
            // GetAsync throws when the id does not exist.
            var entity = await _processInstanceRepository.GetAsync(processInstanceId);
            // Only Suspended may resume; any other state throws.
            if (entity.ProcessState != ProcessState.Suspended)
                throw new WorkflowException($"Process instance {processInstanceId} is not suspended.");
            // The change is saved when the unit of work completes. Activities and tasks are left
            // as they are.
            entity.ProcessState = ProcessState.Running;
        }

        public async Task SuspendAsync(long processInstanceId, WfAppRunner runner)
        {
            var entity = await _processInstanceRepository.GetAsync(processInstanceId);
            // Only Running may be suspended.
            if (entity.ProcessState != ProcessState.Running)
                throw new WorkflowException($"Process instance {processInstanceId} is not running.");
            entity.ProcessState = ProcessState.Suspended;
        }

        public bool Cancel(WfAppRunner runner)
        {
            // Allowed only from Running.
            return End(runner, ProcessState.Canceled, ProcessState.Running);
        }

        public bool Discard(WfAppRunner runner)
        {
            // Allowed from Running, Suspended or Completed.
            return End(runner, ProcessState.Discarded, ProcessState.Running, ProcessState.Suspended, ProcessState.Completed);
        }

        public bool Terminate(WfAppRunner runner)
        {
            // Allowed from Running or Suspended.
            return End(runner, ProcessState.Terminated, ProcessState.Running, ProcessState.Suspended);
        }

        public Task<bool> TerminateAsync(WfAppRunner runner)
        {
            // Runs synchronously and wraps the result.
            return Task.FromResult(Terminate(runner));
        }

        /// <summary>
        /// Ends the latest instance of the runner's app instance and process when it is in one of the
        /// given states, and closes its open activities and tasks; false when there is none.
        /// </summary>
        private bool End(WfAppRunner runner, ProcessState endState, params ProcessState[] fromStates)
        {
            // Takes the newest instance whatever its state. For example, if instance 7 is Running
            // and 9 is Completed, Cancel checks 9 and returns false.
            var entity = _processInstanceRepository.GetAll()
                .Where(p => p.AppInstanceId == runner.AppInstanceId && p.ProcessGuid == runner.ProcessGuid)
                .OrderByDescending(p => p.Id)
                .FirstOrDefault();
            // Returns false both when nothing is found and when the state is not allowed; no
            // exception is thrown.
            if (entity == null || !fromStates.Contains(entity.ProcessState)) return false;
            entity.End(endState, runner.UserId, runner.UserName);
            // Open means Ready or Running. Each open activity is closed under the same user as the
            // process.
            var openActivities = _activityInstanceRepository.GetAll()
                .Where(a => a.ProcessInstanceId == entity.Id && ActivityInstanceManager.OpenStates.Contains(a.ActivityState)).ToList();
            foreach (var activity in openActivities)
            {
                activity.End(ActivityState.Closed, runner.UserId, runner.UserName);
            }
            // Only Ready tasks are closed; tasks in other states are left as they are.
            foreach (var task in _taskRepository.GetAll().Where(t => t.ProcessInstanceId == entity.Id && t.TaskState == TaskState.Ready).ToList())
            {
                task.End(TaskState.Closed, runner.UserId, runner.UserName);
            }
            // Saves now, so the ended state is written before the method returns true.
            CurrentUnitOfWork.SaveChanges();
            return true;
        }

        public ProcessInstance GetById(long id)
        {
            return _processInstanceRepository.FirstOrDefault(id);
        }

        public IQueryable<ProcessInstance> GetProcessInstance(long appInstanceId)
        {
            // Returns an unexecuted query, so callers can add filters or paging before it runs.
            return _processInstanceRepository.GetAll().Where(p => p.AppInstanceId == appInstanceId).OrderBy(p => p.Id);
        }

        public ProcessInstance GetByActivity(long activityInstanceId)
        {
            // Stays a subquery, so both lookups run as one database query. Returns null when the
            // activity does not exist.
            var processInstanceIds = _activityInstanceRepository.GetAll().Where(a => a.Id == activityInstanceId).Select(a => a.ProcessInstanceId);
            return _processInstanceRepository.GetAll().FirstOrDefault(p => processInstanceIds.Contains(p.Id));
        }

        public ProcessInstance GetRunningProcessInstance(long appInstanceId, string processGuid)
        {
            // Only Running instances, newest by Id. Returns null when there is none.
            return _processInstanceRepository.GetAll()
                .Where(p => p.AppInstanceId == appInstanceId && p.ProcessGuid == processGuid && p.ProcessState == ProcessState.Running)
                .OrderByDescending(p => p.Id)
                .FirstOrDefault();
        }

        public int GetProcessInstanceCount(string processGuid, string version)
        {
            return _processInstanceRepository.Count(p => p.ProcessGuid == processGuid && p.Version == version);
        }

        public User GetProcessInitiator(long processInstanceId)
        {
            // Get throws when the instance is missing. A null creator, or a user who can no longer
            // be found, gives null.
            var creatorUserId = _processInstanceRepository.Get(processInstanceId).CreatorUserId;
            return creatorUserId == null ? null : _userRepository.FirstOrDefault(creatorUserId.Value);
        }

        /// <summary>
        /// Stores the due time of a running process and schedules ProcessOverdueJob for then.
        /// </summary>
        public bool SetOverdue(long processInstanceId, DateTime overdueDateTime, WfAppRunner runner)
        {
            var entity = _processInstanceRepository.FirstOrDefault(processInstanceId);
            // Returns false for a missing or non-running instance, and then nothing is queued.
            if (entity == null || entity.ProcessState != ProcessState.Running) return false;
            // A DateTime of unspecified kind is treated as local time when converted.
            entity.OverdueDateTime = overdueDateTime.ToUniversalTime();
            entity.JobTimerStatus = JobTimerStatus.Scheduled;
            // Assumes Clock.Now is in UTC like the stored due time. For example, due at 10:00 with
            // Clock.Now at 09:30 gives 30 minutes.
            var delay = entity.OverdueDateTime.Value - Clock.Now;
            // A due time already past passes a null delay, so the job runs without waiting. The
            // args carry the tenant id. Each call queues another job.
            _backgroundJobManager.Enqueue<ProcessOverdueJob, ProcessOverdueJobArgs>(
                new ProcessOverdueJobArgs { TenantId = entity.TenantId, ProcessInstanceId = entity.Id },
                delay: delay > TimeSpan.Zero ? delay : null);
            return true;
        }

        public void Update(ProcessInstance entity)
        {
            // Marks the entity updated in the current unit of work.
            _processInstanceRepository.Update(entity);
        }
    }
}
