/*
 * Queries activity instances by app instance, process guid, activity guid or process instance,
 * mostly ordered by Id. It also defines which states count as open. Ready and Running together
 * make an activity open, both for the running-list query here and for ProcessInstanceManager.End.
 * GetRunningNode narrows that list to task activities, and IsMineTask checks a user against an
 * activity's comma-separated assignee ids without touching the database.
 */
using Abp.Domain.Repositories;
using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow.Engine.Business.Manager
{
    public class ActivityInstanceManager : BpmDomainServiceBase
    {
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;

        public ActivityInstanceManager(IRepository<ActivityInstance, long> activityInstanceRepository)
        {
            _activityInstanceRepository = activityInstanceRepository;
        }

        /// <summary>
        /// Changing this set changes what both managers treat as still running. Contains on the
        /// array becomes an SQL IN list.
        /// </summary>
        public static readonly ActivityState[] OpenStates = { ActivityState.Ready, ActivityState.Running };

        public ActivityInstance GetById(long id)
        {
            return _activityInstanceRepository.FirstOrDefault(id);
        }

        /// <summary>
        /// Only Completed rows, across every process instance of that app instance and guid.
        /// </summary>
        public IList<ActivityInstance> GetActivityInstanceListCompleted(long appInstanceId, string processGuid)
        {
            return _activityInstanceRepository.GetAll()
                .Where(a => a.AppInstanceId == appInstanceId && a.ProcessGuid == processGuid && a.ActivityState == ActivityState.Completed)
                .OrderBy(a => a.Id)
                .ToList();
        }

        /// <summary>
        /// The row with the highest Id, or null when there is none.
        /// </summary>
        public ActivityInstance GetActivityInstanceLatest(long appInstanceId, string processGuid, string activityGuid)
        {
            return _activityInstanceRepository.GetAll()
                .Where(a => a.AppInstanceId == appInstanceId && a.ProcessGuid == processGuid && a.ActivityGuid == activityGuid)
                .OrderByDescending(a => a.Id)
                .FirstOrDefault();
        }

        public IList<ActivityInstance> GetActivityInstances(long processInstanceId)
        {
            return _activityInstanceRepository.GetAll().Where(a => a.ProcessInstanceId == processInstanceId).OrderBy(a => a.Id).ToList();
        }

        public void Update(ActivityInstance entity)
        {
            _activityInstanceRepository.Update(entity);
        }

        /// <summary>
        /// The open task activity of the runner's app instance and process.
        /// </summary>
        public ActivityInstance GetRunningNode(WfAppRunner runner)
        {
            // Returns the first open Task activity in Id order, or null when there is none. If
            // several are open, the rest are ignored.
            return GetRunningActivityInstanceList(runner.AppInstanceId, runner.ProcessGuid)
                .FirstOrDefault(a => a.ActivityType == ActivityType.Task);
        }

        public static bool IsMineTask(ActivityInstance entity, long userId)
        {
            // Compares whole comma-separated parts, so user 12 does not match "112". It would not
            // match " 12" with a space either. Null assignees give false.
            return (entity.AssignedToUserIds ?? string.Empty).Split(',').Contains(userId.ToString());
        }

        public IList<ActivityInstance> GetRunningActivityInstanceList(long appInstanceId, string processGuid)
        {
            // Spans every process instance of that app instance with this guid.
            return _activityInstanceRepository.GetAll()
                .Where(a => a.AppInstanceId == appInstanceId && a.ProcessGuid == processGuid && OpenStates.Contains(a.ActivityState))
                .OrderBy(a => a.Id)
                .ToList();
        }
    }
}
