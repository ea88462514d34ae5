/*
 * Builds the list of steps that can follow the runner's current task. It finds the task, then
 * merges the app instance's stored conditions with the caller's. It asks the process model for the
 * next-activity tree under those conditions. It then replaces each step's Users with the users
 * that its performer definitions resolve to. GetNextStepInfo only wraps that step list, so both
 * methods give the same steps for the same input.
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
    /// The next steps of the runner's task, each with the users its performers stand for.
    /// </summary>
    public class NextStepParser : ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        private readonly PerformerBuilder _performerBuilder;
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<AppInstance, long> _appInstanceRepository;

        public NextStepParser(IIocResolver iocResolver, PerformerBuilder performerBuilder, IRepository<User, long> userRepository, IRepository<AppInstance, long> appInstanceRepository)
        {
            _iocResolver = iocResolver;
            _performerBuilder = performerBuilder;
            _userRepository = userRepository;
            _appInstanceRepository = appInstanceRepository;
        }

        public NextActivityTree GetNextActivityOrganizationUnitUserTree(WfAppRunner runner, IDictionary<string, string> condition)
        {
            var task = WfRuntimeManagerFactory.FindRunnerTask(runner, _iocResolver, false);
            // Conditions start from those stored on the app instance, or an empty set when none is
            // found. A non-null condition argument replaces the runner's conditions entirely
            // rather than adding to them. Example: stored {a:1, b:2} with argument {b:3} gives
            // {a:1, b:3}, and the runner's own conditions are not read.
            var conditions = _appInstanceRepository.FirstOrDefault(task.AppInstanceId)?.GetConditionTexts() ?? new Dictionary<string, string>();
            foreach (var pair in condition ?? runner.Conditions) conditions[pair.Key] = pair.Value;

            var model = ProcessModelFactory.Create(task.ProcessGuid, task.Version, _iocResolver);
            var tree = model.GetNextActivityTree(task.ActivityGuid, task.Id, conditions);
            foreach (var node in tree.StepList)
            {
                var userIds = _performerBuilder.CreatePerformerListByPerformerXmlList(node.Performers).Select(p => p.UserId).ToList();
                // Ids with no matching user are dropped, and a user listed twice appears once,
                // because the query runs over users. The list is ordered by id.
                node.Users = _userRepository.GetAll().Where(u => userIds.Contains(u.Id)).OrderBy(u => u.Id).ToList();
            }
            return tree;
        }

        public NextStepInfo GetNextStepInfo(WfAppRunner runner, IDictionary<string, string> condition)
        {
            return new NextStepInfo
            {
                NextActivityRoleUserTree = GetNextActivityOrganizationUnitUserTree(runner, condition).StepList
            };
        }
    }
}
