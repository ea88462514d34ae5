/*
 * Declares the workflow engine's operations as one interface: looking up, storing, versioning and
 * validating process definitions, starting and moving process instances (run, withdraw, send back,
 * reverse, jump, suspend, terminate), and querying instances, tasks and performers. Many
 * operations come as both a synchronous and an asynchronous form, or as overloads that take either
 * a WfAppRunner or a task id. A final group returns IWorkflowService itself, so set-up calls for
 * the runner, app, process, next steps, conditions and variables can be chained. The parameterless
 * StartAsync, RunAsync, WithdrawAsync and similar members receive nothing in the call itself.
 */
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Service
{
    /// <summary>
    /// The workflow engine's operations; WorkflowService implements them.
    /// </summary>
    public interface IWorkflowService
    {
        /// <summary>
        /// The version is optional and defaults to null, as it also does for the lookups by name
        /// and by code. The returned Process carries the XmlContent that DatabaseXPDLStorage.Read
        /// parses.
        /// </summary>
        Process GetProcessByVersion(string processGuid, string version = null);

        /// <summary>
        /// Takes a single next performer as an id and a name, where the two overloads below take a
        /// whole PerformerList instead.
        /// </summary>
        Task<WfExecutedResult> StartTaskAsync(App app, string startActivityGuid, long? currentUserId, string currentUsername,
            long nextPerformerId, string nextPerformerName, string Document, IDictionary<string, string> conditions);

        Task<WfExecutedResult> StartTaskWithPerformersAsync(App app, string startActivityGuid, long? currentUserId, string currentUsername,
            PerformerList performerList, string Document, IDictionary<string, string> conditions);

        /// <summary>
        /// Unlike the overload above, this one adds a nullable tenant id and requires the current
        /// user id, which is a plain long here rather than long?.
        /// </summary>
        Task<WfExecutedResult> StartTaskWithPerformersAsync(App app, string startActivityGuid, int? currentTenantId, long currentUserId,
            string currentUsername, PerformerList performerList, string Document, IDictionary<string, string> conditions);

        Process GetProcessByName(string processName, string version = null);

        Process GetProcessByCode(string processCode, string version = null);

        Process GetProcessUsing(string processGuid);

        Process GetProcess(string processGuid);

        Process GetProcessById(long processId);

        /// <summary>
        /// ProcessFile itself has no id property, so the id given here serves only as the lookup
        /// key.
        /// </summary>
        ProcessFile GetProcessFileById(long Id);

        IList<Process> GetProcessList();

        IList<Process> GetProcessListSimple();

        ProcessFile GetProcessFile(string processGuid, string version);

        /// <summary>
        /// Saving a single definition is asynchronous and takes a ProcessDto, while saving a pool
        /// is synchronous and takes a ProcessFilePool holding a list of ProcessFile items.
        /// </summary>
        Task SaveProcessFile(ProcessDto entity);

        void SaveProcessFilePool(ProcessFilePool entity);

        /// <summary>
        /// InsertProcess and CreateProcessVersion take a Process, while CreateProcess and
        /// ImportProcess take a ProcessDto; all four return a long.
        /// </summary>
        long InsertProcess(Process entity);

        long CreateProcess(ProcessDto entity);

        long CreateProcessVersion(Process entity);

        void UpdateProcess(Process entity);

        /// <summary>
        /// Names the process guid, the version it starts from and the new version it goes to.
        /// </summary>
        void UpgradeProcess(string processGuid, string version, string newVersion);

        /// <summary>
        /// This overload names one version; the overload below takes only the guid.
        /// </summary>
        void DeleteProcess(string processGuid, string version);

        void DeleteProcess(string processGuid);

        bool DeleteInstanceInt(string processGuid, string version);

        long ImportProcess(ProcessDto entity);

        /// <summary>
        /// ProcessValidateEntity holds nothing but XmlContent and the result only an Errors list,
        /// so validation works on raw XML rather than on a stored process.
        /// </summary>
        ProcessValidateResult ValidateProcess(ProcessValidateEntity entity);

        /// <summary>
        /// The version is optional. MemoryCachedHelper keys its cached definitions as guid@version.
        /// </summary>
        void ResetCache(string processGuid, string version = null);

        ActivityEntity GetFirstActivity(string processGuid, string version);

        /// <summary>
        /// ProcessModel draws the same split: its GetTaskActivityList keeps top-level tasks only,
        /// while GetAllTaskActivityList also includes tasks nested in sub-processes.
        /// </summary>
        IList<ActivityEntity> GetTaskActivityList(string processGuid, string version);

        IList<ActivityEntity> GetTaskActivityList(long processId);

        IList<ActivityEntity> GetAllTaskActivityList(string processGuid, string version);

        /// <summary>
        /// The overloads differ in their result: one ActivityEntity, a list of NodeView for a given
        /// activity and conditions, or one NodeView for a runner or a task id.
        /// </summary>
        ActivityEntity GetNextActivity(string processGuid, string version, string activityGuid);

        IList<NodeView> GetNextActivity(string processGuid, string version, string activityGuid, IDictionary<string, string> condition);

        NodeView GetNextActivity(WfAppRunner runner, IDictionary<string, string> condition = null);

        NodeView GetNextActivity(long taskId, IDictionary<string, string> condition = null);

        IList<NodeView> GetNextActivityTree(WfAppRunner runner, IDictionary<string, string> condition = null);

        Task<IList<NodeView>> GetNextActivityTreeAsync(WfAppRunner runner, IDictionary<string, string> condition);

        IList<NodeView> GetNextActivityTree(long taskId, IDictionary<string, string> condition = null);

        /// <summary>
        /// The only tree overload that takes a tenant id, and it is given a TaskEntity rather than
        /// a task id.
        /// </summary>
        IList<NodeView> GetNextActivityTree(int? tenantId, TaskEntity task, IDictionary<string, string> condition = null);

        Task<IList<NodeView>> GetNextActivityTreeAsync(long taskId, IDictionary<string, string> condition = null);

        IList<NodeView> GetNextActivityOrganizationUnitUserTree(WfAppRunner runner, IDictionary<string, string> condition = null);

        /// <summary>
        /// Unlike its synchronous form, this asynchronous overload takes no runner, only the
        /// conditions.
        /// </summary>
        Task<IList<NodeView>> GetNextActivityOrganizationUnitUserTreeAsync(IDictionary<string, string> condition = null);

        NextStepInfo GetNextStepInfo(WfAppRunner runner, IDictionary<string, string> condition = null);

        Task<NextStepInfo> GetNextStepInfoAsync(WfAppRunner runner, IDictionary<string, string> condition = null);

        IList<NodeView> GetFirstActivityRoleUserTree(WfAppRunner runner, IDictionary<string, string> condition = null);

        Task<IList<NodeView>> GetFirstActivityRoleUserTreeAsync(WfAppRunner runner, IDictionary<string, string> condition = null);

        IList<NodeImage> GetActivityInstanceCompleted(long taskId);

        IList<NodeImage> GetActivityInstanceCompleted(WfAppRunner runner);

        /// <summary>
        /// The query carries an app instance id and a process guid.
        /// </summary>
        IList<TransitionImage> GetTransitionInstanceList(TransitionInstanceQuery query);

        ActivityEntity GetActivityEntity(string processGuid, string version, string activityGuid);

        IList<PerformerXml> GetActivityPerformers(string processGuid, string version, string activityGuid);

        IList<NodeView> GetPreviousActivityTree(WfAppRunner runner);

        Task<IList<NodeView>> GetPreviousActivityTreeAsync(WfAppRunner runner);

        PreviousStepInfo GetPreviousStepInfo(WfAppRunner runner);

        Task<PreviousStepInfo> GetPreviousStepInfoAsync(WfAppRunner runner);

        WfExecutedResult StartOld();

        Task<WfExecutedResult> StartAsync();

        Task<WfExecutedResult> StartProcessAsync(WfAppRunner runner);

        Task<WfExecutedResult> StartProcessByMessageAsync(WfAppRunner runner);

        WfExecutedResult RunOld();

        Task<WfExecutedResult> ReRunForcing();

        Task<WfExecutedResult> RunAsync();

        Task<WfExecutedResult> RunProcessAsync(WfAppRunner runner);

        Task<WfExecutedResult> WithdrawAsync();

        Task<WfExecutedResult> WithdrawProcessAsync(WfAppRunner runner);

        /// <summary>
        /// Here the reason is required; SendBackProcessAsync makes it optional with a default of
        /// null, and SetSendbackReason sets it as a chained call.
        /// </summary>
        Task<WfExecutedResult> SendBackAsync(string Reason);

        Task<WfExecutedResult> SendBackProcessAsync(WfAppRunner runner, string reason = null);

        WfExecutedResult Reverse();

        WfExecutedResult ReverseProcess(WfAppRunner runner);

        Task<WfExecutedResult> ReverseProcessAsync(WfAppRunner runner);

        /// <summary>
        /// JumpOption defaults to Normal in all three jump members.
        /// </summary>
        WfExecutedResult Jump(JumpOption jumpOption = JumpOption.Normal);

        WfExecutedResult JumpProcess(WfAppRunner runner, JumpOption jumpOption = JumpOption.Normal);

        Task<WfExecutedResult> JumpProcessAsync(WfAppRunner runner, JumpOption jumpOption = JumpOption.Normal);

        /// <summary>
        /// Resume takes a process instance id. The two suspend overloads differ: one takes a task
        /// id with a runner, the other a process instance id with a bare user id and name.
        /// </summary>
        Task<bool> ResumeProcess(long ProcessInstanceId, WfAppRunner runner);

        Task<bool> SuspendProcess(long taskId, WfAppRunner runner);

        Task<bool> SuspendProcess(long processInstanceId, long userId, string userName);

        /// <summary>
        /// Cancel, discard and terminate all return bool synchronously; only terminate also has an
        /// asynchronous form.
        /// </summary>
        bool CancelProcess(WfAppRunner runner);

        bool DiscardProcess(WfAppRunner runner);

        bool TerminateProcess(WfAppRunner terminator);

        Task<bool> TerminateProcessAsync(WfAppRunner terminator);

        bool SetTaskRead(WfAppRunner runner);

        /// <summary>
        /// Pairs with GetTaskListEMailUnSent below, which lists tasks not yet marked this way.
        /// </summary>
        bool SetTaskEMailSent(long taskId);

        TaskViewDto GetFirstRunningTask(long activityInstanceId);

        IList<TaskViewDto> GetTaskListEMailUnSent();

        ProcessInstance GetProcessInstance(long processInstanceId);

        IList<ProcessInstance> GetProcessInstances(long appInstanceId);

        ProcessInstance GetProcessInstanceByActivity(long activityInstanceId);

        ProcessInstance GetRunningProcessInstance(WfAppRunner runner);

        int GetProcessInstanceCount(string processGuid, string version);

        /// <summary>
        /// Returns the user type from the authorization module, fully qualified.
        /// </summary>
        Bpm.Authorization.Users.User GetProcessInitiator(long processInstanceId);

        ActivityInstance GetActivityInstance(long activityInstanceId);

        IList<ActivityInstance> GetActivityInstances(long processInstanceId);

        IList<ActivityInstance> GetTargetActivityInstanceList(long fromActivityInstanceId);

        IList<Performer> GetTaskPerformers(WfAppRunner runner);

        bool IsLastTask(long taskId);

        /// <summary>
        /// The parameter cancalOriginalTask defaults to true. TaskEntrustedEntity holds the task
        /// id, the current runner and the user the task is entrusted to.
        /// </summary>
        bool EntrustTask(TaskEntrustedEntity entrusted, bool cancalOriginalTask = true);

        /// <summary>
        /// Each TaskReplacedEntity holds only a user id and name; the task itself is named by
        /// taskId.
        /// </summary>
        Task<bool> ReplaceTask(long taskId, List<TaskReplacedEntity> replaced, WfAppRunner runner);

        /// <summary>
        /// The overdue time is an absolute DateTime. ProcessOverdueJobArgs carries a process
        /// instance id of the same kind.
        /// </summary>
        bool SetProcessOverdue(long processInstanceId, DateTime overdueDateTime, WfAppRunner runner);

        /// <summary>
        /// These take the ids that ProcessOverdueJobArgs.ProcessInstanceId and
        /// ActivityOverdueJobArgs.ActivityInstanceId carry.
        /// </summary>
        void SetProcessJobTimerCompleted(long processInstanceId);

        void SetActivityJobTimerCompleted(long activityInstanceId);

        ActivityInstance GetRunningNode(WfAppRunner runner);

        bool IsMineTask(ActivityInstance entity, long userId);

        IList<ActivityInstance> GetRunningActivityInstance(long AppInstanceId, string ProcessGuid);

        void UpdateProcessInstance(ProcessInstance entity);

        IList<PerformerXml> GetPerformersByProcess(string processGuid, string version);

        IList<PerformerXml> GetPerformerUserListByProcess(string processGuid, string version);

        /// <summary>
        /// NodeView.Performers is filled from ActivityEntity.Performers by ProcessModel.ToNodeView;
        /// CreatePerformerList starts from PerformerXml items directly.
        /// </summary>
        PerformerList GetPerformerList(NodeView nextNode);

        PerformerList CreatePerformerList(IList<PerformerXml> performers);

        /// <summary>
        /// From here on, every member returns IWorkflowService, so the calls can be chained. The
        /// third CreateRunner overload adds a nullable tenant id.
        /// </summary>
        IWorkflowService CreateRunner(WfAppRunner runner);

        IWorkflowService CreateRunner(long userId, string userName);

        IWorkflowService CreateRunner(int? tenantId, long userId, string userName);

        IWorkflowService CreateSender(long userId, string userName);

        IWorkflowService UseApp(long appInstanceId, string appName, string appCode);

        IWorkflowService UseNoApp();

        IWorkflowService UseDocument(string document);

        /// <summary>
        /// A process is chosen either by guid and version or by code alone.
        /// </summary>
        IWorkflowService UseProcess(string processGuid, string version);

        IWorkflowService SetSendbackReason(string Reason);

        IWorkflowService UseProcess(string processCode);

        IWorkflowService UseParentProcess(long parentProcessInstanceId, string parentProcessGuid);

        IWorkflowService NextStepInt_DONTUSE(PerformerList performerList);

        IWorkflowService NextStepInt_DONTUSE(long userId, string userName);

        /// <summary>
        /// Assigns performers either for several activities at once, through a dictionary keyed by
        /// a string, or for one activity guid with its list.
        /// </summary>
        IWorkflowService NextStep(IDictionary<string, PerformerList> nextActivityPerformers);

        IWorkflowService SetTaskOverdue(string expression);

        IWorkflowService NextStep(string activityGuid, PerformerList performerList);

        IWorkflowService PrevStepInt();

        /// <summary>
        /// IfCondition and SetVariable each accept either a whole dictionary or a single name and
        /// value.
        /// </summary>
        IWorkflowService IfCondition(IDictionary<string, string> variables);

        IWorkflowService IfCondition(string name, string value);

        IWorkflowService OnTask(long taskId);

        IWorkflowService OnTask(long taskId, string taskCode);

        IWorkflowService SetVariable(string name, string value);

        IWorkflowService SetVariable(IDictionary<string, string> variables);

        /// <summary>
        /// The handler gets a DelegateContext and an IDelegateService and returns bool.
        /// </summary>
        IWorkflowService Subscribe(EventFireType eventType, Func<DelegateContext, IDelegateService, bool> func);
    }
}
