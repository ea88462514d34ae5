/*
 * Each public Create method checks a WfAppRunner for one operation (start, run a task, forced run,
 * withdraw, send back, reverse or jump). It checks the runner against the stored tasks, activity
 * instances, transition instances and process instances, then returns the matching
 * WfRuntimeManager subclass, built from the entities it found. A failed check throws
 * WorkflowException before any runtime exists, so the caller has nothing to execute. Repositories
 * and managers are resolved from the IIocResolver on each call and disposed when it returns.
 * RegisterEvent attaches the caller's handlers to the returned runtime and UnregisterEvent
 * detaches them; only the app-running path writes into the shared result, and it does so without
 * throwing.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Event;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Xpdl;

namespace Bpm.Workflow.Engine.Core.Runtime
{
    /// <summary>
    /// Checks a runner for an operation and creates the runtime that carries it out. A runner that
    /// cannot be served raises a WorkflowException; a next task without performer sets
    /// PerformerIsNull on the result.
    /// </summary>
    public static class WfRuntimeManagerFactory
    {
        /// <summary>
        /// Loads the process definition for the runner's GUID and version, then refuses a second
        /// start while an instance for the same app instance is still running. An AppInstanceId of
        /// 0 skips the running-instance check entirely.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceStartup(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            using var processManager = iocResolver.ResolveAsDisposable<ProcessManager>();
            var process = processManager.Object.GetByVersion(runner.ProcessGuid, runner.Version, true);
            using var processInstanceManager = iocResolver.ResolveAsDisposable<ProcessInstanceManager>();
            // The running-instance lookup uses the GUID of the loaded definition rather than the
            // runner's own field.
            if (runner.AppInstanceId != 0 && processInstanceManager.Object.GetRunningProcessInstance(runner.AppInstanceId, process.ProcessGuid) != null)
            {
                throw new WorkflowException($"A process instance of app instance {runner.AppInstanceId} is already running.");
            }
            // The startup runtime gets the loaded definition itself, so the new instance is built
            // from what was found here rather than from the runner's GUID and version.
            return new WfRuntimeManagerStartup(runner, iocResolver, process);
        }

        /// <summary>
        /// Normal run: the task must be Ready and, when TaskId is given, assigned to the runner's
        /// user.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceAppRunning(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            return CreateAppRunning(runner, iocResolver, false, ref result);
        }

        /// <summary>
        /// Forced run: the task may be in any state, and a task found by TaskId is taken whoever it
        /// is assigned to; see FindRunnerTask.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceAppRunningForcing(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            return CreateAppRunning(runner, iocResolver, true, ref result);
        }

        /// <summary>
        /// Shared body of the two app-running entries. The steps run in this order: find the task,
        /// check that it is Ready (unless forcing), check that the process instance is Running,
        /// load the model for the task's own GUID and version, and build the runtime. The performer
        /// check of the next steps comes last; it only marks result and never throws.
        /// </summary>
        private static WfRuntimeManager CreateAppRunning(WfAppRunner runner, IIocResolver iocResolver, bool forcing, ref WfExecutedResult result)
        {
            var task = FindRunnerTask(runner, iocResolver, forcing);
            if (!forcing && task.TaskState != TaskState.Ready)
            {
                throw new WorkflowException($"Task {task.Id} is {task.TaskState}, not ready.");
            }
            // Forcing does not bypass this check: a process instance that is not Running throws in
            // both modes.
            CheckProcessRunning(iocResolver, task.ProcessInstanceId);
            var model = ProcessModelFactory.Create(task.ProcessGuid, task.Version, iocResolver);
            var runtime = new WfRuntimeManagerAppRunning(runner, iocResolver, task, model);

            // The same test picks the route in WfRuntimeManagerAppRunning.ExecuteInstanceImp, so
            // checking performers below would judge steps that the run will not take.
            if (runner.NextPerformerType == NextPerformerIntType.BackwardPrevious && runtime.GetSendBackSender(task.ActivityInstanceId) != null)
            {
                // The task goes back to the user who sent it back; the model's next steps are not taken.
                return runtime;
            }
            // Conditions must be loaded before GetNextActivityTree, which receives
            // runtime.Conditions to choose among the outgoing flows.
            runtime.LoadConditions(task.AppInstanceId);
            using var performerBuilder = iocResolver.ResolveAsDisposable<PerformerBuilder>();
            // Only steps of type Task are checked; other step types in the tree are passed over. A
            // step counts as staffed when the runner names performers for it or when its XML
            // performer list resolves to at least one performer.
            foreach (var step in model.GetNextActivityTree(task.ActivityGuid, task.Id, runtime.Conditions).StepList.Where(s => s.ActivityType == ActivityType.Task))
            {
                // list?.Count > 0 is false for both a null list and an empty list, so an entry
                // with no performers falls back to the model's performer definition.
                var given = runner.NextActivityPerformers != null && runner.NextActivityPerformers.TryGetValue(step.ActivityGuid, out var list) && list?.Count > 0;
                // Each unstaffed step overwrites the message. With two such steps, the result
                // names only the last one found, and the status stays PerformerIsNull. The runtime
                // is returned either way.
                if (!given && performerBuilder.Object.CreatePerformerListByPerformerXmlList(step.Performers).Count == 0)
                {
                    result.Status = WfExecutedStatus.PerformerIsNull;
                    result.Message = $"The next activity {step.ActivityName ?? step.ActivityGuid} has no performer.";
                }
            }
            return runtime;
        }

        /// <summary>
        /// The runner's task: TaskId when it is assigned to the runner's user (to anyone when any
        /// state is taken, as a forced re-run does), else the runner user's ready task in the app
        /// instance.
        /// </summary>
        internal static TaskEntity FindRunnerTask(WfAppRunner runner, IIocResolver iocResolver, bool anyState)
        {
            using var tasks = iocResolver.ResolveAsDisposable<IRepository<TaskEntity, long>>();
            // With TaskId, anyState removes the assignee condition, and the task's state is not
            // filtered in either mode; callers test readiness themselves. Without TaskId, the
            // assignee always has to match and the newest matching task (highest Id) wins. For
            // example, ready tasks 40 and 52 for the same user and app instance give 52.
            var task = runner.TaskId.HasValue
                ? tasks.Object.FirstOrDefault(t => t.Id == runner.TaskId.Value && (anyState || t.AssignedToUserId == runner.UserId))
                : tasks.Object.GetAll()
                    .Where(t => t.AppInstanceId == runner.AppInstanceId && t.ProcessGuid == runner.ProcessGuid
                                && t.AssignedToUserId == runner.UserId && (anyState || t.TaskState == TaskState.Ready))
                    .OrderByDescending(t => t.Id)
                    .FirstOrDefault();
            // A missing task throws here instead of returning null, so callers can use the result
            // directly.
            return task ?? throw new WorkflowException($"User {runner.UserId} has no task to run in app instance {runner.AppInstanceId}.");
        }

        /// <summary>
        /// Returns the loaded instance so that withdraw can pass it on to its runtime. ABP's Get
        /// throws for an unknown Id instead of returning null.
        /// </summary>
        private static ProcessInstance CheckProcessRunning(IIocResolver iocResolver, long processInstanceId)
        {
            using var processInstances = iocResolver.ResolveAsDisposable<IRepository<ProcessInstance, long>>();
            var processInstance = processInstances.Object.Get(processInstanceId);
            if (processInstance.ProcessState != ProcessState.Running)
            {
                throw new WorkflowException($"Process instance {processInstanceId} is {processInstance.ProcessState}, not running.");
            }
            return processInstance;
        }

        /// <summary>
        /// Withdraw takes back the runner's most recently completed task in the app instance, as
        /// long as nothing that task led to has been acted on yet.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceWithdraw(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            using var tasks = iocResolver.ResolveAsDisposable<IRepository<TaskEntity, long>>();
            using var activityInstances = iocResolver.ResolveAsDisposable<IRepository<ActivityInstance, long>>();
            using var transitionInstances = iocResolver.ResolveAsDisposable<IRepository<TransitionInstance, long>>();
            // The task is chosen by EndedByUserId, the user who actually completed it, not by its
            // assignee; the highest Id is taken as the latest.
            var lastDone = tasks.Object.GetAll()
                .Where(t => t.AppInstanceId == runner.AppInstanceId && t.ProcessGuid == runner.ProcessGuid
                            && t.EndedByUserId == runner.UserId && t.TaskState == TaskState.Completed)
                .OrderByDescending(t => t.Id)
                .FirstOrDefault() ?? throw new WorkflowException($"User {runner.UserId} has completed no task to withdraw.");
            var processInstance = CheckProcessRunning(iocResolver, lastDone.ProcessInstanceId);
            var previous = activityInstances.Object.Get(lastDone.ActivityInstanceId);

            // Breadth-first walk over transition instances, starting from the withdrawn task's
            // activity instance. Completed gateways are passed through to their own successors,
            // service nodes are dropped, and any other target becomes a next instance to close.
            // Example: task A to completed gateway G to tasks B and C gives next = [B, C]; task A
            // straight to task B gives [B].
            var next = new List<ActivityInstance>();
            var pending = new Queue<long>(new[] { previous.Id });
            while (pending.Count > 0)
            {
                var fromId = pending.Dequeue();
                var toIds = transitionInstances.Object.GetAll().Where(t => t.FromActivityInstanceId == fromId).Select(t => t.ToActivityInstanceId).ToList();
                foreach (var to in activityInstances.Object.GetAll().Where(a => toIds.Contains(a.Id)).ToList())
                {
                    if (to.ActivityType == ActivityType.GatewayNode && to.ActivityState == ActivityState.Completed) pending.Enqueue(to.Id);
                    else if (to.ActivityType != ActivityType.ServiceNode) next.Add(to);
                }
            }
            // One next instance is enough to block the withdraw: either it has left the states in
            // ActivityInstanceManager.OpenStates, or it already holds a completed task, for
            // example one of several parallel performers has finished.
            var handled = next.Any(a => !ActivityInstanceManager.OpenStates.Contains(a.ActivityState)
                                        || tasks.Object.GetAll().Any(t => t.ActivityInstanceId == a.Id && t.TaskState == TaskState.Completed));
            // An empty list means the walk reached no successor other than service nodes or
            // gateways that are not completed, so there is nothing to take back.
            if (next.Count == 0 || handled)
            {
                throw new WorkflowException("The next task has already been handled; it cannot be withdrawn.");
            }
            return new WfRuntimeManagerWithdraw(runner, iocResolver, processInstance, previous, next);
        }

        /// <summary>
        /// Send back needs the runner's own Ready task (there is no forced form), a process that is
        /// Running, and a previous task activity to return to.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceSendBack(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            var task = FindRunnerTask(runner, iocResolver, false);
            if (task.TaskState != TaskState.Ready)
            {
                throw new WorkflowException($"Task {task.Id} is {task.TaskState}, not ready.");
            }
            CheckProcessRunning(iocResolver, task.ProcessInstanceId);
            using var activityInstances = iocResolver.ResolveAsDisposable<IRepository<ActivityInstance, long>>();
            using var transitionInstances = iocResolver.ResolveAsDisposable<IRepository<TransitionInstance, long>>();
            var current = activityInstances.Object.Get(task.ActivityInstanceId);
            // Only the first instance returned by GetPreviousTaskInstances becomes the target; the
            // out value is not used here.
            var previous = WfRuntimeManager.GetPreviousTaskInstances(transitionInstances.Object, activityInstances.Object, current, out _).FirstOrDefault()
                ?? throw new WorkflowException($"The activity {current.ActivityName} has no previous task to send back to.");
            return new WfRuntimeManagerSendBack(runner, iocResolver, current, previous);
        }

        /// <summary>
        /// Reverse looks only at the latest process instance of the app instance for this GUID, so
        /// an older completed instance behind a newer one cannot be reached.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceReverse(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            using var processInstances = iocResolver.ResolveAsDisposable<IRepository<ProcessInstance, long>>();
            using var activityInstances = iocResolver.ResolveAsDisposable<IRepository<ActivityInstance, long>>();
            var processInstance = processInstances.Object.GetAll()
                .Where(p => p.AppInstanceId == runner.AppInstanceId && p.ProcessGuid == runner.ProcessGuid)
                .OrderByDescending(p => p.Id)
                .FirstOrDefault();
            if (processInstance == null || processInstance.ProcessState != ProcessState.Completed)
            {
                throw new WorkflowException($"App instance {runner.AppInstanceId} has no completed process to reverse.");
            }
            // The completed Task activity instance with the highest Id is the one reopened;
            // instances of other types, such as the end node, are skipped.
            var lastTask = activityInstances.Object.GetAll()
                .Where(a => a.ProcessInstanceId == processInstance.Id && a.ActivityType == ActivityType.Task && a.ActivityState == ActivityState.Completed)
                .OrderByDescending(a => a.Id)
                .FirstOrDefault() ?? throw new WorkflowException("The process has no completed task to reopen.");
            return new WfRuntimeManagerReverse(runner, iocResolver, processInstance, lastTask);
        }

        /// <summary>
        /// The single key of NextActivityPerformers is taken as the target activity GUID.
        /// </summary>
        public static WfRuntimeManager CreateRuntimeInstanceJump(WfAppRunner runner, IIocResolver iocResolver, ref WfExecutedResult result)
        {
            if (runner.NextActivityPerformers == null || runner.NextActivityPerformers.Count != 1)
            {
                throw new WorkflowException("A jump needs exactly one target activity in NextActivityPerformers.");
            }
            using var processInstances = iocResolver.ResolveAsDisposable<IRepository<ProcessInstance, long>>();
            var processInstance = processInstances.Object.GetAll()
                .Where(p => p.AppInstanceId == runner.AppInstanceId && p.ProcessGuid == runner.ProcessGuid)
                .OrderByDescending(p => p.Id)
                .FirstOrDefault() ?? throw new WorkflowException($"App instance {runner.AppInstanceId} has no process instance.");
            // Both Running and Completed instances can be jumped; a jump out of a Completed
            // instance reopens it unless the target is the end node.
            if (processInstance.ProcessState != ProcessState.Running && processInstance.ProcessState != ProcessState.Completed)
            {
                throw new WorkflowException($"Process instance {processInstance.Id} is {processInstance.ProcessState}.");
            }
            var model = ProcessModelFactory.Create(processInstance.ProcessGuid, processInstance.Version, iocResolver);
            var target = runner.NextActivityPerformers.Keys.First();
            // The target is checked against the model of the instance's own version, so a GUID
            // that exists only in another version is rejected here rather than at execution.
            if (model.GetActivity(target) == null)
            {
                throw new WorkflowException($"The process has no activity {target}.");
            }
            return new WfRuntimeManagerJump(runner, iocResolver, processInstance, model, target);
        }

        /// <summary>
        /// The same pair of handlers must later be passed to UnregisterEvent, because removing a
        /// delegate matches by equality.
        /// </summary>
        public static void RegisterEvent(WfRuntimeManager runtimeInstance, EventHandler<WfEventArgs> executing, EventHandler<WfEventArgs> executed)
        {
            runtimeInstance.OnWfProcessExecuting += executing;
            runtimeInstance.OnWfProcessExecuted += executed;
        }

        public static void UnregisterEvent(WfRuntimeManager runtimeInstance, EventHandler<WfEventArgs> executing, EventHandler<WfEventArgs> executed)
        {
            // A null runtime is ignored, so cleanup code can call this even when creation threw
            // before any runtime existed.
            if (runtimeInstance == null) return;
            runtimeInstance.OnWfProcessExecuting -= executing;
            runtimeInstance.OnWfProcessExecuted -= executed;
        }
    }
}
