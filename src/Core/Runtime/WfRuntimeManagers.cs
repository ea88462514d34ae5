using Abp.Dependency;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl;

namespace Bpm.Workflow.Engine.Core.Runtime
{
    /// <summary>
    /// Starts a process instance at its first task.
    /// </summary>
    internal class WfRuntimeManagerStartup : WfRuntimeManager
    {
        private readonly Process _process;

        public WfRuntimeManagerStartup(WfAppRunner runner, IIocResolver iocResolver, Process process) : base(runner, iocResolver)
        {
            _process = process;
        }

        protected override void ExecuteInstanceImp()
        {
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
            LoadProcessInstance(ProcessInstances.InsertAndGetId(ProcessInstance));
            var start = ProcessModel.GetStartActivity();
            var startInstance = CreateActivityInstance(start, ActivityState.Completed);
            var first = ProcessModel.GetFirstActivity()
                ?? throw new XmlDefinitionException(Abp.Localization.LocalizationHelper.GetString(BpmCoreModule.LocalizationSourceName, "processmodel.getstartactivity.error"));
            var performers = GivenPerformers(first.ActivityGuid) ?? PerformerBuilder.CreatePerformerList(AppRunner.UserId, AppRunner.UserName);
            var firstInstance = CreateTaskActivityInstance(first, performers);
            var transition = ProcessModel.GetForwardTransitionList(start.ActivityGuid).FirstOrDefault();
            InsertTransition(transition?.TransitionGuid, startInstance, firstInstance);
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
            ProcessModel = model;
            ProcessInstanceId = task.ProcessInstanceId;
        }

        protected override void ExecuteInstanceImp()
        {
            LoadProcessInstance(_task.ProcessInstanceId);
            var task = Tasks.Get(_task.Id);
            task.End(TaskState.Completed, AppRunner.UserId, AppRunner.UserName);
            var activityInstance = ActivityInstances.Get(task.ActivityInstanceId);
            CloseTasks(activityInstance.Id, TaskState.Closed, task.Id);
            CompleteActivityInstance(activityInstance);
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
            CloseActivityInstances(_next.Select(a => ActivityInstances.Get(a.Id)), ActivityState.Withdrawn, TaskState.Withdrawn);
            CreateTaskActivityInstance(ProcessModel.GetActivity(_previous.ActivityGuid),
                PerformerBuilder.CreatePerformerList(AppRunner.UserId, AppRunner.UserName));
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
            CloseActivityInstances(new[] { ActivityInstances.Get(_current.Id) }, ActivityState.SendBack, TaskState.SendBack);
            var activity = ProcessModel.GetActivity(_previous.ActivityGuid);
            var performers = GivenPerformers(activity.ActivityGuid)
                ?? PerformerBuilder.CreatePerformerList(_previous.EndedByUserId ?? AppRunner.UserId, _previous.EndedByUserName);
            CreateTaskActivityInstance(activity, performers, AppRunner.SendBackReason);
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
            ProcessInstance.ProcessState = ProcessState.Running;
            ProcessInstance.EndedDateTime = null;
            ProcessInstance.EndedByUserId = null;
            ProcessInstance.EndedByUserName = null;
            CreateTaskActivityInstance(ProcessModel.GetActivity(_lastTask.ActivityGuid),
                PerformerBuilder.CreatePerformerList(_lastTask.EndedByUserId ?? AppRunner.UserId, _lastTask.EndedByUserName));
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
            CloseActivityInstances(OpenActivityInstances(), ActivityState.Closed, TaskState.Closed);
            var target = ProcessModel.GetActivity(_targetGuid);
            if (target.ActivityType == ActivityType.EndNode)
            {
                CreateActivityInstance(target, ActivityState.Completed);
                CompleteProcessInstance();
                return;
            }
            ProcessInstance.ProcessState = ProcessState.Running;
            ProcessInstance.EndedDateTime = null;
            CreateTaskActivityInstance(target, ResolvePerformers(target));
        }
    }
}
