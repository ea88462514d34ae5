/*
 * Runs one workflow operation on a process instance as an Execute call around the
 * ExecuteInstanceImp that a subclass supplies. State is shared across the members.
 * LoadProcessInstance and LoadConditions set ProcessInstanceId, ProcessInstance, ProcessModel,
 * AppInstance and Conditions. Those fields are then read when activity instances, transitions and
 * tasks are created, so they must be set first. Forward movement goes ContinueFrom, then Arrive
 * for each selected flow. That path creates tasks, delegates service and gateway nodes to the
 * mediators, descends into subprocesses and finishes at end nodes, recursing until every branch
 * waits or ends. The static and internal history queries support backward operations and the
 * parser classes.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Timing;
using Bpm.EntityFrameworkCore;
using Bpm.Flow.Web.Api;
using Bpm.Timing;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Event;
using Bpm.Workflow.Engine.Core.Pattern;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Microsoft.EntityFrameworkCore;

namespace Bpm.Workflow.Engine.Core.Runtime
{
    /// <summary>
    /// One operation on a process instance. Execute does the work in the caller's unit of work (or
    /// its own, when there is none), and raises the executing event and then the executed event
    /// carrying the result, also on failure.
    /// </summary>
    public abstract class WfRuntimeManager
    {
        /// <summary>
        /// The unit-of-work manager and every repository are resolved once here, so one operation
        /// uses the same instances throughout.
        /// </summary>
        protected WfRuntimeManager(WfAppRunner runner, IIocResolver iocResolver)
        {
            AppRunner = runner;
            IocResolver = iocResolver;
            UnitOfWorkManager = iocResolver.Resolve<IUnitOfWorkManager>();
            ProcessInstances = iocResolver.Resolve<IRepository<ProcessInstance, long>>();
            ActivityInstances = iocResolver.Resolve<IRepository<ActivityInstance, long>>();
            TransitionInstances = iocResolver.Resolve<IRepository<TransitionInstance, long>>();
            Tasks = iocResolver.Resolve<IRepository<TaskEntity, long>>();
            AppInstances = iocResolver.Resolve<IRepository<AppInstance, long>>();
            ProcessVariables = iocResolver.Resolve<IRepository<ProcessVariable, long>>();
        }

        public WfAppRunner AppRunner { get; }

        protected IIocResolver IocResolver { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<ProcessInstance, long> ProcessInstances { get; }

        protected IRepository<ActivityInstance, long> ActivityInstances { get; }

        protected IRepository<TransitionInstance, long> TransitionInstances { get; }

        protected IRepository<TaskEntity, long> Tasks { get; }

        protected IRepository<AppInstance, long> AppInstances { get; }

        protected IRepository<ProcessVariable, long> ProcessVariables { get; }

        public long ProcessInstanceId { get; protected set; }

        public BackwardContext BackwardContext { get; } = new BackwardContext();

        /// <summary>
        /// This single result object starts at Default status and is handed to both events.
        /// Executing handlers therefore see Default, and executed handlers see the final status.
        /// </summary>
        public WfExecutedResult WfExecutedResult { get; } = WfExecutedResult.Default();

        internal IProcessModel ProcessModel { get; set; }

        internal ProcessInstance ProcessInstance { get; set; }

        internal AppInstance AppInstance { get; set; }

        /// <summary>
        /// The app instance's stored conditions overlaid with the runner's.
        /// </summary>
        internal IDictionary<string, string> Conditions { get; private set; } = new Dictionary<string, string>();

        public event EventHandler<WfEventArgs> OnWfProcessExecuting;

        public event EventHandler<WfEventArgs> OnWfProcessExecuted;

        public bool Execute()
        {
            // The executing event is raised outside the try block, so an exception thrown by a
            // handler escapes Execute and the executed event is not raised.
            OnWfProcessExecuting?.Invoke(this, new WfEventArgs(WfExecutedResult));
            try
            {
                // When a unit of work is open, the work joins it behind a savepoint. Otherwise it
                // gets its own unit of work, which is completed only when the work returns without
                // an exception.
                if (UnitOfWorkManager.Current != null)
                {
                    ExecuteInCallersUnitOfWork();
                }
                else
                {
                    using var unitOfWork = UnitOfWorkManager.Begin();
                    ExecuteInstanceImp();
                    unitOfWork.Complete();
                }
                WfExecutedResult.Status = WfExecutedStatus.Success;
                // ProcessInstanceId stays 0 unless the implementation sets it, for example through
                // LoadProcessInstance.
                WfExecutedResult.ProcessInstanceIDStarted = ProcessInstanceId;
            }
            catch (Exception ex)
            {
                WfExecutedResult.Status = WfExecutedStatus.Exception;
                WfExecutedResult.ExceptionType = ex.GetType().Name;
                WfExecutedResult.Message = ex.Message;
            }
            OnWfProcessExecuted?.Invoke(this, new WfEventArgs(WfExecutedResult));
            return WfExecutedResult.Status == WfExecutedStatus.Success;
        }

        protected abstract void ExecuteInstanceImp();

        /// <summary>
        /// Works in the caller's transaction; a failure rolls back to where the operation began, so
        /// that no half-done step is left behind.
        /// </summary>
        private void ExecuteInCallersUnitOfWork()
        {
            using var dbContextProvider = IocResolver.ResolveAsDisposable<IDbContextProvider<BpmDbContext>>();
            var dbContext = dbContextProvider.Object.GetDbContext();
            // Flushing the caller's pending changes before the savepoint puts them below it, so a
            // rollback of this operation keeps them.
            dbContext.SaveChanges();
            var transaction = dbContext.Database.CurrentTransaction;
            // Without a database transaction no savepoint is made, and a failure only clears the
            // change tracker.
            transaction?.CreateSavepoint(nameof(WfRuntimeManager));
            try
            {
                ExecuteInstanceImp();
                UnitOfWorkManager.Current.SaveChanges();
            }
            catch
            {
                transaction?.RollbackToSavepoint(nameof(WfRuntimeManager));
                // Clearing the tracker stops the failed operation's entities from being saved
                // later by the caller. The caller's own entities were already flushed above.
                dbContext.ChangeTracker.Clear();
                throw;
            }
        }

        /// <summary>
        /// The runner's tenant wins; otherwise the current unit of work's tenant is used. It is
        /// null when neither exists.
        /// </summary>
        protected int? TenantId => AppRunner.TenantId ?? UnitOfWorkManager.Current?.GetTenantId();

        /// <summary>
        /// Loads the process instance, its app instance, the model and the conditions, and stores
        /// the runner's document, conditions and variables.
        /// </summary>
        protected void LoadProcessInstance(long processInstanceId)
        {
            // The id is set before anything else because CreateActivityInstance and
            // InsertTransition copy ProcessInstanceId.
            ProcessInstanceId = processInstanceId;
            ProcessInstance = ProcessInstances.Get(processInstanceId);
            // A model already assigned is kept; the model is only loaded when none is set.
            ProcessModel ??= ProcessModelFactory.Create(ProcessInstance.ProcessGuid, ProcessInstance.Version, IocResolver);
            LoadConditions(ProcessInstance.AppInstanceId);
            // Each runner variable is stored as a process-level variable under its name: inserted
            // when absent, overwritten when present.
            foreach (var variable in AppRunner.DynamicVariables)
            {
                var stored = ProcessVariables.FirstOrDefault(v => v.ProcessInstanceId == processInstanceId
                    && v.VariableType == ProcessVariableType.Process && v.Name == variable.Key);
                if (stored == null)
                {
                    ProcessVariables.Insert(new ProcessVariable
                    {
                        TenantId = TenantId,
                        ProcessInstanceId = processInstanceId,
                        AppInstanceId = ProcessInstance.AppInstanceId,
                        VariableType = ProcessVariableType.Process,
                        Name = variable.Key,
                        Value = variable.Value
                    });
                }
                else
                {
                    stored.Value = variable.Value;
                }
            }
        }

        internal void LoadConditions(long appInstanceId)
        {
            // An id of 0 means there is no app instance, and an unknown id also leaves AppInstance
            // null.
            AppInstance = appInstanceId == 0 ? null : AppInstances.FirstOrDefault(appInstanceId);
            if (AppInstance != null && AppRunner.Document != null)
            {
                // The runner's document replaces the stored one, written as compact JSON.
                AppInstance.Document = AppRunner.Document.ToString(Newtonsoft.Json.Formatting.None);
            }
            // The runner's conditions overlay the stored ones and are also written back to the app
            // instance. Example: stored {a:"1"} with runner {a:"2", b:"3"} gives {a:"2", b:"3"}
            // both here and on the app instance.
            Conditions = AppInstance?.GetConditionTexts() ?? new Dictionary<string, string>();
            foreach (var condition in AppRunner.Conditions)
            {
                Conditions[condition.Key] = condition.Value;
                AppInstance?.SetConditionText(condition.Key, condition.Value);
            }
        }

        internal ActivityInstance CreateActivityInstance(ActivityEntity activity, ActivityState state)
        {
            var activityInstance = new ActivityInstance
            {
                TenantId = TenantId,
                ProcessInstanceId = ProcessInstanceId,
                ProcessGuid = ProcessInstance.ProcessGuid,
                Version = ProcessInstance.Version,
                AppInstanceId = ProcessInstance.AppInstanceId,
                AppName = ProcessInstance.AppName,
                ActivityGuid = activity.ActivityGuid,
                ActivityName = activity.ActivityName,
                ActivityCode = activity.ActivityCode,
                ActivityType = activity.ActivityType,
                ActivityState = state,
                CreatorUserId = AppRunner.UserId,
                CreatorUserName = AppRunner.UserName
            };
            // A completed instance is ended before insertion, so it is saved with the runner
            // recorded as the user who ended it.
            if (state == ActivityState.Completed) CompleteActivityInstance(activityInstance);
            // Inserting here gives the instance its Id, which InsertTransition and the new tasks
            // need.
            ActivityInstances.InsertAndGetId(activityInstance);
            return activityInstance;
        }

        internal void CompleteActivityInstance(ActivityInstance activityInstance)
        {
            activityInstance.End(ActivityState.Completed, AppRunner.UserId, AppRunner.UserName);
        }

        /// <summary>
        /// Both instances must already be inserted, because the transition stores their Ids.
        /// </summary>
        internal void InsertTransition(string transitionGuid, ActivityInstance from, ActivityInstance to)
        {
            TransitionInstances.Insert(new TransitionInstance
            {
                TenantId = TenantId,
                ProcessInstanceId = ProcessInstanceId,
                AppInstanceId = ProcessInstance.AppInstanceId,
                ProcessGuid = ProcessInstance.ProcessGuid,
                TransitionGuid = transitionGuid,
                FromActivityInstanceId = from.Id,
                FromActivityGuid = from.ActivityGuid,
                ToActivityInstanceId = to.Id,
                ToActivityGuid = to.ActivityGuid
            });
        }

        /// <summary>
        /// Gives a new instance of an activity the path that led to its earlier instance, so that
        /// the previous-task lookup finds the same steps behind it.
        /// </summary>
        protected void CopyIncomingTransitions(ActivityInstance earlier, ActivityInstance recreated)
        {
            // Each copy keeps the original flow guid and source instance but points at the
            // recreated instance. The earlier instance's own links stay in place.
            foreach (var transition in TransitionInstances.GetAll().Where(t => t.ToActivityInstanceId == earlier.Id).ToList())
            {
                InsertTransition(transition.TransitionGuid, ActivityInstances.Get(transition.FromActivityInstanceId), recreated);
            }
        }

        /// <summary>
        /// The performers given for the activity on the runner, or null.
        /// </summary>
        protected PerformerList GivenPerformers(string activityGuid)
        {
            // A missing entry, a null list and an empty list all return null, so an empty list
            // falls back to the activity's own performers.
            return AppRunner.NextActivityPerformers != null
                   && AppRunner.NextActivityPerformers.TryGetValue(activityGuid, out var given) && given?.Count > 0
                ? given
                : null;
        }

        /// <summary>
        /// The performers given for the activity on the runner, else the activity's own.
        /// </summary>
        protected virtual PerformerList ResolvePerformers(ActivityEntity activity)
        {
            var given = GivenPerformers(activity.ActivityGuid);
            if (given != null) return given;
            // The builder is resolved for this call only and is disposed when the method returns.
            using var performerBuilder = IocResolver.ResolveAsDisposable<PerformerBuilder>();
            return performerBuilder.Object.CreatePerformerListByPerformerXmlList(activity.Performers);
        }

        /// <summary>
        /// A new instance of a task activity with a ready task for each performer; the runner's
        /// TaskOverdue sets its due time and schedules ActivityOverdueJob for then.
        /// </summary>
        protected ActivityInstance CreateTaskActivityInstance(ActivityEntity activity, PerformerList performers, string sendBackReason = null)
        {
            // A missing performer aborts the operation, and Execute reports it with Exception
            // status.
            if (performers == null || performers.Count == 0)
            {
                throw new WorkflowException($"The activity {activity.ActivityName ?? activity.ActivityGuid} has no performer.");
            }
            var activityInstance = CreateActivityInstance(activity, ActivityState.Running);
            activityInstance.SendBackReason = sendBackReason;
            // Assigned ids and names summarize the whole performer list on the activity instance.
            activityInstance.AssignedToUserIds = PerformerBuilder.GenerateActivityAssignedUserIDs(performers);
            activityInstance.AssignedToUserNames = PerformerBuilder.GenerateActivityAssignedUserNames(performers);
            // One Ready task is made per list entry, so a user listed twice gets two tasks.
            foreach (var performer in performers)
            {
                Tasks.Insert(new TaskEntity
                {
                    TenantId = TenantId,
                    AppName = ProcessInstance.AppName,
                    AppInstanceId = ProcessInstance.AppInstanceId,
                    ProcessGuid = ProcessInstance.ProcessGuid,
                    Version = ProcessInstance.Version,
                    ProcessInstanceId = ProcessInstanceId,
                    ActivityInstanceId = activityInstance.Id,
                    ActivityGuid = activity.ActivityGuid,
                    ActivityName = activity.ActivityName,
                    ActivityCode = activity.ActivityCode,
                    TaskState = TaskState.Ready,
                    AssignedToUserId = performer.UserId,
                    AssignedToUserName = performer.UserName,
                    CreatorUserId = AppRunner.UserId,
                    CreatorUserName = AppRunner.UserName
                });
            }
            if (!string.IsNullOrWhiteSpace(AppRunner.TaskOverdue))
            {
                // The due time and the job delay use the same duration. Example: a two-hour
                // duration at 09:00 gives a due time of 11:00 and a job that runs two hours later.
                var duration = TimeDuration.Parse(AppRunner.TaskOverdue).ToTimeSpan();
                activityInstance.OverdueDateTime = Clock.Now.Add(duration);
                activityInstance.JobTimerStatus = JobTimerStatus.Scheduled;
                using var backgroundJobManager = IocResolver.ResolveAsDisposable<IBackgroundJobManager>();
                backgroundJobManager.Object.Enqueue<ActivityOverdueJob, ActivityOverdueJobArgs>(new ActivityOverdueJobArgs
                {
                    TenantId = TenantId,
                    ActivityInstanceId = activityInstance.Id,
                    AppInstanceId = ProcessInstance.AppInstanceId
                }, delay: duration);
            }
            // Relies on a current unit of work; Execute always provides one on both of its paths.
            UnitOfWorkManager.Current.SaveChanges();
            return activityInstance;
        }

        /// <summary>
        /// Follows the flows that leave the activity under the current conditions.
        /// </summary>
        internal void ContinueFrom(ActivityEntity from, ActivityInstance fromInstance)
        {
            // Every selected flow is followed in turn, and each one may recurse further before the
            // next starts.
            foreach (var transition in ProcessModel.SelectTransitions(from, Conditions))
            {
                Arrive(transition, from, fromInstance);
            }
        }

        private void Arrive(TransitionEntity transition, ActivityEntity from, ActivityInstance fromInstance)
        {
            // A flow whose target is missing from the model stops the operation with a definition
            // error.
            var to = ProcessModel.GetActivity(transition.ToActivityGuid)
                ?? throw new XmlDefinitionException($"Flow {transition.TransitionGuid} leads to the unknown node {transition.ToActivityGuid}.");
            switch (to.ActivityType)
            {
                // A task waits for its performers, so this branch stops here.
                case ActivityType.Task:
                    var taskInstance = CreateTaskActivityInstance(to, ResolvePerformers(to));
                    InsertTransition(transition.TransitionGuid, fromInstance, taskInstance);
                    break;
                // A service node has already completed, so the flow continues from it at once.
                case ActivityType.ServiceNode:
                    var serviceResult = new ServiceNodeMediator(this, IocResolver)
                        .CompleteAutomaticlly(ProcessInstance, transition.TransitionGuid, from, fromInstance, to, AppRunner);
                    ContinueFrom(to, serviceResult.ActivityInstance);
                    break;
                // A gateway continues only when it passes; a waiting branch stops here.
                case ActivityType.GatewayNode:
                    var gatewayResult = new GatewayNodeMediator(this, to)
                        .CompleteAutomaticlly(ProcessInstance, transition.TransitionGuid, from, fromInstance, AppRunner);
                    if (gatewayResult.CanContinue) ContinueFrom(to, gatewayResult.ActivityInstance);
                    break;
                // The subprocess container stays Running while its inner flow runs from the inner
                // start node. The inner start is created completed and gets no transition from the
                // container.
                case ActivityType.SubProcess:
                    var subProcessInstance = CreateActivityInstance(to, ActivityState.Running);
                    InsertTransition(transition.TransitionGuid, fromInstance, subProcessInstance);
                    var innerStart = ProcessModel.GetStartActivity(to.ActivityGuid);
                    var innerStartInstance = CreateActivityInstance(innerStart, ActivityState.Completed);
                    ContinueFrom(innerStart, innerStartInstance);
                    break;
                // The end node's instance is created completed and linked before the end is
                // handled.
                case ActivityType.EndNode:
                    var endInstance = CreateActivityInstance(to, ActivityState.Completed);
                    InsertTransition(transition.TransitionGuid, fromInstance, endInstance);
                    // An inner end completes the newest Running instance of its subprocess and
                    // continues after it; First throws when there is none. A top-level end
                    // completes the process instance.
                    if (to.ParentGuid != null)
                    {
                        var parent = ProcessModel.GetActivity(to.ParentGuid);
                        var parentInstance = ActivityInstances.GetAll()
                            .Where(a => a.ProcessInstanceId == ProcessInstanceId && a.ActivityGuid == parent.ActivityGuid && a.ActivityState == ActivityState.Running)
                            .OrderByDescending(a => a.Id).First();
                        CompleteActivityInstance(parentInstance);
                        ContinueFrom(parent, parentInstance);
                    }
                    else
                    {
                        CompleteProcessInstance();
                    }
                    break;
                // Start nodes and any unlisted kind cannot be the target of a flow.
                default:
                    throw new XmlDefinitionException($"The node {to.ActivityGuid} cannot be reached by a flow.");
            }
        }

        protected void CompleteProcessInstance()
        {
            ProcessInstance.End(ProcessState.Completed, AppRunner.UserId, AppRunner.UserName);
        }

        /// <summary>
        /// Moves open activity instances and their ready tasks of this process instance to the
        /// given states.
        /// </summary>
        protected void CloseActivityInstances(IEnumerable<ActivityInstance> activityInstances, ActivityState activityState, TaskState taskState)
        {
            // The set is fixed with ToList before instances are ended. Each one is then moved to
            // the given state together with its Ready tasks.
            foreach (var activityInstance in activityInstances.ToList())
            {
                activityInstance.End(activityState, AppRunner.UserId, AppRunner.UserName);
                CloseTasks(activityInstance.Id, taskState, null);
            }
        }

        protected void CloseTasks(long activityInstanceId, TaskState taskState, long? exceptTaskId)
        {
            // Only Ready tasks change. exceptTaskId keeps one task open, and null closes them all.
            foreach (var task in Tasks.GetAll().Where(t => t.ActivityInstanceId == activityInstanceId && t.TaskState == TaskState.Ready && t.Id != exceptTaskId).ToList())
            {
                task.End(taskState, AppRunner.UserId, AppRunner.UserName);
            }
        }

        internal IList<ActivityInstance> OpenActivityInstances()
        {
            // Saving first makes instances created earlier in this operation visible to the query.
            // The open states are those listed by ActivityInstanceManager.
            UnitOfWorkManager.Current.SaveChanges();
            return ActivityInstances.GetAll()
                .Where(a => a.ProcessInstanceId == ProcessInstanceId && ActivityInstanceManager.OpenStates.Contains(a.ActivityState))
                .ToList();
        }

        /// <summary>
        /// The activity instance that sent the given one back, or null when it was not made by a
        /// send back.
        /// </summary>
        internal ActivityInstance GetSendBackSender(long activityInstanceId)
        {
            // The sender is picked among the instances with a transition into this one: the newest
            // that is in SendBack state.
            var fromIds = TransitionInstances.GetAll().Where(t => t.ToActivityInstanceId == activityInstanceId).Select(t => t.FromActivityInstanceId).ToList();
            return ActivityInstances.GetAll()
                .Where(a => fromIds.Contains(a.Id) && a.ActivityState == ActivityState.SendBack)
                .OrderByDescending(a => a.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// The task activity instances that came before the given one, walking back through
        /// gateways; whether a gateway was crossed is reported.
        /// </summary>
        internal static IList<ActivityInstance> GetPreviousTaskInstances(
            IRepository<TransitionInstance, long> transitionInstances,
            IRepository<ActivityInstance, long> activityInstances,
            ActivityInstance current,
            out bool hasGatewayPassed)
        {
            // Breadth-first walk backward over transition instances. The visited set stops an id
            // from being expanded twice when paths loop or meet.
            hasGatewayPassed = false;
            var previous = new List<ActivityInstance>();
            var pending = new Queue<long>(new[] { current.Id });
            var visited = new HashSet<long>();
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                // Example: Task A to gateway G to current. Current yields G, which is walked
                // through and sets the flag; G then yields A, so the result is [A] and
                // hasGatewayPassed is true.
                if (!visited.Add(id)) continue;
                var fromIds = transitionInstances.GetAll().Where(t => t.ToActivityInstanceId == id).Select(t => t.FromActivityInstanceId).ToList();
                foreach (var from in activityInstances.GetAll().Where(a => fromIds.Contains(a.Id)).OrderByDescending(a => a.Id).ToList())
                {
                    if (from.ActivityState == ActivityState.SendBack)
                    {
                        // The activity that sent this one back is not a step before it.
                        continue;
                    }
                    // A task ends the walk on its path. A start node ends it without adding
                    // anything. Any other kind, such as a gateway, service node or subprocess, is
                    // walked through, but only a gateway sets the flag.
                    if (from.ActivityType == ActivityType.Task)
                    {
                        previous.Add(from);
                    }
                    else if (from.ActivityType != ActivityType.StartNode)
                    {
                        hasGatewayPassed |= from.ActivityType == ActivityType.GatewayNode;
                        pending.Enqueue(from.Id);
                    }
                }
            }
            return previous;
        }
    }
}
