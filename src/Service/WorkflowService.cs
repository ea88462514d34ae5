/*
 * Drives a workflow engine for the application. It covers process definition lookup and upkeep,
 * queries that build a process model and read its next or previous steps, and execution of start,
 * run, withdraw, send-back, reverse and jump on process instances. Definition and instance work is
 * handed to the injected managers, while step queries build a model through ProcessModelFactory
 * from a process GUID and version. Execution works on one mutable WfAppRunner held in a field:
 * fluent methods such as CreateRunner, UseApp, UseProcess, IfCondition, OnTask and NextStep fill
 * it and return this, and the operation methods read it. Each operation builds a runtime instance
 * from that runner, registers a pair of events, executes, and waits on an AutoResetEvent until the
 * completing event hands over the result.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.Runtime.Session;
using Abp.Threading;
using Abp.Timing;
using Abp.UI;
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Event;
using Bpm.Workflow.Engine.Core.Parser;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Core.Runtime;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Storage;
using Bpm.Workflow.Engine.Utility;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Bpm.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bpm.Workflow.Engine.Service
{
    /// <summary>
    /// 工作流服务
    /// </summary>
    public class WorkflowService : DomainService, IWorkflowService
    {
        /// <summary>
        /// 流程管理器
        /// </summary>
        private ProcessManager _processManager { get; set; }

        /// <summary>
        /// 流程实例管理器
        /// </summary>
        private readonly ProcessInstanceManager _processInstanceManager;

        /// <summary>
        /// 节点实例管理器
        /// </summary>
        private readonly ActivityInstanceManager _activityInstanceManager;

        /// <summary>
        /// 转移实例管理器
        /// </summary>
        private readonly TransitionInstanceManager _transitionInstanceManager;

        /// <summary>
        /// 待办任务管理器
        /// </summary>
        private readonly TaskManager _taskManager;

        /// <summary>
        /// 用户管理器
        /// </summary>
        private readonly Bpm.Authorization.Users.UserManager _userManager;

        /// <summary>
        /// Handed to ProcessModelFactory, DelegateExecutor and every WfRuntimeManagerFactory call,
        /// and used to resolve a NextStepParser or PreviousStepChecker for a single call, which is
        /// released again when that method returns.
        /// </summary>
        private readonly IIocResolver _iocResolver;

        /// <summary>
        /// Converts the PerformerXml entries of a node into a PerformerList; it is used only by
        /// GetPerformerList and CreatePerformerList.
        /// </summary>
        private readonly PerformerBuilder _performerBuilder;

        /// <summary>
        /// Used only by StartTaskWithPerformersAsync and NotifyToReceiver, to tell next-step
        /// performers about their task and to subscribe the starting user to the app instance.
        /// </summary>
        private readonly IAppNotifier _appNotifier;

        /// <summary>
        /// Injected logger that only ResumeProcess and SuspendProcess write to; the execution
        /// methods log through the inherited Logger of the domain service instead.
        /// </summary>
        private readonly Castle.Core.Logging.ILogger _logger;

        /// <summary>
        /// The one runner shared by the fluent builder methods and the execution methods. It is
        /// created once for each service instance, so values written by one chain remain on it for
        /// the next chain unless something overwrites them. CreateRunner(runner) and the methods
        /// ending in Process replace the whole object, while the other builder methods only change
        /// single properties.
        /// </summary>
        private WfAppRunner _wfAppRunner = new WfAppRunner();

        /// <summary>
        /// Only stores the injected managers and helpers; nothing is loaded here, and _wfAppRunner
        /// keeps the empty runner from its field initializer until a builder call or a Process
        /// method changes it.
        /// </summary>
        public WorkflowService(
            ProcessManager processManager,
            ProcessInstanceManager processInstanceManager,
            TaskManager taskManager,
            TransitionInstanceManager transitionInstanceManager,
            ActivityInstanceManager activityInstanceManager,
            Bpm.Authorization.Users.UserManager userManager,
            PerformerBuilder performerBuilder,
            IAppNotifier appNotifier,
            Castle.Core.Logging.ILogger logger,
            IIocResolver iocResolver
            )
        {
            _processManager = processManager;
            _processInstanceManager = processInstanceManager;
            _activityInstanceManager = activityInstanceManager;
            _transitionInstanceManager = transitionInstanceManager;
            _taskManager = taskManager;
            _iocResolver = iocResolver;
            _userManager = userManager;
            _performerBuilder = performerBuilder;
            _appNotifier = appNotifier;
            _logger = logger;
        }

        #region implementation of IWorkflowService
        /// <summary>
        /// 根据流程GUID和版本号获取流程
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public Process GetProcessByVersion(string processGuid, string version = null)
        {
            // Passes true as the third argument to the manager. A null version leaves the choice
            // of version to GetByVersion, and GetProcess relies on that.
            var entity = _processManager.GetByVersion(processGuid, version, true);
            return entity;
        }
        /// <summary>
        /// 启动流程任务
        /// </summary>
        /// <param name="app">应用实例</param>
        /// <param name="startActivityGuid">流程起始节点Guid</param>
        /// <param name="currentUserId">当前用户Id</param>
        /// <param name="currentUsername"></param>
        /// <param name="nextPerformerId">第一个节点的用户Id</param>
        /// <param name="nextPerformerName">第一个节点的用户名</param>
        /// <param name="Document"></param>
        /// <param name="conditions">路由条件组合表达式</param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<WfExecutedResult> StartTaskAsync(
            App app,
            string startActivityGuid,
            long? currentUserId,
            string currentUsername,
            long nextPerformerId,
            string nextPerformerName,
            string Document,
            IDictionary<string, string> conditions)
        {
            // The application instance ties the app's tenant, id, code, process GUID and version
            // to the submitted document. The id it receives becomes the AppInstanceId on every
            // runner call in this method, and it is used to look up the first task.
            var appInstance = new AppInstance
            {
                TenantId = app.TenantId,
                AppId = app.Id,
                AppCode = app.Code,
                ProcessGuid = app.ProcessGuid,
                ProcessVersion = app.ProcessVersion,
                Document = Document
            };
            var appInstanceId = _taskManager.InsertAppInstanceAndGetId(appInstance);

            // Flushes the insert inside the unit of work before the engine starts, so that queries
            // made during the start in the same unit of work can see the new app instance row.
            CurrentUnitOfWork.SaveChanges();
            //启动流程
            var wfResult = await CreateRunner(currentUserId.Value, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .StartAsync();
            // A failed start aborts the whole call with the engine's message, so no task lookup or
            // run is attempted. Because the exception leaves the [UnitOfWork] method, the unit of
            // work does not complete, and the app instance inserted above is not committed either.
            // currentUserId.Value in the chain above throws InvalidOperationException when no user
            // id is given.
            if (wfResult.Status != WfExecutedStatus.Success)
            {
                throw new UserFriendlyException(wfResult.Message);
            }
            // A second flush, so that GetFirstTask sees the rows the start wrote within this unit
            // of work.
            CurrentUnitOfWork.SaveChanges();
            //下一个步骤。
            var firstTask = _taskManager.GetFirstTask(appInstanceId, startActivityGuid, currentUserId.Value);
            // Next steps are worked out from the first task with the caller's conditions. Only the
            // first entry is used, so when the first task leads to several steps, only one of them
            // receives the performer. With an empty step list nextActivity is null, and reading
            // ActivityGuid below throws.
            var nodeViewList = GetNextActivityTree(firstTask.Id, conditions);
            var nextActivity = nodeViewList.FirstOrDefault();

            var dict = new Dictionary<string, PerformerList>();
            var performerList = new PerformerList();
            // The single next performer is built from the id and name passed in. The name fills
            // both the performer's name and FullName, and the tenant comes from the app, not from
            // the current user.
            var performer = new Performer(nextPerformerId, nextPerformerName)
            {
                FullName = nextPerformerName,
                TenantId = app.TenantId
            };
            performerList.Add(performer);

            // TryAdd on a freshly created dictionary always adds. The dictionary therefore holds
            // exactly one entry, keyed by the GUID of the chosen next step, which NextStep then
            // places on the runner.
            dict.TryAdd(nextActivity.ActivityGuid, performerList);
            // This chain reuses the runner filled by the start call. CreateRunner only overwrites
            // UserId and UserName, and UseApp and UseProcess set the same values again. IfCondition
            // keeps keys already on the runner, so a condition left by an earlier call wins over
            // the one passed in.
            wfResult = await CreateRunner(currentUserId.Value, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .IfCondition(conditions)
                .OnTask(firstTask.Id, firstTask.ActivityCode)
                .NextStep(dict)
                .RunAsync();
            // The result of the run is returned as it is: unlike a failed start, a failed run does
            // not throw here, so callers have to check Status themselves.
            return (wfResult);
        }

        /// <summary>
        /// 启动流程任务
        /// </summary>
        /// <param name="app">应用实例</param>
        /// <param name="startActivityGuid">流程起始节点Guid</param>
        /// <param name="performerList">下一步执行人</param>
        /// <param name="Document">文档</param>
        /// <param name="currentUserId">当前用户Id</param>
        /// <param name="currentUsername"></param>
        /// <param name="conditions">路由条件组合表达式</param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<WfExecutedResult> StartTaskWithPerformersAsync(
            App app,
            string startActivityGuid,
            long? currentUserId,
            string currentUsername,
            PerformerList performerList,
            string Document,
            IDictionary<string, string> conditions)
        {
            // Same sequence as StartTaskAsync: insert the app instance, flush, start, flush, find
            // the first task and run it on. The difference is that the caller supplies the whole
            // PerformerList for the next step, and receivers are notified when the run succeeds.
            var appInstance = new AppInstance
            {
                TenantId = app.TenantId,
                AppId = app.Id,
                AppCode = app.Code,
                ProcessGuid = app.ProcessGuid,
                ProcessVersion = app.ProcessVersion,
                Document = Document
            };
            var appInstanceId = _taskManager.InsertAppInstanceAndGetId(appInstance);

            CurrentUnitOfWork.SaveChanges();
            //启动流程
            var wfResult = await CreateRunner(currentUserId.Value, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .StartAsync();
            if (wfResult.Status != WfExecutedStatus.Success)
            {
                throw new UserFriendlyException(wfResult.Message);
            }
            CurrentUnitOfWork.SaveChanges();

            //下一个步骤。
            var firstTask = _taskManager.GetFirstTask(appInstanceId, startActivityGuid, currentUserId.Value);
            // Uses the task-id overload of GetNextActivityTree, which reloads the task view by its
            // id. As in StartTaskAsync, only the first next step receives performers, and an empty
            // list makes the ActivityGuid read below throw.
            var nodeViewList = GetNextActivityTree(firstTask.Id, conditions);
            var nextActivity = nodeViewList.FirstOrDefault();

            var dict = new Dictionary<string, PerformerList>();
            // The caller's PerformerList instance goes into the dictionary as it is, and the same
            // dictionary is later passed to NotifyToReceiver. The users notified are therefore
            // exactly the performers listed for the run.
            dict.TryAdd(nextActivity.ActivityGuid, performerList);
            wfResult = await CreateRunner(currentUserId.Value, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .IfCondition(conditions)
                .OnTask(firstTask.Id, firstTask.ActivityCode)
                .NextStep(dict)
                .RunAsync();
            //通知
            if (wfResult.Status == WfExecutedStatus.Success)
            {
                // Notification happens only after a successful run. First the performers of the
                // next step are notified, then the starting user is subscribed to task updates for
                // this app instance. NotifyToReceiver can hold this call for about twenty seconds
                // per step while it waits for the task row to appear.
                await NotifyToReceiver(appInstanceId, app.TenantId, currentUsername,dict);
                await _appNotifier.SubscribeTaskPerform(app.TenantId, currentUserId.Value, appInstanceId);
            }
            return (wfResult);
        }

        /// <summary>
        /// 通知由发件人转发后的收件人
        /// </summary>
        /// <param name="appInstanceId">应用实例Id</param>
        /// <param name="currentTenantId">发送时候的租户Id</param>
        /// <param name="currentUsername">发送时候发件人中文名</param>
        /// <param name="nextStepPerformers">发送时所转发后的所有收件人</param>
        /// <returns></returns>
        private async Task NotifyToReceiver(
            long appInstanceId,
            int? currentTenantId,
            string currentUsername,
            Dictionary<string, PerformerList> nextStepPerformers)
        {
            // Each key is an activity GUID and each value holds the performers assigned to it.
            // Every entry gets its own identifier list, its own task lookup and at most one
            // notification.
            foreach (var nextStep in nextStepPerformers)
            {
                var userids = new List<long>();
                // All identifiers use the sender's tenant, not each performer's own TenantId.
                userids.AddRange(nextStep.Value.Select(x => x.UserId));
                var userIdentifiers = new List<UserIdentifier>();
                foreach (var userId in userids)
                {
                    userIdentifiers.Add(new UserIdentifier(currentTenantId, userId));
                }
                // Looks up the task created for this app instance at the activity whose GUID is
                // the key. A task that cannot be found yet is not treated as an error; the branch
                // below polls for it instead.
                var task = await _taskManager.GetTaskByAppInstance(appInstanceId, nextStep.Key);
                if (task != null)
                {
                    //任务已经生成之后（GetTaskByAppInstance有时候任务可能还没有生成），通知出去
                    await _appNotifier.TaskPerformed(currentUsername, task.AppName,
                        task.ActivityName,
                        task.Id, userIdentifiers.ToArray(),null);
                }
                else
                {
                    // The polling budget is 20 attempts, each after a pause of one second. A task
                    // that never appears therefore costs about 20 seconds per step, after which
                    // the loop ends without notifying and without raising an error. Example: two
                    // steps whose tasks never appear keep the caller waiting about 40 seconds and
                    // send nothing.
                    const int maxAttempts = 20;
                    int currentAttempt = 1;
                    while (currentAttempt <= maxAttempts)
                    {
                        //没有查到任务，需要等待一会，sleep一会，再重试
                        Task<int> t = Task.Run(async () =>
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            return 0;
                        });
                        // Waits synchronously on the delay task, so each retry pause holds the
                        // thread that runs this method for the full second.
                        t.Wait();
                        // Repeats the same lookup. When the task is found, the notification is
                        // sent once and break leaves the loop; otherwise the counter goes up until
                        // attempt 20 has been used.
                        task = await _taskManager.GetTaskByAppInstance(appInstanceId, nextStep.Key);
                        if (task != null)
                        {
                            //任务已经生成之后（GetTaskByAppInstance有时候任务可能还没有生成），通知出去
                            await _appNotifier.TaskPerformed(currentUsername, task.AppName,
                                task.ActivityName,
                                task.Id, userIdentifiers.ToArray(),null);
                            break;
                        }

                        currentAttempt++;
                    }
                }
            }
        }

        /// <summary>
        /// 启动流程并执行。传入流程应用实例、步骤、下一步执行人和变量
        /// </summary>
        /// <param name="app"></param>
        /// <param name="startActivityGuid"></param>
        /// <param name="currentTenantId"></param>
        /// <param name="currentUserId"></param>
        /// <param name="currentUsername"></param>
        /// <param name="performerList"></param>
        /// <param name="Document"></param>
        /// <param name="conditions"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<WfExecutedResult> StartTaskWithPerformersAsync(
            App app,
            string startActivityGuid,
            int? currentTenantId,
            long currentUserId,
            string currentUsername,
            PerformerList performerList,
            string Document,
            IDictionary<string, string> conditions)
        {
            // Overload with an explicit tenant. The three-argument CreateRunner writes the tenant
            // onto the runner, and the first task and its view are looked up with that tenant.
            // Unlike the overload above, no notification or subscription is made, and the run
            // result is returned unchecked.
            var appInstance = new AppInstance
            {
                TenantId = app.TenantId,
                AppId = app.Id,
                AppCode = app.Code,
                ProcessGuid = app.ProcessGuid,
                ProcessVersion = app.ProcessVersion,
                Document = Document
            };
            var appInstanceId = _taskManager.InsertAppInstanceAndGetId(appInstance);

            CurrentUnitOfWork.SaveChanges();
            //启动流程
            var wfResult = await CreateRunner(currentTenantId, currentUserId, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .StartAsync();
            if (wfResult.Status != WfExecutedStatus.Success)
            {
                throw new UserFriendlyException(wfResult.Message);
            }
            CurrentUnitOfWork.SaveChanges();

            //下一个步骤。
            var firstTask = _taskManager.GetFirstTask(appInstanceId, startActivityGuid, currentTenantId, currentUserId);
            // This overload of GetNextActivityTree takes the TaskEntity itself: it loads the task
            // view for the given tenant and passes the entity's own Id to the model.
            var nodeViewList = GetNextActivityTree(currentTenantId, firstTask, conditions);
            var nextActivity = nodeViewList.FirstOrDefault();

            var dict = new Dictionary<string, PerformerList>();
            // The performers are assigned to the first next step only, and an empty step list
            // throws at the ActivityGuid read, as in the other start methods.
            dict.TryAdd(nextActivity.ActivityGuid, performerList);
            wfResult = await CreateRunner(currentTenantId, currentUserId, currentUsername)
                .UseApp(appInstanceId, app.Name, app.Code)
                .UseProcess(app.ProcessGuid, app.ProcessVersion)
                .IfCondition(conditions)
                .OnTask(firstTask.Id, firstTask.ActivityCode)
                .NextStep(dict)
                .RunAsync();
            return (wfResult);
        }
        /// <summary>
        /// 根据流程名称和版本号获取流程
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public Process GetProcessByName(string processName, string version = null)
        {
            // Lookup by process name. A null version is passed on, and the manager decides which
            // version to return.
            var entity = _processManager.GetByName(processName, version);
            return entity;
        }

        /// <summary>
        /// 根据流程编码和版本号获取流程
        /// </summary>
        /// <param name="processCode"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public Process GetProcessByCode(string processCode, string version = null)
        {
            // Lookup by process code. As with the name lookup, a null version is left to the
            // manager.
            var entity = _processManager.GetByCode(processCode, version);
            return entity;
        }

        /// <summary>
        /// 获取目前正在使用的流程实体
        /// </summary>
        /// <param name="processGuid"></param>
        /// <returns></returns>
        public Process GetProcessUsing(string processGuid)
        {
            // Returns the version the manager marks as in use for the GUID. GetProcess differs: it
            // passes a null version to GetProcessByVersion.
            var entity = _processManager.GetVersionUsing(processGuid);
            return entity;
        }

        /// <summary>
        ///根据流程GUID获取流程版本实体
        /// </summary>
        /// <param name="processGuid"></param>
        /// <returns></returns>
        public Process GetProcess(string processGuid)
        {
            // Equal to GetProcessByVersion with no version, so the version comes from the
            // manager's GetByVersion.
            return GetProcessByVersion(processGuid, null);
        }

        /// <summary>
        /// 根据流程ID获取流程版本实体
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public Process GetProcessById(long processId)
        {
            var entity = _processManager.GetById(processId);
            return entity;
        }
        /// <summary>
        /// 根据主键获取流程文件
        /// </summary>
        /// <param name="Id">主键</param>
        /// <returns></returns>
        public ProcessFile GetProcessFileById(long Id)
        {
            // Each call creates a new XPDL storage object and passes it to the manager, which
            // reads the process file through it.
            var entity = _processManager.GetProcessFileById(Id, XPDLStorageFactory.CreateXPDLStorage());
            return entity;
        }

        /// <summary>
        /// 获取流程版本列表
        /// </summary>
        /// <returns></returns>
        public IList<Process> GetProcessList()
        {
            // Materializes every process row that the manager's GetAll query yields into a list.
            var query = _processManager.GetAll();
            return query.ToList();
        }

        /// <summary>
        /// 获取流程版本列表，仅包含简单字段
        /// </summary>
        /// <returns></returns>
        public IList<Process> GetProcessListSimple()
        {
            var query = _processManager.GetListSimple();
            return query;
        }

        /// <summary>
        /// 根据流程GUID和版本号获取流程文件
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public ProcessFile GetProcessFile(string processGuid, string version)
        {
            var entity = _processManager.GetProcessFile(processGuid, version);
            return entity;
        }
        /// <summary>
        /// 保存流程文件
        /// </summary>
        /// <param name="entity"></param>
        public async Task SaveProcessFile(ProcessDto entity)
        {
            await _processManager.SaveProcessFile(entity);
        }
        /// <summary>
        /// 保存流程文件池
        /// </summary>
        /// <param name="entity"></param>
        public void SaveProcessFilePool(ProcessFilePool entity)
        {
            _processManager.SaveProcessFilePool(entity);
        }

        /// <summary>
        /// 插入流程实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public long InsertProcess(Process entity)
        {
            var id = _processManager.Insert(entity);
            return id;
        }

        /// <summary>
        /// 创建流程
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public long CreateProcess(ProcessDto entity)
        {
            // This overload hands the manager an XPDL storage along with the DTO. ImportProcess
            // calls the overload without a storage and saves the XML file separately.
            var id = _processManager.CreateProcess(entity, XPDLStorageFactory.CreateXPDLStorage());
            return id;
        }

        /// <summary>
        /// 根据已有流程创建新版本
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [UnitOfWork]
        public long CreateProcessVersion(Process entity)
        {
            var id = 0L;
            // The GUID and current version are taken from the stored row, not from the argument.
            // From entity, only Id and Version are read, and Version becomes the new version's
            // number. The id that Upgrade returns for the new version is the result.
            var original = _processManager.GetById(entity.Id);
            if (entity != null)
            {
                id = _processManager.Upgrade(original.ProcessGuid, original.Version, entity.Version);
            }
            return id;
        }
        
        /// <summary>
        /// 修改流程实体
        /// </summary>
        /// <param name="entity"></param>
        public void UpdateProcess(Process entity)
        {
            _processManager.Update(entity);
        }

        /// <summary>
        /// 通过原版本升级产生新版本
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <param name="newVersion"></param>
        public void UpgradeProcess(string processGuid, string version, string newVersion)
        {
            // Same Upgrade call as in CreateProcessVersion, but here the caller supplies the GUID
            // and both versions, and the returned id is discarded.
            _processManager.Upgrade(processGuid, version, newVersion);
        }

        /// <summary>
        /// 删除流程实体
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        public void DeleteProcess(string processGuid, string version)
        {
            // Removes one version and passes a fresh XPDL storage along. The one-argument overload
            // below removes every version through Delete and passes no storage.
            _processManager.DeleteProcess(processGuid, version, XPDLStorageFactory.CreateXPDLStorage());
        }
        /// <summary>
        /// 删除流程实体，删除指定进程的所有版本
        /// </summary>
        /// <param name="processGuid"></param>
        [UnitOfWork]
        public void DeleteProcess(string processGuid)
        {
            _processManager.Delete(processGuid);
        }

        /// <summary>
        /// 删除数据库内具体实例
        /// </summary>
        /// <param name="processGuid">流程GUID</param>
        /// <param name="version">版本GUID</param>
        /// <returns></returns>
        public bool DeleteInstanceInt(string processGuid, string version)
        {
            // Returns the manager's success flag for deleting instance data of this process GUID
            // and version.
            return _processInstanceManager.Delete(processGuid, version);
        }
        /// <summary>
        /// 导入流程
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public long ImportProcess(ProcessDto entity)
        {
            // Creates the process row first. The id it returns is the method's result, while the
            // XML file is saved separately below.
            var id = _processManager.CreateProcess(entity);

            //保存流程文件
            var processDto = new ProcessDto
            {
                ProcessGuid = entity.ProcessGuid,
                Version = entity.Version,
                StartType = entity.StartType,
                StartExpression = entity.StartExpression,
                EndType = entity.EndType,
                EndExpression = entity.EndExpression,
                XmlContent = entity.XmlContent
            };

            // Only the GUID, version, start and end settings and XmlContent are copied into the
            // DTO given to SaveProcessFile. AsyncHelper.RunSync blocks until the asynchronous save
            // finishes, so the method stays synchronous for its callers.
            AsyncHelper.RunSync(() => _processManager.SaveProcessFile(processDto));

            return id;
        }
        /// <summary>
        /// 验证流程
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public ProcessValidateResult ValidateProcess(ProcessValidateEntity entity)
        {
            // Validation is done entirely by the static ProcessValidator on the given entity;
            // nothing is stored or cached.
            var result = ProcessValidator.Validate(entity);
            return result;
        }


        /// <summary>
        /// 重置流程缓存
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        public void ResetCache(string processGuid, string version = null)
        {
            // With a null version, whichever process GetProcessByVersion returns decides which
            // version gets cached.
            var entity = GetProcessByVersion(processGuid, version);
            // The XML document is read fresh from storage on every call, so the cache ends up
            // holding the stored content.
            var xmlDoc = _processManager.GetProcessXmlDocument(entity.ProcessGuid, entity.Version, XPDLStorageFactory.CreateXPDLStorage());
            // The cache key uses the resolved entity's GUID and version, not the raw arguments. A
            // missing entry is set, and an existing one is replaced through TryUpdate. Example:
            // ResetCache(guid) whose stored process has version "2" refreshes the entry for guid
            // and "2".
            if (MemoryCachedHelper.GetXpdlCache(entity.ProcessGuid, entity.Version) == null)
            {
                MemoryCachedHelper.SetXpdlCache(entity.ProcessGuid, entity.Version, xmlDoc);
            }
            else
            {
                MemoryCachedHelper.TryUpdate(entity.ProcessGuid, entity.Version, xmlDoc);
            }
        }

        /// <summary>
        ///获取流程开始节点
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public ActivityEntity GetFirstActivity(string processGuid, string version)
        {
            // Each model-based query builds a process model from the GUID and version through
            // ProcessModelFactory; this service keeps no model between calls.
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            var activity = model.GetFirstActivity();
            return activity;
        }
        /// <summary>
        /// 获取流程中任务的所有节点
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public IList<ActivityEntity> GetTaskActivityList(string processGuid, string version)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            var activity = model.GetTaskActivityList();
            return activity;
        }

        /// <summary>
        /// 获取流程中任务的所有节点
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public IList<ActivityEntity> GetTaskActivityList(long processId)
        {
            // Resolves the GUID and version from the process id before building the model. An
            // unknown id leaves process null, and the next line throws.
            var process = _processManager.GetById(processId);
            var model = ProcessModelFactory.Create(process.ProcessGuid, process.Version, _iocResolver);
            var activity = model.GetTaskActivityList();
            return activity;
        }

        /// <summary>
        /// 获取流程中所有任务节点（包括子流程节点）
        /// </summary>
        /// <param name="processGuid">流程GUID</param>
        /// <param name="version">版本号</param>
        /// <returns></returns>
        public IList<ActivityEntity> GetAllTaskActivityList(string processGuid, string version)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            // Calls the model's GetAllTaskActivityList rather than the GetTaskActivityList used by
            // the two methods above.
            var activity = model.GetAllTaskActivityList();
            return activity;
        }

        /// <summary>
        /// 根据节点的GUID获取后续节点
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <param name="activityGuid"></param>
        /// <returns></returns>
        public ActivityEntity GetNextActivity(string processGuid, string version, string activityGuid)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            // Returns the model's single next activity for the given activity GUID. No conditions
            // are evaluated.
            var activity = model.GetNextActivity(activityGuid);
            return activity;
        }

        /// <summary>
        /// 根据节点GUID与条件获取后续节点
        /// </summary>
        /// <param name="processGuid"></param>
        /// <param name="version"></param>
        /// <param name="activityGuid"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public IList<NodeView> GetNextActivity(string processGuid, string version, string activityGuid, IDictionary<string, string> condition)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            // No task id is passed, so the tree comes only from the activity definition and the
            // given conditions, and only its StepList is returned.
            var group = model.GetNextActivityTree(activityGuid, null,condition);
            return group.StepList;
        }
        /// <summary>
        /// 根据任务获取后续一个节点
        /// </summary>
        /// <param name="runner">流程操作器</param>
        /// <param name="condition">运行时变量</param>
        /// <returns></returns>
        public NodeView GetNextActivity(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            NodeView rs = null;
            // Returns the first step of the runner's tree, or null when the tree is empty.
            var list = GetNextActivityTree(runner, condition).ToList();
            if (list != null && list.Count > 0)
            {
                rs = list[0];
            }
            return rs;
        }

        /// <summary>
        /// 根据任务ID获取后续一个节点
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="condition">运行时变量</param>
        /// <returns></returns>
        public NodeView GetNextActivity(long taskId, IDictionary<string, string> condition = null)
        {
            NodeView rs = null;
            // Same selection as the runner overload: the first step of the task's tree, or null
            // when there is none.
            var list = GetNextActivityTree(taskId, condition).ToList();
            if (list != null && list.Count > 0)
            {
                rs = list[0];
            }
            return rs;
        }


        /// <summary>
        /// 根据任务获取后续节点，包括多个分支，聚合，节点。传入条件带入条件网关
        /// </summary>
        /// <param name="runner">流程操作器</param>
        /// <param name="condition">运行时变量</param>
        /// <returns></returns>
        public IList<NodeView> GetNextActivityTree(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            // Finds the runner user's own task for the app instance and process GUID. The model is
            // then built from that task's GUID and version, not from the runner's Version.
            var taskView = _taskManager.GetTaskOfMine(runner.AppInstanceId, runner.ProcessGuid, runner.UserId);
            var model = ProcessModelFactory.Create(taskView.ProcessGuid, taskView.Version, _iocResolver);
            var nextSteps = model.GetNextActivityTree(taskView.ActivityGuid, taskView.Id, condition);

            return nextSteps.StepList;
        }
        /// <summary>
        /// 根据任务获取后续节点，包括多个分支，聚合，节点。传入条件带入条件网关
        /// </summary>
        /// <param name="runner"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public async Task<IList<NodeView>> GetNextActivityTreeAsync(WfAppRunner runner, IDictionary<string, string> condition)
        {
            // Runs the synchronous query on a thread-pool thread; there is no separate
            // asynchronous path underneath.
            var result = await Task.Run(() =>
            {
                return GetNextActivityTree(runner, condition);
            });
            return result;

        }

        /// <summary> 任务ID获取后续节点，包括多个分支，聚合，节点
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="condition">条件变量</param>
        /// <returns></returns>
        public IList<NodeView> GetNextActivityTree(long taskId, IDictionary<string, string> condition = null)
        {
            // Loads the task view by id and computes the tree from its activity GUID and task id.
            var taskView = _taskManager.GetTaskView(taskId);
            var model = ProcessModelFactory.Create(taskView.ProcessGuid, taskView.Version, _iocResolver);

            var nextSteps = model.GetNextActivityTree(taskView.ActivityGuid, taskView.Id, condition);
            return nextSteps.StepList;
        }

        /// <summary>
        /// 同步任务获取下一步骤
        /// </summary>
        public IList<NodeView> GetNextActivityTree(int? tenantId, TaskEntity task, IDictionary<string, string> condition = null)
        {
            // The task view is loaded for the given tenant, while the task id given to the model
            // is taken from the entity argument.
            var taskView = _taskManager.GetTaskView(tenantId, task.Id);
            var model = ProcessModelFactory.Create(taskView.ProcessGuid, taskView.Version, _iocResolver);

            var nextSteps = model.GetNextActivityTree(taskView.ActivityGuid, task.Id, condition);
            return nextSteps.StepList;
        }


        /// <summary>
        /// 异步任务获取下一步骤
        /// </summary>
        /// <param name="taskId">任务Id</param>
        /// <param name="condition">运行时参数</param>
        public async Task<IList<NodeView>> GetNextActivityTreeAsync(long taskId, IDictionary<string, string> condition = null)
        {
            // Like the synchronous task-id overload, except that the task view is read
            // asynchronously; the model work itself stays synchronous.
            var taskView = await _taskManager.GetTaskViewAsync(taskId);
            var model = ProcessModelFactory.Create(taskView.ProcessGuid, taskView.Version, _iocResolver);

            var nextSteps = model.GetNextActivityTree(taskView.ActivityGuid, taskView.Id, condition);
            return nextSteps.StepList;
        }
        /// <summary>
        /// 传入运行时模型根据任务获取后续节点，包括多个分支，聚合，节点。传入条件带入条件网关
        /// </summary>
        /// <param name="runner"></param>
        /// <param name="condition">运行时参数</param>
        public IList<NodeView> GetNextActivityOrganizationUnitUserTree(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            // NextStepParser is resolved from the container for this call only and released at the
            // end of the method by the using declaration.
            using var nextStepParser = _iocResolver.ResolveAsDisposable<NextStepParser>();
            var nextSteps = nextStepParser.Object.GetNextActivityOrganizationUnitUserTree(runner, condition);

            return nextSteps.StepList;
        }
        /// <summary>
        /// 异步传入运行时模型根据任务获取后续节点，包括多个分支，聚合，节点。传入条件带入条件网关
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public async Task<IList<NodeView>> GetNextActivityOrganizationUnitUserTreeAsync(IDictionary<string, string> condition = null)
        {
            // Has no runner parameter and reads the shared _wfAppRunner, so a builder chain or
            // CreateRunner(runner) must fill it first. ConfigureAwait(false) lets the continuation
            // resume without the captured context.
            var result = await Task.Run(() =>
             {
                 return GetNextActivityOrganizationUnitUserTree(_wfAppRunner, condition);
             })
                  .ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// 根据运行时模型获取组织架构用户树
        /// 约定： 节点人员带入候选用户表达式
        /// </summary>
        /// <param name="runner">流程模型</param>
        /// <param name="condition">条件</param>
        public NextStepInfo GetNextStepInfo(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            using var nextStepParser = _iocResolver.ResolveAsDisposable<NextStepParser>();
            // Delegates to a NextStepParser resolved for this call and returns its NextStepInfo
            // unchanged.
            return nextStepParser.Object.GetNextStepInfo(runner, condition);
        }

        /// <summary>
        /// 异步根据运行时模型获取角色用户树
        /// </summary>
        /// <param name="runner">流程模型</param>
        /// <param name="condition">条件</param>
        public async Task<NextStepInfo> GetNextStepInfoAsync(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            // Thread-pool wrapper around GetNextStepInfo; the runner and condition are passed
            // through untouched.
            var result = await Task.Run(() =>
            {
                return GetNextStepInfo(runner, condition);
            });
            return result;
        }

        /// <summary>
        /// 根据运行时模型获取角色用户树（开始节点转出的第一个）
        /// 约定： 节点人员以角色形式存储
        /// </summary>
        /// <param name="runner">流程模型</param>
        /// <param name="condition">条件</param>
        public IList<NodeView> GetFirstActivityRoleUserTree(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            // Takes the start activity from the model and computes the tree from it without a task
            // id, so this works before any task of the process exists.
            var model = ProcessModelFactory.Create(runner.ProcessGuid, runner.Version, _iocResolver);
            var activity = model.GetFirstActivity();
            var nextSteps = model.GetNextActivityTree(activity.ActivityGuid, null, condition);

            foreach (var node in nextSteps.StepList)
            {
                // The Id values of each node's performers are used as role ids, and the users
                // found are written into node.Users. The returned nodes are the same objects,
                // filled in place. The runner's user id and the node's ReceiverType are passed so
                // that the user manager can select the users.
                var roleIds = node.Performers.Select(x => x.Id).ToArray();
                node.Users = _userManager.GetUserListByReceiverType(roleIds, runner.UserId, node.ReceiverType);
            }

            return nextSteps.StepList;
        }

        /// <summary>
        /// 异步根据运行时模型获取角色用户树（开始节点转出的第一个）
        /// </summary>
        /// <param name="runner">流程模型</param>
        /// <param name="condition">条件</param>
        public async Task<IList<NodeView>> GetFirstActivityRoleUserTreeAsync(WfAppRunner runner, IDictionary<string, string> condition = null)
        {
            var result = await Task.Run(() =>
            {
                // Thread-pool wrapper around GetFirstActivityRoleUserTree.
                return GetFirstActivityRoleUserTree(runner, condition);
            });
            return result;
        }

        /// <summary>
        /// 根据任务ID获取节点历史信息
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public IList<NodeImage> GetActivityInstanceCompleted(long taskId)
        {
            IList<NodeImage> nodeImages = new List<NodeImage>();
            // Only the task's AppInstanceId and ProcessGuid are used, so the list covers completed
            // activity instances of the whole app instance, not only this task. Each one is
            // reduced to its Id and ActivityName.
            var taskView = _taskManager.GetTaskView(taskId);
            var list = _activityInstanceManager.GetActivityInstanceListCompleted(taskView.AppInstanceId, taskView.ProcessGuid);
            foreach (var activity in list)
            {
                nodeImages.Add(
                    new NodeImage
                    {
                        Id = activity.Id,
                        ActivityName = activity.ActivityName
                    });
            }
            return nodeImages;
        }
        /// <summary>
        /// 根据运行实例获取节点历史信息
        /// </summary>
        /// <param name="runner">运行实例</param>
        public IList<NodeImage> GetActivityInstanceCompleted(WfAppRunner runner)
        {
            IList<NodeImage> nodeImages = new List<NodeImage>();
            // Same projection as the task-id overload, keyed directly by the runner's app instance
            // id and process GUID.
            var list = _activityInstanceManager.GetActivityInstanceListCompleted(runner.AppInstanceId, runner.ProcessGuid);
            foreach (var activity in list)
            {
                nodeImages.Add(
                    new NodeImage
                    {
                        Id = activity.Id,
                        ActivityName = activity.ActivityName
                    });
            }
            return nodeImages;
        }

        /// <summary>
        /// 根据查询条件获取转移历史信息
        /// </summary>
        /// <param name="query">查询条件</param>
        public IList<TransitionImage> GetTransitionInstanceList(TransitionInstanceQuery query)
        {
            IList<TransitionImage> transitionImages = new List<TransitionImage>();
            // Only AppInstanceId and ProcessGuid of the query are used, and each transition
            // instance is reduced to its Id and TransitionGuid.
            var list = _transitionInstanceManager.GetTransitionInstanceList(query.AppInstanceId, query.ProcessGuid).ToList();
            foreach (var transition in list)
            {
                transitionImages.Add(
                    new TransitionImage
                    {
                        Id = transition.Id,
                        TransitionGuid = transition.TransitionGuid
                    });
            }
            return transitionImages;
        }

        /// <summary>
        /// 根据流程GUID、版本号、节点GUID获取节点
        /// </summary>
        /// <param name="processGuid">流程GUID</param>
        /// <param name="version">版本号</param>
        /// <param name="activityGuid">节点GUID</param>
        public ActivityEntity GetActivityEntity(string processGuid, string version, string activityGuid)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            // Builds the model for the GUID and version and returns the activity definition with
            // the given GUID as the model resolves it.
            return model.GetActivity(activityGuid);
        }

        /// <summary>
        /// 根据流程GUID、版本号、节点GUID获取候选人列表
        /// </summary>
        /// <param name="processGuid">流程GUID</param>
        /// <param name="version">版本号</param>
        /// <param name="activityGuid">节点GUID</param>
        public IList<PerformerXml> GetActivityPerformers(string processGuid, string version, string activityGuid)
        {
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            // Returns the performer definitions stored on the activity in the process model, not
            // users resolved from them.
            return model.GetActivityPerformers(activityGuid);
        }

        /// <summary>
        /// 根据运行实例获取回退节点
        /// </summary>
        /// <param name="runner">运行实例</param>
        public IList<NodeView> GetPreviousActivityTree(WfAppRunner runner)
        {
            // A PreviousStepChecker is resolved for this call. Its gateway flag is discarded here;
            // GetPreviousStepInfo returns it alongside the node list.
            using var previousStepParser = _iocResolver.ResolveAsDisposable<PreviousStepChecker>();

            var previousActivityRoleUserTree = previousStepParser.Object.GetPreviousActivityTree(runner, out var _);
            return previousActivityRoleUserTree;
        }
        /// <summary>
        /// 异步根据运行实例获取回退节点
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<IList<NodeView>> GetPreviousActivityTreeAsync(WfAppRunner runner)
        {
            // Thread-pool wrapper around GetPreviousActivityTree.
            var result = await Task.Run(() =>
            {
                return GetPreviousActivityTree(runner);
            });
            return result;
        }

        /// <summary>
        /// 根据运行实例获取回退节点和是否有Gateway跳过
        /// </summary>
        /// <param name="runner">运行实例</param>
        public PreviousStepInfo GetPreviousStepInfo(WfAppRunner runner)
        {
            using var previousStepParser = _iocResolver.ResolveAsDisposable<PreviousStepChecker>();

            var hasGatewayPassed = false;
            // The out flag reports whether the way back passes a gateway. It is packed together
            // with the node list into a single PreviousStepInfo.
            var previousActivityRoleUserTree = previousStepParser.Object.GetPreviousActivityTree(runner, out hasGatewayPassed);
            var previousStepInfo = new PreviousStepInfo
            {
                PreviousActivityRoleUserTree = previousActivityRoleUserTree,
                HasGatewayPassed = hasGatewayPassed
            };
            return previousStepInfo;
        }

        /// <summary>
        /// 异步根据运行实例获取回退节点和是否有Gateway跳过
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<PreviousStepInfo> GetPreviousStepInfoAsync(WfAppRunner runner)
        {
            // Thread-pool wrapper around GetPreviousStepInfo.
            var result = await Task.Run(() =>
            {
                return GetPreviousStepInfo(runner);
            });
            return result;
        }

        /// <summary>
        /// 执行流程
        /// 这个方法返回一个WfExecutedResult对象，其中包含了流程执行的结果。
        /// 在这个方法中，通过AutoResetEvent来等待流程执行完毕后再返回执行结果。
        /// 如果流程执行失败，会将失败原因写入WfExecutedResult对象的Message属性中。
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public WfExecutedResult StartOld()
        {
            // Reads the shared runner, which must be filled before the call; the factory below
            // builds the startup runtime from it.
            var runner = _wfAppRunner;
            //启动流程实例
            var startedResult = WfExecutedResult.Default();

            // The wait handle links the engine's event to this method: the started handler sets
            // it, and the method waits until then. There is no timeout, so the call returns only
            // after the started event fires, after an early return, or after an exception.
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            // The starting handler passes startedResult.ProcessInstanceIDStarted, as it stands
            // when the event fires, to the runner's ProcessStarting subscribers. At that point
            // startedResult still holds what the factory call left in it.
            EventHandler<WfEventArgs> onProcessStarting = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessStarting, runner.DelegateEventList, startedResult.ProcessInstanceIDStarted);
            };
            // The started handler replaces startedResult with the engine's result, calls the
            // ProcessStarted subscribers only when that result is Success, and only then releases
            // the wait.
            EventHandler<WfEventArgs> onProcessStarted = (sender, args) =>
            {
                startedResult = args.WfExecutedResult;
                //事件DealwithProcessStarted
                if (startedResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessStarted, runner.DelegateEventList, startedResult.ProcessInstanceIDStarted);
                }
                waitHandler.Set();
            };
            try
            {
                // The factory may write into startedResult through ref. A PerformerIsNull status
                // returns that result at once without executing, though the finally block still
                // runs.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceStartup(runner, _iocResolver, ref startedResult);
                if (startedResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return startedResult;
                }
                // Handlers are attached after the runtime instance exists and before Execute, so
                // both events of this start reach them.
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessStarting, onProcessStarted);

                runtimeInstance.Execute();

                // Blocks the calling thread until the started handler signals.
                waitHandler.WaitOne();
            }
            catch (Exception ex)
            {
                // Any exception becomes an Exception status. Its message joins the localized
                // start-error text and the inner exception's message, or the outer message when
                // there is no inner one. The exception is logged and not rethrown.
                startedResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessStartError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                startedResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.startprocess.error") + ":" + exceptionMessageProcessStartError;

                base.Logger.Error(WfDefine.WfProcessStartError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessStarting, onProcessStarted);
                // Handlers are removed on every exit path, before the wait handle is disposed.
                waitHandler.Dispose();
            }

            return startedResult;
        }

        /// <summary>
        /// 异步方法
        /// 执行流程
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<WfExecutedResult> StartAsync()
        {
            // Same flow as StartOld; only the final wait is done differently.
            var runner = _wfAppRunner;
            //启动流程实例
            var startedResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onProcessStarting = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessStarting, runner.DelegateEventList, startedResult.ProcessInstanceIDStarted);
            };
            EventHandler<WfEventArgs> onProcessStarted = (sender, args) =>
            {
                startedResult = args.WfExecutedResult;
                //事件DealwithProcessStarted
                if (startedResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessStarted, runner.DelegateEventList, startedResult.ProcessInstanceIDStarted);
                }
                waitHandler.Set();
            };
            try
            {
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceStartup(runner, _iocResolver, ref startedResult);
                if (startedResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return startedResult;
                }
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessStarting, onProcessStarted);

                runtimeInstance.Execute();

                // WaitOne runs on a thread-pool thread, which frees the calling thread while the
                // engine completes. One pool thread stays blocked until the started event fires.
                await Task.Run(waitHandler.WaitOne);
            }
            catch (Exception ex)
            {
                startedResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessStartError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                startedResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.startprocess.error") + ":" + exceptionMessageProcessStartError;

                base.Logger.Error(WfDefine.WfProcessStartError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessStarting, onProcessStarted);
                waitHandler.Dispose();
            }

            return startedResult;
        }

        /// <summary>
        /// 执行流程，传入流程操作器
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> StartProcessAsync(WfAppRunner runner)
        {
            // Replaces the shared runner with the argument before starting, so values from earlier
            // builder calls do not carry over.
            _wfAppRunner = runner;
            var result = await StartAsync();
            return result;
        }

        /// <summary>
        /// 执行流程，传入流程操作器--根据消息主题获取执行那个流程流程
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> StartProcessByMessageAsync(WfAppRunner runner)
        {
            _wfAppRunner = runner;

            // Finds the process registered for the runner's message topic and tenant, then writes
            // its GUID, code and version onto the runner before starting it.
            var entity = _processManager.GetByMessage(runner.MessageTopic, runner.TenantId);
            _wfAppRunner.ProcessGuid = entity.ProcessGuid;
            _wfAppRunner.ProcessCode = entity.ProcessCode;
            _wfAppRunner.Version = entity.Version;

            // StartProcessAsync assigns the same runner object to the field again and starts it.
            var result = await StartProcessAsync(runner);
            return result;
        }

        /// <summary>
        /// 执行流程
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public WfExecutedResult RunOld()
        {
            // Runs the current task of the shared runner. The builder methods, such as UseApp,
            // OnTask and NextStep, fill the app instance, task and next-step performers on it
            // before this call.
            var runner = _wfAppRunner;
            //启动流程实例
            var runAppResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            // The running handler reads ProcessInstanceId from runtimeInstance through the
            // closure. This works because the handler is attached only after the factory has
            // assigned runtimeInstance.
            EventHandler<WfEventArgs> onTaskRunning = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunning, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            // The completed handler swaps in the engine's result, calls TaskRunned subscribers
            // only on Success, and then signals the wait.
            EventHandler<WfEventArgs> onTaskRunned = (sender, args) =>
            {
                runAppResult = args.WfExecutedResult;
                if (runAppResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunned, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                // The factory may set runAppResult through ref. A PerformerIsNull status returns
                // before any handler is attached or Execute is called.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceAppRunning(runner, _iocResolver, ref runAppResult);
                if (runAppResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return runAppResult;
                }
                //注册事件
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);

                runtimeInstance.Execute();

                // Blocks the calling thread with no timeout until the completed handler signals.
                waitHandler.WaitOne();
            }
            catch (Exception ex)
            {
                // Failures become an Exception status with the localized run-error text plus the
                // inner exception's message when there is one. They are logged through the
                // inherited Logger and not rethrown.
                runAppResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessRunError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                runAppResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.runprocess.error") + ":" + exceptionMessageProcessRunError;

                base.Logger.Error(WfDefine.WfProcessRunError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);
                waitHandler.Dispose();
            }

            return runAppResult;
        }

        /// <summary>
        /// 强制允许重复运行
        /// </summary>
        /// <returns></returns>
        public async Task<WfExecutedResult> ReRunForcing()
        {
            // Same flow as RunAsync, but the runtime instance comes from
            // CreateRuntimeInstanceAppRunningForcing, and the method carries no [UnitOfWork]
            // attribute.
            var runner = _wfAppRunner;
            var runAppResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onTaskRunning = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunning, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            EventHandler<WfEventArgs> onTaskRunned = (sender, args) =>
            {
                runAppResult = args.WfExecutedResult;
                if (runAppResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunned, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceAppRunningForcing(runner, _iocResolver, ref runAppResult);
                if (runAppResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return runAppResult;
                }
                //注册事件
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);

                runtimeInstance.Execute();
                // Waits on a pool thread until the completed handler signals.
                await Task.Run(waitHandler.WaitOne);
            }
            catch (Exception ex)
            {
                runAppResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessRunError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                runAppResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.runprocess.error") + ":" + exceptionMessageProcessRunError;

                base.Logger.Error(WfDefine.WfProcessRunError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);
                waitHandler.Dispose();
            }
            return runAppResult;
        }

        /// <summary>
        /// 异步方法
        /// 执行流程
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<WfExecutedResult> RunAsync()
        {
            // Asynchronous form of RunOld. Building, registering and executing are identical; only
            // the final wait moves to a pool thread.
            var runner = _wfAppRunner;
            var runAppResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onTaskRunning = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunning, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            EventHandler<WfEventArgs> onTaskRunned = (sender, args) =>
            {
                runAppResult = args.WfExecutedResult;
                if (runAppResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.TaskRunned, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceAppRunning(runner, _iocResolver, ref runAppResult);
                if (runAppResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return runAppResult;
                }
                //注册事件
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);

                runtimeInstance.Execute();

                // Blocks a pool thread rather than the caller until the completed handler signals.
                await Task.Run(waitHandler.WaitOne);
            }
            catch (Exception ex)
            {
                runAppResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessRunError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                runAppResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.runprocess.error") + ":" + exceptionMessageProcessRunError;

                base.Logger.Error(WfDefine.WfProcessRunError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onTaskRunning, onTaskRunned);
                waitHandler.Dispose();
            }

            return runAppResult;
        }

        /// <summary>
        /// 执行流程，传入流程操作器
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> RunProcessAsync(WfAppRunner runner)
        {
            // Replaces the shared runner with the argument, then runs it through RunAsync.
            _wfAppRunner = runner;
            var result = await RunAsync();
            return result;
        }

        /// <summary>
        /// 撤回流程
        /// </summary>
        public async Task<WfExecutedResult> WithdrawAsync()
        {
            // Withdraws through the same create, register, execute and wait flow. The withdraw
            // runtime instance is built from the shared runner.
            var runner = _wfAppRunner;
            var withdrawedResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onProcessWithdrawing = (sender, args) =>
            {
                // Withdraw subscribers get the process instance id from
                // runtimeInstance.BackwardContext.ProcessInstance, not from ProcessInstanceId as
                // in the run methods.
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessWithdrawing, runner.DelegateEventList, runtimeInstance.BackwardContext.ProcessInstance.Id);
            };
            EventHandler<WfEventArgs> onProcessWithdrawed = (sender, args) =>
            {
                withdrawedResult = args.WfExecutedResult;
                if (withdrawedResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessWithdrawed, runner.DelegateEventList, runtimeInstance.BackwardContext.ProcessInstance.Id);
                }
                waitHandler.Set();
            };
            try
            {
                // The factory may set withdrawedResult through ref. A PerformerIsNull status ends
                // the call before Execute.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceWithdraw(runner, _iocResolver, ref withdrawedResult);
                if (withdrawedResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return withdrawedResult;
                }
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessWithdrawing, onProcessWithdrawed);

                runtimeInstance.Execute();
                await Task.Run(waitHandler.WaitOne);
            }
            catch (Exception ex)
            {
                // Failures are reported with the localized withdraw-error text and the inner or
                // outer exception message, and are logged.
                withdrawedResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessWithdrawError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                withdrawedResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.withdrawprocess.error") + ":" + exceptionMessageProcessWithdrawError;

                base.Logger.Error(WfDefine.WfProcessWithdrawError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessWithdrawing, onProcessWithdrawed);
                waitHandler.Dispose();
            }

            return withdrawedResult;
        }
        /// <summary>
        /// 执行流程，传入流程操作器
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> WithdrawProcessAsync(WfAppRunner runner)
        {
            // Replaces the shared runner, then withdraws through WithdrawAsync.
            _wfAppRunner = runner;
            var result = await WithdrawAsync();
            return result;
        }

        /// <summary>
        /// 回退流程
        /// </summary>
        /// <param name="Reason">回退原因</param>
        public async Task<WfExecutedResult> SendBackAsync(string Reason)
        {
            var runner = _wfAppRunner;
            // Writes the reason onto the runner before the runtime is built, overwriting any
            // reason set through SetSendbackReason. Called through SendBackProcessAsync without a
            // reason, this stores null.
            runner.SendBackReason = Reason;
            var sendbackResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onProcessSendbacking = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessSendbacking, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            EventHandler<WfEventArgs> onProcessSendbacked = (sender, args) =>
            {
                sendbackResult = args.WfExecutedResult;
                if (sendbackResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessSendbacked, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                // The send-back runtime instance is built from the runner with the reason already
                // set. A PerformerIsNull status returns before execution.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceSendBack(runner, _iocResolver, ref sendbackResult);
                if (sendbackResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return sendbackResult;
                }
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessSendbacking, onProcessSendbacked);

                runtimeInstance.Execute();
                await Task.Run(waitHandler.WaitOne);
            }
            catch (Exception ex)
            {
                // Failures are reported with the localized send-back error text and the exception
                // message, and are logged.
                sendbackResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessSendbackError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                sendbackResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.sendbackprocess.error") + ":" + exceptionMessageProcessSendbackError;

                base.Logger.Error(WfDefine.WfProcessSendbackError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessSendbacking, onProcessSendbacked);
                waitHandler.Dispose();
            }
            return sendbackResult;
        }
        /// <summary>
        /// 回退流程
        /// </summary>
        /// <param name="runner"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> SendBackProcessAsync(WfAppRunner runner, string reason = null)
        {
            // Replaces the shared runner, then sends back with the given reason, which defaults to
            // null.
            _wfAppRunner = runner;
            var result = await SendBackAsync(reason);
            return result;
        }

        /// <summary>
        /// 逆向流程
        /// </summary>
        public WfExecutedResult Reverse()
        {
            // Synchronous: the calling thread blocks on WaitOne until the reversed event fires.
            var runner = _wfAppRunner;
            var reversedResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onProcessReversing = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessReversing, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            EventHandler<WfEventArgs> onProcessReversed = (sender, args) =>
            {
                reversedResult = args.WfExecutedResult;
                if (reversedResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessReversed, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                // The reverse runtime instance is built from the runner. A PerformerIsNull status
                // returns without executing.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceReverse(runner, _iocResolver, ref reversedResult);
                if (reversedResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return reversedResult;
                }

                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessReversing, onProcessReversed);

                runtimeInstance.Execute();

                waitHandler.WaitOne();
            }
            catch (Exception ex)
            {
                reversedResult.Status = WfExecutedStatus.Exception;
                var exceptionMessageProcessReverseError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                reversedResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.reverseprocess.error") + ":" + exceptionMessageProcessReverseError;

                base.Logger.Error(WfDefine.WfProcessReverseError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessReversing, onProcessReversed);
                waitHandler.Dispose();
            }
            return reversedResult;
        }

        /// <summary>
        /// 逆向流程，传入流程操作器
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public WfExecutedResult ReverseProcess(WfAppRunner runner)
        {
            // Replaces the shared runner, then reverses synchronously.
            _wfAppRunner = runner;
            var result = Reverse();
            return result;
        }

        /// <summary>
        /// 逆向流程，传入流程操作器
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public async Task<WfExecutedResult> ReverseProcessAsync(WfAppRunner runner)
        {
            // ReverseProcess runs on a pool thread, so the shared runner is also assigned from
            // that thread before the reverse starts.
            var result = await Task.Run(() =>
            {
                return ReverseProcess(runner);
            });
            return result;
        }

        /// <summary>
        /// 跳转所有
        /// </summary>
        /// <param name="jumpOption">跳转选项</param>
        public WfExecutedResult Jump(JumpOption jumpOption = JumpOption.Normal)
        {
            // Jumps using the shared runner. Its next-step performers are first rebuilt according
            // to jumpOption.
            var runner = _wfAppRunner;
            var jumpResult = WfExecutedResult.Default();
            var waitHandler = new AutoResetEvent(false);
            WfRuntimeManager runtimeInstance = null;
            EventHandler<WfEventArgs> onProcessJumping = (sender, args) =>
            {
                DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessJumping, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
            };
            EventHandler<WfEventArgs> onProcessJumped = (sender, args) =>
            {
                jumpResult = args.WfExecutedResult;
                if (jumpResult.Status == WfExecutedStatus.Success)
                {
                    DelegateExecutor.InvokeExternalDelegate(_iocResolver, EventFireType.ProcessJumped, runner.DelegateEventList, runtimeInstance.ProcessInstanceId);
                }
                waitHandler.Set();
            };
            try
            {
                //跳转
                runner.NextActivityPerformers = FillNextActivityPerforms(runner, jumpOption);
                // At this point runner.NextActivityPerformers has been replaced by
                // FillNextActivityPerforms, and the jump runtime instance is built from the runner
                // with those performers.
                runtimeInstance = WfRuntimeManagerFactory.CreateRuntimeInstanceJump(runner, _iocResolver, ref jumpResult);
                if (jumpResult.Status == WfExecutedStatus.PerformerIsNull)
                {
                    return jumpResult;
                }

                //注册事件
                WfRuntimeManagerFactory.RegisterEvent(runtimeInstance, onProcessJumping, onProcessJumped);
                // Handlers are attached just before Execute, and the calling thread then blocks
                // until the jumped handler signals.
                runtimeInstance.Execute();
                waitHandler.WaitOne();
            }
            catch (Exception ex)
            {
                // On failure the result carries the Exception status, ExceptionType
                // "Jump_OtherError", plus the localized message and the cause.
                jumpResult.Status = WfExecutedStatus.Exception;
                jumpResult.ExceptionType = "Jump_OtherError";
                var exceptionContent = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                jumpResult.Message = LocalizationHelper.GetSource("Bpm").GetString("workflowservice.jumpprocess.error") + ":" + exceptionContent;

                base.Logger.Error(WfDefine.WfProcessJumpError, ex);
            }
            finally
            {
                //取消注册事件
                WfRuntimeManagerFactory.UnregisterEvent(runtimeInstance, onProcessJumping, onProcessJumped);
                waitHandler.Dispose();
            }

            return jumpResult;
        }

        /// <summary>
        /// 跳转所有
        /// </summary>
        /// <param name="runner">运行时</param>
        /// <param name="jumpOption">跳转选项</param>
        public WfExecutedResult JumpProcess(WfAppRunner runner, JumpOption jumpOption = JumpOption.Normal)
        {
            // Replaces the shared runner, then performs the jump synchronously.
            _wfAppRunner = runner;
            var result = Jump(jumpOption);
            return result;
        }

        /// <summary>
        /// 异步跳转
        /// </summary>
        /// <param name="runner">运行时</param>
        /// <param name="jumpOption">跳转选项</param>
        public async Task<WfExecutedResult> JumpProcessAsync(WfAppRunner runner, JumpOption jumpOption = JumpOption.Normal)
        {
            // JumpProcess runs on a pool thread, including its assignment of the shared runner.
            var result = await Task.Run(() =>
            {
                return JumpProcess(runner, jumpOption);
            });
            return result;
        }

        /// <summary>
        /// 填充跳转后的候选人
        /// </summary>
        private IDictionary<string, PerformerList> FillNextActivityPerforms(WfAppRunner runner, JumpOption jumpOption)
        {
            // Starts as null, and null is what gets returned for any option other than Normal,
            // Begin and End.
            IDictionary<string, PerformerList> nextActivityPerformers = null;
            // The model is built for every option, even Normal, which does not read it.
            var model = ProcessModelFactory.Create(runner.ProcessGuid, runner.Version, _iocResolver);

            if (jumpOption == JumpOption.Normal)
            {
                // Normal keeps the performers already on the runner and returns that same
                // dictionary reference.
                nextActivityPerformers = runner.NextActivityPerformers;
            }
            else if (jumpOption == JumpOption.Begin)
            {
                // Begin targets the start activity. Its performer is the creator of the latest
                // activity instance of that activity in this app instance; CreatorUserId.Value
                // requires that creator id to be set.
                var firstActivity = model.GetFirstActivity();
                //第一步执行人为当前用户
                var activityInstance = _activityInstanceManager.GetActivityInstanceLatest(runner.AppInstanceId, runner.ProcessGuid, firstActivity.ActivityGuid);
                nextActivityPerformers = new Dictionary<string, PerformerList>();
                var performer = new Performer(activityInstance.CreatorUserId.Value, activityInstance.CreatorUserName);
                var performerList = new PerformerList
                {
                    performer
                };
                nextActivityPerformers.Add(firstActivity.ActivityGuid, performerList);
            }
            else if (jumpOption == JumpOption.End)
            {
                // End targets the end activity, with the current runner user as its only
                // performer.
                var endActivity = model.GetEndActivity();
                nextActivityPerformers = new Dictionary<string, PerformerList>();
                var performer = new Performer(runner.UserId, runner.UserName);
                var performerList = new PerformerList
                {
                    performer
                };

                nextActivityPerformers.Add(endActivity.ActivityGuid, performerList);
            }

            return nextActivityPerformers;
        }
        /// <summary>
        /// 异步恢复进程
        /// </summary>
        /// <param name="ProcessInstanceId">进程实例ID</param>
        /// <param name="runner">唤醒运行时</param>
        public async Task<bool> ResumeProcess(long ProcessInstanceId, WfAppRunner runner)
        {
            // Returns true unless ResumeAsync throws. An exception is logged by its message only
            // and turned into false.
            bool result = true;
            try
            {
                await _processInstanceManager.ResumeAsync(ProcessInstanceId, runner);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured while trying to resume process:" + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 异步暂停进程
        /// </summary>
        /// <param name="taskId">任务实例ID</param>
        /// <param name="runner">暂停运行时</param>
        public async Task<bool> SuspendProcess(long taskId, WfAppRunner runner)
        {
            bool result = true;
            try
            {
                // The task is loaded only for its ProcessInstanceId. An exception from the lookup
                // or from the suspend is logged and gives false.
                var taskentity = await _taskManager.GetTaskAsync(taskId);
                await _processInstanceManager.SuspendAsync(taskentity.ProcessInstanceId, runner);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured while trying to suspend process:" + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 异步暂停（挂起）进程
        /// </summary>
        /// <param name="processInstanceId">进程实例ID</param>
        /// <param name="userId">用户Id</param>
        /// <param name="userName">用户姓名</param>
        public async Task<bool> SuspendProcess(long processInstanceId, long userId, string userName)
        {
            bool result = true;
            try
            {
                // A minimal runner carries only the user id and name to SuspendAsync. Any
                // exception gives false after being logged.
                var runner = new WfAppRunner
                {
                    UserId = userId,
                    UserName = userName
                };
                await _processInstanceManager.SuspendAsync(processInstanceId, runner);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured while trying to suspend process:" + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 取消流程
        /// </summary>
        /// <param name="runner">运行时</param>
        public bool CancelProcess(WfAppRunner runner)
        {
            // The result is the manager's flag for cancelling the runner's process instance.
            var isCanceled = _processInstanceManager.Cancel(runner);
            return isCanceled;
        }

        /// <summary>
        /// 丢弃流程
        /// </summary>
        /// <param name="runner">传入运行时参数</param>
        /// <returns></returns>
        public bool DiscardProcess(WfAppRunner runner)
        {
            // The result is the manager's flag for discarding the runner's process instance.
            var discard = _processInstanceManager.Discard(runner);
            return discard;
        }

        /// <summary>
        /// 终止流程
        /// </summary>
        /// <param name="terminator">终止人</param>
        public bool TerminateProcess(WfAppRunner terminator)
        {
            // The result is the manager's flag for terminating with the given runner.
            var isTerminated = _processInstanceManager.Terminate(terminator);
            return isTerminated;
        }

        /// <summary>
        /// 异步终止流程
        /// </summary>
        /// <param name="terminator">终止人</param>
        public async Task<bool> TerminateProcessAsync(WfAppRunner terminator)
        {
            // Asynchronous counterpart of TerminateProcess through the manager's TerminateAsync.
            return await _processInstanceManager.TerminateAsync(terminator);
        }

        /// <summary>
        /// 设置任务已读
        /// </summary>
        /// <param name="runner">工作流参数</param>
        public bool SetTaskRead(WfAppRunner runner)
        {
            // Returns true once SetTaskRead completes. Any exception is rethrown unchanged, so the
            // method either returns true or throws.
            var isRead = false;
            try
            {
                _taskManager.SetTaskRead(runner);
                isRead = true;
            }
            catch (Exception)
            {
                throw;
            }
            return isRead;
        }

        /// <summary>
        /// 设置任务邮件已发
        /// </summary>
        /// <param name="taskId"></param>
        public bool SetTaskEMailSent(long taskId)
        {
            // Same pattern as SetTaskRead: true after the manager call, otherwise the exception
            // propagates.
            var isSent = false;
            try
            {
                _taskManager.SetTaskEMailSent(taskId);
                isSent = true;
            }
            catch (Exception)
            {
                throw;
            }
            return isSent;

        }

        /// <summary>
        /// 根据活动实例Id获取一个待办任务
        /// </summary>
        /// <param name="activityInstanceId">活动实例Id</param>
        public TaskViewDto GetFirstRunningTask(long activityInstanceId)
        {
            // Returns the manager's running task view for the activity instance.
            var taskView = _taskManager.GetFirstRunningTask(activityInstanceId);
            return taskView;
        }

        /// <summary>
        /// 获取待办任务发送邮件情况
        /// </summary>
        public IList<TaskViewDto> GetTaskListEMailUnSent()
        {
            // Returns the task views the manager lists as still waiting for their email.
            var query = _taskManager.GetTaskListEMailUnSent();
            return query;
        }

        /// <summary>
        /// 获取流程实例
        /// </summary>
        /// <param name="processInstanceId">流程实例Id</param>
        public ProcessInstance GetProcessInstance(long processInstanceId)
        {
            var entity = _processInstanceManager.GetById(processInstanceId);
            return entity;
        }

        /// <summary>
        /// 获取流程实例
        /// </summary>
        /// <param name="appInstanceId">应用实例Id</param>
        public IList<ProcessInstance> GetProcessInstances(long appInstanceId)
        {
            // Materializes the process instances the manager returns for the app instance.
            var entity = _processInstanceManager.GetProcessInstance(appInstanceId).ToList();
            return entity;
        }

        /// <summary>
        /// 获取流程实例
        /// </summary>
        /// <param name="activityInstanceId">节点实例实例Id</param>
        public ProcessInstance GetProcessInstanceByActivity(long activityInstanceId)
        {
            var entity = _processInstanceManager.GetByActivity(activityInstanceId);
            return entity;
        }

        /// <summary>
        /// 获取正在运行的流程实例
        /// </summary>
        /// <param name="runner">工作流参数</param>
        public ProcessInstance GetRunningProcessInstance(WfAppRunner runner)
        {
            // Uses only the runner's AppInstanceId and ProcessGuid to find the running instance.
            return _processInstanceManager.GetRunningProcessInstance(runner.AppInstanceId, runner.ProcessGuid);
        }


        /// <summary>
        /// 获取流程实例数
        /// </summary>
        /// <param name="processGuid">流程Guid</param>
        /// <param name="version">版本</param>
        public int GetProcessInstanceCount(string processGuid, string version)
        {
            return _processInstanceManager.GetProcessInstanceCount(processGuid, version);
        }

        /// <summary>
        /// 获取流程发起人
        /// </summary>
        /// <param name="processInstanceId">流程实例Id</param>
        public Bpm.Authorization.Users.User GetProcessInitiator(long processInstanceId)
        {
            // Returns the user that the manager records as having started the process instance.
            var user = _processInstanceManager.GetProcessInitiator(processInstanceId);
            return user;
        }

        /// <summary>
        /// 获取节点实例
        /// </summary>
        /// <param name="activityInstanceId">节点实例Id</param>
        public ActivityInstance GetActivityInstance(long activityInstanceId)
        {
            var entity = _activityInstanceManager.GetById(activityInstanceId);
            return entity;
        }
        /// <summary>
        /// 获取节点实例列表
        /// </summary>
        /// <param name="processInstanceId">节点实例Id</param>
        /// <returns></returns>
        public IList<ActivityInstance> GetActivityInstances(long processInstanceId)
        {
            var list = _activityInstanceManager.GetActivityInstances(processInstanceId);
            return list;
        }

        /// <summary>
        /// 获取转移指向的节点实例（多个）
        /// </summary>
        /// <param name="fromActivityInstanceId">转移当前实例Id</param>
        /// <returns></returns>
        public IList<ActivityInstance> GetTargetActivityInstanceList(long fromActivityInstanceId)
        {
            // Returns the activity instances reached by transitions leaving the given activity
            // instance; there can be several.
            var list = _transitionInstanceManager.GetTargetActivityInstanceList(fromActivityInstanceId);
            return list;
        }

        /// <summary>
        /// 获取下一步执行人列表
        /// </summary>
        /// <param name="runner"></param>
        /// <returns></returns>
        public IList<Performer> GetTaskPerformers(WfAppRunner runner)
        {
            // Collects one Performer per assigned user of every ready task of the runner's app.
            // Users assigned to several tasks appear once for each task, with no duplicates
            // removed.
            var list = _taskManager.GetReadyTaskOfApp(runner).ToList();
            Performer performer;
            IList<Performer> performers = new List<Performer>();
            foreach (var task in list)
            {
                var userIds = task.AssignedUserId;
                var userNames = task.AssignedUserName;
                // Ids and names are paired by index, and the loop follows the id array, so each
                // name array must be at least as long. Example: ids [5, 7] with names ["A", "B"]
                // give performers (5, "A") and (7, "B").
                for (var i = 0; i < userIds.Length; i++)
                {
                    performer = new Performer(userIds[i], userNames[i]);
                    performers.Add(performer);
                }
            }
            return performers;
        }

        /// <summary>
        /// 判断任务是否处于最后一步
        /// </summary>
        /// <param name="taskId">任务Id</param>
        public bool IsLastTask(long taskId)
        {
            // Returns the manager's verdict on whether the task is at the last step.
            var isLast = _taskManager.IsLastTask(taskId);
            return isLast;
        }

        /// <summary>
        /// 任务委托
        /// </summary>
        /// <param name="entrusted">委托实体</param>
        /// <param name="cancalOriginalTask">是否取消原任务</param>
        /// <returns></returns>
        public bool EntrustTask(TaskEntrustedEntity entrusted, bool cancalOriginalTask = true)
        {
            // cancalOriginalTask defaults to true and is passed to the manager as it is.
            var isSetted = _taskManager.Entrust(entrusted, cancalOriginalTask);
            return isSetted;
        }

        /// <summary>
        /// 任务代办
        /// </summary>
        /// <param name="taskId">Task Id</param>
        /// <param name="replaced">代办用户</param>
        /// <param name="runner">代办人</param>
        public async Task<bool> ReplaceTask(long taskId, List<TaskReplacedEntity> replaced, WfAppRunner runner)
        {
            // The task is loaded only for its ActivityInstanceId; the replacement then works on
            // that activity instance with the given users and runner.
            var task = _taskManager.GetTask(taskId);
            var isReplaced = await _taskManager.Replace(task.ActivityInstanceId, replaced, runner);
            return isReplaced;
        }

        /// <summary>
        /// 设置流程超时
        /// </summary>
        /// <param name="processInstanceId">流程实例Id</param>
        /// <param name="overdueDateTime">超时时间</param>
        /// <param name="runner">处理人</param>
        public bool SetProcessOverdue(long processInstanceId, DateTime overdueDateTime, WfAppRunner runner)
        {
            // Returns the manager's flag after setting the overdue time on the process instance.
            var isOverdue = _processInstanceManager.SetOverdue(processInstanceId, overdueDateTime, runner);
            return isOverdue;
        }

        /// <summary>
        /// 设置流程超时处理已完成
        /// </summary>
        /// <param name="processInstanceId">流程实例Id</param>
        public void SetProcessJobTimerCompleted(long processInstanceId)
        {
            // Marks the process instance's job timer Completed, stamps the handling time with
            // Clock.Now, which follows the ABP clock provider, and saves the change through
            // Update.
            var entity = _processInstanceManager.GetById(processInstanceId);
            entity.JobTimerStatus = JobTimerStatus.Completed;
            entity.JobTimerTreatedDateTime = Clock.Now;
            _processInstanceManager.Update(entity);
        }

        /// <summary>
        /// 设置节点超时处理已完成
        /// </summary>
        /// <param name="activityInstanceId">活动实例Id</param>
        public void SetActivityJobTimerCompleted(long activityInstanceId)
        {
            // Same as SetProcessJobTimerCompleted, but for an activity instance, and it logs the
            // id and activity name before changing it.
            var entity = _activityInstanceManager.GetById(activityInstanceId);
            Logger.Info("Updateing..... :activityInstanceId:" + activityInstanceId.ToString());
            Logger.Info("Updateing..... :activityInstanceId: activityInstance.ActivityName:" + entity.ActivityName);
            entity.JobTimerStatus = JobTimerStatus.Completed;
            entity.JobTimerTreatedDateTime = Clock.Now;
            _activityInstanceManager.Update(entity);
        }

        /// <summary>
        /// 查找当前节点
        /// 根据应用实例Id和流程Guid
        /// </summary>
        /// <param name="runner">工作流参数</param>
        public ActivityInstance GetRunningNode(WfAppRunner runner)
        {
            // Returns the activity instance the manager considers running for the runner.
            var runningActivityInstance = _activityInstanceManager.GetRunningNode(runner);
            return runningActivityInstance;
        }
        /// <inheritdoc />
        /// <summary>
        /// 判断是否由我处理
        /// </summary>
        /// <param name="entity">当前节点</param>
        /// <param name="userId">用户ID</param>
        public bool IsMineTask(ActivityInstance entity, long userId)
        {
            // A null instance is never the user's task; otherwise the static
            // ActivityInstanceManager.IsMineTask decides.
            if (entity == null) return false;
            var isMine = ActivityInstanceManager.IsMineTask(entity, userId);
            return isMine;
        }
        /// <summary>
        /// 获取运行中的节点实例
        /// </summary>
        /// <param name="AppInstanceId">应用实例ID</param>
        /// <param name="ProcessGuid">流程Guid</param>
        public IList<ActivityInstance> GetRunningActivityInstance(long AppInstanceId, string ProcessGuid)
        {
            // Materializes the running activity instances for the app instance and process GUID.
            var list = _activityInstanceManager.GetRunningActivityInstanceList(AppInstanceId, ProcessGuid).ToList();
            return list;
        }
        /// <summary>
        /// 更新流程实例
        /// </summary>
        /// <param name="entity">流程实例</param>
        public void UpdateProcessInstance(ProcessInstance entity)
        {
            // Passes the instance to the manager's Update unchanged.
            _processInstanceManager.Update(entity);
        }

        /// <summary>
        /// 获取流程候选人
        /// </summary>
        /// <param name="processGuid">流程Guid</param>
        /// <param name="version">版本号</param>
        public IList<PerformerXml> GetPerformersByProcess(string processGuid, string version)
        {
            // Returns the performer definitions the model collects for the whole process.
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            var users = model.GetPerformers();
            return users;
        }

        /// <summary>
        /// 获取流程候选人
        /// </summary>
        /// <param name="processGuid">流程Guid</param>
        /// <param name="version">版本号</param>
        public IList<PerformerXml> GetPerformerUserListByProcess(string processGuid, string version)
        {
            // Same body as GetPerformersByProcess: the model's GetPerformers list for the GUID and
            // version.
            var model = ProcessModelFactory.Create(processGuid, version, _iocResolver);
            var users = model.GetPerformers();
            return users;
        }

        /// <summary>
        /// 获取流程候选人
        /// </summary>
        /// <param name="nextNode"></param>
        public PerformerList GetPerformerList(NodeView nextNode)
        {
            // A null node yields null rather than an empty list.
            if (nextNode == null) return null;
            var list = _performerBuilder.CreatePerformerListByPerformerXmlList(nextNode.Performers);
            return list;
        }

        /// <summary>
        /// Builds a PerformerList from performer definitions through the PerformerBuilder, as
        /// GetPerformerList does, but without needing a node.
        /// </summary>
        public PerformerList CreatePerformerList(IList<PerformerXml> performers)
        {
            var list = _performerBuilder.CreatePerformerListByPerformerXmlList(performers);
            return list;
        }

        /// <summary>
        /// 传入运行时
        /// </summary>
        /// <param name="runner">运行时</param>
        public IWorkflowService CreateRunner(WfAppRunner runner)
        {
            // Replaces the shared runner and returns this service, so the builder calls that
            // follow configure the given runner.
            _wfAppRunner = runner;
            return this;
        }
        /// <summary>
        /// 创建userId和userName
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="userName">用户姓名</param>
        public IWorkflowService CreateRunner(long userId, string userName)
        {
            // Only the user id and name of the existing runner change. Tenant, app, process,
            // conditions, task and performers from earlier calls remain.
            _wfAppRunner.UserId = userId;
            _wfAppRunner.UserName = userName;
            return this;
        }
        /// <summary>
        /// 传入tenantId，userId, userName
        /// </summary>
        /// <param name="tenantId">租户Id</param>
        /// <param name="userId">用户Id</param>
        /// <param name="userName">用户姓名</param>
        public IWorkflowService CreateRunner(int? tenantId, long userId, string userName)
        {
            // Also sets the tenant, which the two-argument overload leaves as it was.
            _wfAppRunner.TenantId = tenantId;
            _wfAppRunner.UserId = userId;
            _wfAppRunner.UserName = userName;
            return this;
        }

        /// <summary>
        /// 创建被代办人
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="userName">用户姓名</param>
        public IWorkflowService CreateSender(long userId, string userName)
        {
            // Records the user being acted for as the runner's sender, separately from the acting
            // user set by CreateRunner.
            _wfAppRunner.SenderUserId = userId;
            _wfAppRunner.SenderUserName = userName;
            return this;
        }

        /// <summary>
        /// 使用应用
        /// </summary>
        /// <param name="appInstanceId">应用实例Id</param>
        /// <param name="appName">应用名称</param>
        /// <param name="appCode">应用代码</param>
        public IWorkflowService UseApp(long appInstanceId, string appName, string appCode)
        {
            _wfAppRunner.AppInstanceId = appInstanceId;
            _wfAppRunner.AppName = appName;
            var appInstanceCode = appInstanceId.ToString();
            // AppInstanceCode is the app code and the instance id joined by one space. Example:
            // code "HR" and id 42 give "HR 42".
            _wfAppRunner.AppInstanceCode = $"{appCode} {appInstanceCode}";
            return this;
        }

        /// <summary>
        /// 不使用应用--即直接启动流程
        /// </summary>
        public IWorkflowService UseNoApp()
        {
            // Marks a run without an app instance: the id is 0 and the app name is the fixed
            // "ServiceProcess". AppInstanceCode is left as it was.
            _wfAppRunner.AppInstanceId = 0;
            _wfAppRunner.AppName = "ServiceProcess";
            return this;
        }

        /// <summary>
        /// 使用应用表单
        /// </summary>
        /// <param name="document">表单内容</param>
        public IWorkflowService UseDocument(string document)
        {
            // The document text is parsed into a JObject. Text that is not a JSON object makes
            // JObject.Parse throw, and nothing on the runner changes.
            _wfAppRunner.Document = JObject.Parse(document);
            return this;
        }

        /// <summary>
        /// 使用应用流程
        /// </summary>
        /// <param name="processGuid">流程的Guid</param>
        /// <param name="version">流程的版本</param>
        public IWorkflowService UseProcess(string processGuid, string version)
        {
            // Sets only the GUID and version; other process fields on the runner, such as
            // ProcessCode, are left as they were.
            _wfAppRunner.ProcessGuid = processGuid;
            _wfAppRunner.Version = version;
            return this;
        }

        /// <summary>
        /// 设置回退原因
        /// </summary>
        /// <param name="Reason">回退原因</param>
        /// <returns></returns>
        public IWorkflowService SetSendbackReason(string Reason)
        {
            // Stores the reason on the runner. SendBackAsync overwrites it with its own argument.
            _wfAppRunner.SendBackReason = Reason;
            return this;
        }

        /// <summary>
        /// 使用应用流程
        /// 约定：不考虑流程有多个版本的情况下，根据流程代码使用流程
        /// </summary>
        /// <param name="processCode">流程Code</param>
        public IWorkflowService UseProcess(string processCode)
        {
            // Looks the process up by code with the default version argument, then sets its GUID
            // and version through the overload above.
            var entity = _processManager.GetByCode(processCode);
            return UseProcess(entity.ProcessGuid, entity.Version);
        }

        /// <summary>
        /// 传入主流程
        /// </summary>
        /// <param name="parentProcessInstanceId">父流程Id</param>
        /// <param name="parentProcessGuid">父流程Guid</param>
        public IWorkflowService UseParentProcess(long parentProcessInstanceId, string parentProcessGuid)
        {
            // Records the parent process instance and GUID on the runner.
            _wfAppRunner.ParentProcessInstanceId = parentProcessInstanceId;
            _wfAppRunner.ParentProcessGuid = parentProcessGuid;
            return this;
        }

        /// <summary>
        /// 设置下一步执行人
        /// DONTUSE
        /// </summary>
        /// <param name="performerList">执行人列表</param>
        public IWorkflowService NextStepInt_DONTUSE(PerformerList performerList)
        {
            //下一个步骤。
            var dict = new Dictionary<string, PerformerList>();
            // TaskId must have been set by OnTask first, because TaskId.Value throws on a runner
            // without one. No conditions are passed to the tree query here.
            var nodeViewList = GetNextActivityTree(_wfAppRunner.TaskId.Value, null);
            foreach (var nextActivity in nodeViewList)
            {
                // Only task activities receive the list, and all of them share the same
                // PerformerList instance. Dictionary.Add throws if a GUID appears twice in the
                // tree.
                if (nextActivity.ActivityType == ActivityType.Task)
                {
                    dict.Add(nextActivity.ActivityGuid, performerList);
                }
            }
            // Replaces any next-step performers set earlier.
            _wfAppRunner.NextActivityPerformers = dict;
            return this;
        }

        /// <summary>
        /// 设置下一步执行人
        /// 约定：下一步执行人只有1个
        /// DONTUSE
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="userName">用户姓名</param>
        public IWorkflowService NextStepInt_DONTUSE(long userId, string userName)
        {
            // Single-performer form. Unlike the overload above, it evaluates the tree with the
            // runner's current Conditions, so conditions affect which steps are found only if they
            // are set before this call.
            var performerList = new PerformerList
            {
                new Performer(userId, userName)
            };
            //下一个步骤。
            var dict = new Dictionary<string, PerformerList>();

            var nodeViewList = GetNextActivityTree(
                _wfAppRunner.TaskId.Value,
                _wfAppRunner.Conditions);
            foreach (var nextActivity in nodeViewList)
            {
                if (nextActivity.ActivityType == ActivityType.Task)
                {
                    dict.Add(nextActivity.ActivityGuid, performerList);
                }
            }
            _wfAppRunner.NextActivityPerformers = dict;
            return this;
        }
        /// <summary>
        /// 设置下一步执行人
        /// </summary>
        /// <param name="nextActivityPerformers">执行人字典</param>
        public IWorkflowService NextStep(IDictionary<string, PerformerList> nextActivityPerformers)
        {
            // A null or empty dictionary is rejected with a localized UserFriendlyException.
            // Otherwise the runner holds the caller's dictionary reference, replacing any previous
            // one.
            if (nextActivityPerformers != null && nextActivityPerformers.Count > 0)
            {
                _wfAppRunner.NextActivityPerformers = nextActivityPerformers;
            }
            else
            {
                throw new UserFriendlyException(LocalizationHelper.GetSource("Bpm").GetString("workflowservice.nextstep.error"));
            }
            return this;
        }

        /// <summary>
        ///设置流程超时
        /// </summary>
        /// <param name="expression">超时表达式</param>
        public IWorkflowService SetTaskOverdue(string expression)
        {
            // Stores the overdue expression string on the runner.
            _wfAppRunner.TaskOverdue = expression;
            return this;
        }
        /// <summary>
        /// 设置下一步执行人
        /// </summary>
        /// <param name="activityGuid">执行节点Guid</param>
        /// <param name="performerList">执行人列表</param>
        public IWorkflowService NextStep(string activityGuid, PerformerList performerList)
        {
            // Adds one step to the runner's existing NextActivityPerformers instead of replacing
            // it. A null or empty list throws the same localized error as the dictionary overload.
            if (performerList != null && performerList.Count > 0)
            {
                _wfAppRunner.NextActivityPerformers.Add(activityGuid, performerList);
            }
            else
            {
                throw new UserFriendlyException(LocalizationHelper.GetSource("Bpm").GetString("workflowservice.nextstep.error"));
            }
            return this;
        }

        /// <summary>
        /// 回退下一步执行人
        /// </summary>
        public IWorkflowService PrevStepInt()
        {
            // Marks the runner so that its next performers are taken from the previous step.
            _wfAppRunner.NextPerformerType = NextPerformerIntType.BackwardPrevious;
            return this;
        }

        /// <summary>
        /// 设置条件变量
        /// </summary>
        /// <param name="variables">条件字典</param>
        public IWorkflowService IfCondition(IDictionary<string, string> variables)
        {
            // Merges conditions key by key; a key already on the runner keeps its earlier value.
            // Example: with amount=100 on the runner and variables amount=500 and type=A, amount
            // stays 100 and type=A is added.
            if (variables != null)
            {
                foreach (var item in variables)
                {
                    if (!_wfAppRunner.Conditions.ContainsKey(item.Key))
                    {
                        _wfAppRunner.Conditions.Add(item);
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// 设置条件变量
        /// </summary>
        /// <param name="name">条件变量名称</param>
        /// <param name="value">条件变量值</param>
        public IWorkflowService IfCondition(string name, string value)
        {
            // Adds through Add, without the key check that the dictionary overload makes.
            _wfAppRunner.Conditions.Add(name, value);
            return this;
        }

        /// <summary>
        /// 指定当前待办任务
        /// </summary>
        /// <param name="taskId">当前任务Id</param>
        public IWorkflowService OnTask(long taskId)
        {
            // Sets only the task id; the overload below also sets the task code.
            _wfAppRunner.TaskId = taskId;
            return this;
        }


        /// <summary>
        /// 指定当前待办任务
        /// </summary>
        /// <param name="taskId">任务Id</param>
        /// <param name="taskCode">任务代码</param>
        public IWorkflowService OnTask(long taskId, string taskCode)
        {
            _wfAppRunner.TaskId = taskId;
            _wfAppRunner.TaskCode = taskCode;
            return this;
        }

        /// <summary>
        /// 设置变量
        /// </summary>
        /// <param name="name">变量名</param>
        /// <param name="value">变量值</param>
        public IWorkflowService SetVariable(string name, string value)
        {
            // Adds a single dynamic variable to the runner without a key check.
            _wfAppRunner.DynamicVariables.Add(name, value);
            return this;
        }

        /// <summary>
        /// 设置变量
        /// </summary>
        /// <param name="variables">变量字典</param>
        public IWorkflowService SetVariable(IDictionary<string, string> variables)
        {
            if (variables != null)
            {
                foreach (var item in variables)
                {
                    // Each pair is added without a key check, unlike the dictionary overload of
                    // IfCondition.
                    _wfAppRunner.DynamicVariables.Add(item);
                }
            }
            return this;
        }

        /// <summary>
        /// 增加外部订阅事件
        /// </summary>
        /// <param name="eventType">事件类型</param>
        /// <param name="func">外部订阅方法</param>
        public IWorkflowService Subscribe(EventFireType eventType, Func<DelegateContext, IDelegateService, bool> func)
        {
            // Appends the subscription to DelegateEventList. The execution methods pass that list
            // to DelegateExecutor with the event type of each stage, such as ProcessStarting,
            // TaskRunned or ProcessJumped.
            _wfAppRunner.DelegateEventList.Add(new KeyValuePair<EventFireType, Func<DelegateContext, IDelegateService, bool>>(eventType, func));
            return this;
        }
        #endregion
    }
}
