/*
 * Each subclass implements ExecuteInstanceImp for one operation and is built by
 * WfRuntimeManagerFactory from entities the factory has already checked. Each implementation loads
 * its process instance through LoadProcessInstance; startup does so after inserting a new one. It
 * then closes or completes the activity instances that the operation ends, creates the new
 * activity instance with task performers, and links it with transition instances so that later
 * previous-task lookups see the history. Withdraw, send back and reverse also set
 * BackwardContext.ProcessInstance. Where an operation changes an entity it was given, it first
 * reads that entity again by Id within the run.
 */
using Abp.Dependency;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Core.Runtime
{
    /// <summary>
    /// Starts a process instance at its first task.
    /// </summary>
    internal class WfRuntimeManagerStartup : WfRuntimeManager
    {
        /// <summary>
        /// The definition loaded by the factory; its GUID, version and name are copied onto the new
        /// instance.
        /// </summary>
        private readonly Process _process;

        public WfRuntimeManagerStartup(WfAppRunner runner, IIocResolver iocResolver, Process process) : base(runner, iocResolver)
        {
            _process = process;
        }

        protected override void ExecuteInstanceImp()
        {
            // The instance is assigned before the insert so that LoadProcessInstance can then be
            // given its new Id; every new instance starts as Running.
            ProcessInstance = new ProcessInstance
            {
                TenantId = TenantId,
                ProcessGuid = _process.ProcessGuid,
                Version = _process.Version,
                ProcessName = _process.ProcessName,
                AppName = AppRunner.AppName,
                AppInstanceId = AppRunner.AppInstanceId,
                AppInstanceCode = AppRunner.AppInstanceCode,
                ProcessState = ProcessState.Running,
                ParentProcessInstanceId = AppRunner.ParentProcessInstanceId,
                ParentProcessGuid = AppRunner.ParentProcessGuid,
                CreatorUserId = AppRunner.UserId,
                CreatorUserName = AppRunner.UserName
            };
            // InsertAndGetId saves the row so the generated Id exists before any activity instance
            // refers to it.
            LoadProcessInstance(ProcessInstances.InsertAndGetId(ProcessInstance));
            var start = ProcessModel.GetStartActivity();
            // The start node is recorded as already Completed; no task is created for it.
            var startInstance = CreateActivityInstance(start, ActivityState.Completed);
            // A model whose start node leads to no first activity fails here with a localized
            // definition error, after the instance and its start record were created.
            if (ProcessModel.GetFirstActivity() == null)
            {
                throw new XmlDefinitionException(Abp.Localization.LocalizationHelper.GetString(BpmCoreModule.LocalizationSourceName, "processmodel.getstartactivity.error"));
            }
            ContinueFrom(start, startInstance);
        }

        /// <summary>
        /// The first tasks go to the performers given on the runner, else to the runner's user.
        /// </summary>
        protected override PerformerList ResolvePerformers(ActivityEntity activity)
        {
            // A null from GivenPerformers, meaning nothing was given for this activity, selects
            // the runner's user.
            return GivenPerformers(activity.ActivityGuid) ?? PerformerBuilder.CreatePerformerList(AppRunner.UserId, AppRunner.UserName);
        }
    }

    /// <summary>
    /// Completes the runner's task and follows the flows out of its activity.
    /// </summary>
    internal class WfRuntimeManagerAppRunning : WfRuntimeManager
    {
        private readonly TaskEntity _task;

        public WfRuntimeManagerAppRunning(WfAppRunner runner, IIocResolver iocResolver, TaskEntity task, IProcessModel model) : base(runner, iocResolver)
        {
            _task = task;
            // Reuses the model built by the factory, so the run follows the same version whose
            // next steps were checked there.
            ProcessModel = model;
            ProcessInstanceId = task.ProcessInstanceId;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(_task.ProcessInstanceId);
            // The task is read again by Id rather than taken from _task, which was loaded in the
            // factory's own repository scope.
            var task = Tasks.Get(_task.Id);
            task.End(TaskState.Completed, AppRunner.UserId, AppRunner.UserName);
            var activityInstance = ActivityInstances.Get(task.ActivityInstanceId);
            // The activity instance's tasks are closed, with the finished task's Id passed along,
            // before the activity instance is completed; this covers an activity assigned to
            // several users of whom one finished.
            CloseTasks(activityInstance.Id, TaskState.Closed, task.Id);
            CompleteActivityInstance(activityInstance);
            if (AppRunner.NextPerformerType == NextPerformerIntType.BackwardPrevious)
            {
                // A task made by a send back goes straight back to the user who sent it back.
                var sender = GetSendBackSender(activityInstance.Id);
                if (sender != null)
                {
                    var senderActivity = ProcessModel.GetActivity(sender.ActivityGuid);
                    // The returned task goes to the user who ended the sender's instance, not to
                    // the performers in the model.
                    var returned = CreateTaskActivityInstance(senderActivity, PerformerBuilder.CreatePerformerList(sender.EndedByUserId.Value, sender.EndedByUserName));
                    // The transition links the completed instance to the returned task, so the
                    // chain stays visible to later lookups.
                    InsertTransition(null, activityInstance, returned);
                    return;
                }
            }
            // Without a sender, or for any other performer type, the activity's outgoing flows are
            // followed as the model defines them.
            ContinueFrom(ProcessModel.GetActivity(task.ActivityGuid), activityInstance);
        }
    }

    /// <summary>
    /// The user who completed the previous task takes it back while the next tasks are unhandled.
    /// </summary>
    internal class WfRuntimeManagerWithdraw : WfRuntimeManager
    {
        private readonly ActivityInstance _previous;
        private readonly IList<ActivityInstance> _next;

        public WfRuntimeManagerWithdraw(WfAppRunner runner, IIocResolver iocResolver, ProcessInstance processInstance,
            ActivityInstance previous, IList<ActivityInstance> next) : base(runner, iocResolver)
        {
            _previous = previous;
            _next = next;
            ProcessInstanceId = processInstance.Id;
            BackwardContext.ProcessInstance = processInstance;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(ProcessInstanceId);
            // Each next instance is read again and closed as Withdrawn, with its tasks set to
            // Withdrawn.
            CloseActivityInstances(_next.Select(a => ActivityInstances.Get(a.Id)), ActivityState.Withdrawn, TaskState.Withdrawn);
            // The withdrawn task is a new activity instance of the same model activity, assigned
            // to the runner; _previous itself is not reopened.
            var withdrawn = CreateTaskActivityInstance(ProcessModel.GetActivity(_previous.ActivityGuid),
                PerformerBuilder.CreatePerformerList(AppRunner.UserId, AppRunner.UserName));
            // Copying the incoming transitions of _previous gives the new instance the same
            // predecessors, so a later backward lookup from it reaches the same earlier steps.
            CopyIncomingTransitions(_previous, withdrawn);
        }
    }

    /// <summary>
    /// Returns the current task to the previous task activity.
    /// </summary>
    internal class WfRuntimeManagerSendBack : WfRuntimeManager
    {
        private readonly ActivityInstance _current;
        private readonly ActivityInstance _previous;

        public WfRuntimeManagerSendBack(WfAppRunner runner, IIocResolver iocResolver, ActivityInstance current, ActivityInstance previous) : base(runner, iocResolver)
        {
            _current = current;
            _previous = previous;
            ProcessInstanceId = current.ProcessInstanceId;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(ProcessInstanceId);
            BackwardContext.ProcessInstance = ProcessInstance;
            var current = ActivityInstances.Get(_current.Id);
            CloseActivityInstances(new[] { current }, ActivityState.SendBack, TaskState.SendBack);
            var activity = ProcessModel.GetActivity(_previous.ActivityGuid);
            // Performers come from those the runner names for the target, else the user who ended
            // the previous task; when that user is null, the runner's user is taken together with
            // the previous instance's ender name.
            var performers = GivenPerformers(activity.ActivityGuid)
                ?? PerformerBuilder.CreatePerformerList(_previous.EndedByUserId ?? AppRunner.UserId, _previous.EndedByUserName);
            // The runner's send-back reason is stored on the new task instance.
            var sentBack = CreateTaskActivityInstance(activity, performers, AppRunner.SendBackReason);
            CopyIncomingTransitions(_previous, sentBack);
            // Records who sent it back, for PrevStepInt; the previous-task lookup passes over it.
            InsertTransition(null, current, sentBack);
        }
    }

    /// <summary>
    /// Reopens a completed process at its last task activity, for the user who completed it.
    /// </summary>
    internal class WfRuntimeManagerReverse : WfRuntimeManager
    {
        private readonly ActivityInstance _lastTask;

        public WfRuntimeManagerReverse(WfAppRunner runner, IIocResolver iocResolver, ProcessInstance processInstance, ActivityInstance lastTask) : base(runner, iocResolver)
        {
            _lastTask = lastTask;
            ProcessInstanceId = processInstance.Id;
            BackwardContext.ProcessInstance = processInstance;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(ProcessInstanceId);
            // The process is reopened before the new task is created, so the task belongs to a
            // process that is running again.
            ProcessInstance.Reopen();
            var reopened = CreateTaskActivityInstance(ProcessModel.GetActivity(_lastTask.ActivityGuid),
                PerformerBuilder.CreatePerformerList(_lastTask.EndedByUserId ?? AppRunner.UserId, _lastTask.EndedByUserName));
            CopyIncomingTransitions(_lastTask, reopened);
        }
    }

    /// <summary>
    /// Closes the open activities and goes to the activity named in NextActivityPerformers; the
    /// end node completes the process.
    /// </summary>
    internal class WfRuntimeManagerJump : WfRuntimeManager
    {
        private readonly string _targetGuid;

        public WfRuntimeManagerJump(WfAppRunner runner, IIocResolver iocResolver, ProcessInstance processInstance, IProcessModel model, string targetGuid) : base(runner, iocResolver)
        {
            _targetGuid = targetGuid;
            ProcessModel = model;
            ProcessInstanceId = processInstance.Id;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(ProcessInstanceId);
            // The open instances are captured before they are closed, so the landed task can be
            // linked back to each Task instance it jumped from.
            var open = OpenActivityInstances();
            CloseActivityInstances(open, ActivityState.Closed, TaskState.Closed);
            var target = ProcessModel.GetActivity(_targetGuid);
            // A jump to the end node records that node as Completed and completes the process
            // without creating any task.
            if (target.ActivityType == ActivityType.EndNode)
            {
                CreateActivityInstance(target, ActivityState.Completed);
                CompleteProcessInstance();
                return;
            }
            // Reopening covers jumps out of a Completed process, which the factory allows.
            ProcessInstance.Reopen();
            // Performers come from the base ResolvePerformers, since this class does not override
            // it.
            var landed = CreateTaskActivityInstance(target, ResolvePerformers(target));
            // Open instances that are not Tasks, such as gateways, are closed but get no
            // transition to the landed task.
            foreach (var jumpedFrom in open.Where(a => a.ActivityType == ActivityType.Task))
            {
                InsertTransition(null, jumpedFrom, landed);
            }
        }
    }
}
