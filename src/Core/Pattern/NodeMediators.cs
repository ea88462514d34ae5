/*
 * Decides what happens when a flow arrives at a node that needs no person. Both mediators write
 * the node's activity instance and its incoming transition through the shared WfRuntimeManager,
 * and report through NodeAutoExecutedResult whether the flow may go on. A gateway join keeps one
 * open instance that gathers arrivals in TokensHad until its rule is met. A service node always
 * completes at once, after queueing a background job that carries its definition and a snapshot of
 * the conditions and document.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Core.Runtime;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Core.Pattern
{
    /// <summary>
    /// A gateway reached by a flow. A split (or a node with one incoming flow) passes at once; a
    /// parallel join waits until every incoming branch has arrived, an inclusive join until no
    /// other branch of the process is still open, an exclusive join passes.
    /// </summary>
    internal class GatewayNodeMediator : ICompleteGatewayAutomaticlly
    {
        private readonly WfRuntimeManager _runtime;
        private readonly ActivityEntity _gateway;

        public GatewayNodeMediator(WfRuntimeManager runtime, ActivityEntity gateway)
        {
            _runtime = runtime;
            _gateway = gateway;
        }

        public NodeAutoExecutedResult CompleteAutomaticlly(ProcessInstance processInstance, string transitionGuid,
            ActivityEntity fromActivity, ActivityInstance fromActivityInstance, WfAppRunner runner)
        {
            // The join size is the number of flows that lead into the gateway in the model, not
            // the number taken at run time.
            var incomingCount = _runtime.ProcessModel.GetBackwardTransitionList(_gateway.ActivityGuid).Count;
            // A pass-through makes a new completed instance on every arrival. An exclusive gateway
            // reached by two branches therefore passes, and continues, twice.
            if (incomingCount <= 1 || _gateway.GatewayType == GatewayType.Exclusive)
            {
                var passed = _runtime.CreateActivityInstance(_gateway, ActivityState.Completed);
                _runtime.InsertTransition(transitionGuid, fromActivityInstance, passed);
                return Forward(passed);
            }

            // Every branch reuses the one open instance of this gateway, so their arrivals add up
            // on it. The first arrival creates it as Running. OpenActivityInstances saves first,
            // so an instance created earlier in the same operation is found.
            var joining = _runtime.OpenActivityInstances().FirstOrDefault(a => a.ActivityGuid == _gateway.ActivityGuid)
                          ?? _runtime.CreateActivityInstance(_gateway, ActivityState.Running);
            _runtime.InsertTransition(transitionGuid, fromActivityInstance, joining);
            // Example: a parallel join with 3 incoming flows waits at counts 1 and 2, and
            // completes when the third arrival makes TokensHad 3.
            joining.TokensHad++;

            bool joined;
            WfNodeMediatedFeedback waiting;
            if (_gateway.GatewayType == GatewayType.Parallel)
            {
                joined = joining.TokensHad >= incomingCount;
                waiting = WfNodeMediatedFeedback.NeedOtherGatewayBranchesToJoin;
            }
            else
            {
                // Any non-parallel join passes only when no other open instance remains. Open
                // subprocess instances are left out of the check because a subprocess container
                // stays Running while its inner flow runs, and it would otherwise block a join
                // inside it.
                joined = !_runtime.OpenActivityInstances().Any(a => a.Id != joining.Id && a.ActivityType != ActivityType.SubProcess);
                waiting = WfNodeMediatedFeedback.OrJoinOneBranchHasBeenFinishedWaittingOthers;
            }
            if (!joined)
            {
                // No ActivityInstance is returned while waiting, and Arrive does not continue from
                // here.
                return new NodeAutoExecutedResult { Feedback = waiting };
            }
            _runtime.CompleteActivityInstance(joining);
            return Forward(joining);
        }

        private static NodeAutoExecutedResult Forward(ActivityInstance activityInstance)
        {
            return new NodeAutoExecutedResult
            {
                Feedback = WfNodeMediatedFeedback.ForwardToNextSequenceTask,
                ActivityInstance = activityInstance
            };
        }
    }

    /// <summary>
    /// A service task: hands its ServiceEntity to ManageResourceJob and completes by itself.
    /// </summary>
    internal class ServiceNodeMediator : ICompleteAutomaticlly
    {
        private readonly WfRuntimeManager _runtime;
        private readonly IIocResolver _iocResolver;

        public ServiceNodeMediator(WfRuntimeManager runtime, IIocResolver iocResolver)
        {
            _runtime = runtime;
            _iocResolver = iocResolver;
        }

        public NodeAutoExecutedResult CompleteAutomaticlly(ProcessInstance processInstance, string transitionGuid,
            ActivityEntity fromActivity, ActivityInstance fromActivityInstance, ActivityEntity toActivity, WfAppRunner runner)
        {
            // The service instance is created already completed, and the flow goes on right away
            // without waiting for the queued job.
            var serviceInstance = _runtime.CreateActivityInstance(toActivity, ActivityState.Completed);
            _runtime.InsertTransition(transitionGuid, fromActivityInstance, serviceInstance);
            using var backgroundJobManager = _iocResolver.ResolveAsDisposable<IBackgroundJobManager>();
            // The conditions are copied into a new dictionary, so later changes to the runtime's
            // conditions do not alter what the job receives. A missing or blank stored document is
            // sent as an empty JSON object.
            backgroundJobManager.Object.Enqueue<ManageResourceJob, ManageResourceJobArgs>(new ManageResourceJobArgs
            {
                AppInstanceId = processInstance.AppInstanceId,
                ProcessInstanceId = processInstance.Id,
                TenantId = processInstance.TenantId,
                UserId = runner.UserId,
                Service = toActivity.ServiceEntity,
                ConditionKeyPairValue = new Dictionary<string, string>(_runtime.Conditions),
                Document = string.IsNullOrWhiteSpace(_runtime.AppInstance?.Document) ? new JObject() : JObject.Parse(_runtime.AppInstance.Document)
            });
            return new NodeAutoExecutedResult
            {
                Feedback = WfNodeMediatedFeedback.ForwardToNextSequenceTask,
                ActivityInstance = serviceInstance
            };
        }
    }
}
