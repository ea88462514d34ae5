/*
 * Lists the task steps that led to the runner's current task, as NodeViews. It finds the task's
 * activity instance, then walks the stored transition history back with
 * WfRuntimeManager.GetPreviousTaskInstances. For each earlier instance it builds a view from the
 * model's activity definition and attaches the user who ended that instance. The gateway flag from
 * the walk is passed straight out to the caller.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Bpm.Authorization.Users;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Runtime;
using Bpm.Workflow.Engine.Xpdl;

namespace Bpm.Workflow.Engine.Core.Parser
{
    /// <summary>
    /// The task activities before the runner's task, with the users who handled them.
    /// </summary>
    public class PreviousStepChecker : ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        private readonly IRepository<ActivityInstance, long> _activityInstanceRepository;
        private readonly IRepository<TransitionInstance, long> _transitionInstanceRepository;
        private readonly IRepository<User, long> _userRepository;

        public PreviousStepChecker(
            IIocResolver iocResolver,
            IRepository<ActivityInstance, long> activityInstanceRepository,
            IRepository<TransitionInstance, long> transitionInstanceRepository,
            IRepository<User, long> userRepository)
        {
            _iocResolver = iocResolver;
            _activityInstanceRepository = activityInstanceRepository;
            _transitionInstanceRepository = transitionInstanceRepository;
            _userRepository = userRepository;
        }

        public IList<NodeView> GetPreviousActivityTree(WfAppRunner runner, out bool hasGatewayPassed)
        {
            var task = WfRuntimeManagerFactory.FindRunnerTask(runner, _iocResolver, false);
            var current = _activityInstanceRepository.Get(task.ActivityInstanceId);
            var previous = WfRuntimeManager.GetPreviousTaskInstances(_transitionInstanceRepository, _activityInstanceRepository, current, out hasGatewayPassed);
            var model = ProcessModelFactory.Create(task.ProcessGuid, task.Version, _iocResolver);
            var nodes = new List<NodeView>();
            foreach (var activityInstance in previous)
            {
                // Views follow the walk's order, newest first at each step. An activity handled
                // twice gives two separate nodes.
                var node = ProcessModel.ToNodeView(model.GetActivity(activityInstance.ActivityGuid));
                var handledBy = activityInstance.EndedByUserId;
                // Users holds at most the single user who ended that instance. It is empty when no
                // user has that id.
                node.Users = _userRepository.GetAll().Where(u => u.Id == handledBy).ToList();
                nodes.Add(node);
            }
            return nodes;
        }
    }
}
