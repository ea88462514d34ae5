/*
 * Reads transition instance rows, the recorded moves between activity instances, for one app
 * instance and process. It also finds the activity instances reached from a given activity
 * instance.
 */
using Abp.Domain.Repositories;

namespace Bpm.Workflow.Engine.Business.Manager
{
    public class TransitionInstanceManager : BpmDomainServiceBase
    {
        private readonly IRepository<TransitionInstance, long> _transitionInstanceRepository;
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;

        public TransitionInstanceManager(IRepository<TransitionInstance, long> transitionInstanceRepository, IRepository<ActivityInstance, long> activityInstanceRepository)
        {
            _transitionInstanceRepository = transitionInstanceRepository;
            _activityInstanceRepository = activityInstanceRepository;
        }

        public IList<TransitionInstance> GetTransitionInstanceList(long appInstanceId, string processGuid)
        {
            return _transitionInstanceRepository.GetAll()
                .Where(t => t.AppInstanceId == appInstanceId && t.ProcessGuid == processGuid)
                .OrderBy(t => t.Id)
                .ToList();
        }

        /// <summary>
        /// The activity instances that transitions from the given one led to.
        /// </summary>
        public IList<ActivityInstance> GetTargetActivityInstanceList(long fromActivityInstanceId)
        {
            // Left as a query, so Contains becomes a subquery in one database call. An activity
            // reached by several transitions still appears only once, and results come in Id
            // order.
            var targetIds = _transitionInstanceRepository.GetAll()
                .Where(t => t.FromActivityInstanceId == fromActivityInstanceId)
                .Select(t => t.ToActivityInstanceId);
            return _activityInstanceRepository.GetAll().Where(a => targetIds.Contains(a.Id)).OrderBy(a => a.Id).ToList();
        }
    }
}
