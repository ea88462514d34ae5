/*
 * Background job that starts a workflow process when a message arrives for a tenant. Execute
 * resolves the process bound to the message topic. When no app uses that process version, it
 * starts the process directly through StartProcessByMessage. Otherwise it chooses first-step
 * performers, stores a new app instance, starts the process as the first performer and queues a
 * NotifyToReceiverJob for each performer. GetDynamicPerformers and TryFixConditions turn the JSON
 * performers and the document into the performer list and the string conditions the runner takes.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Notifications;
using Abp.Runtime.Session;
using Abp.UI;
using Bpm.Apps;
using Bpm.Authorization.Users;
using Bpm.Notifications;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Essential.Job;
using Bpm.Workflow.Engine.Service;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Essential.MessageEventJobs
{
    /// <summary>
    /// Payload for the starter job. TargetTenantId and TargetUserId say where and for whom the
    /// process starts, while WfAppRunner carries the message topic, sender and task code.
    /// Performers is a JSON array of users, and the parent and related ids are copied onto the new
    /// app instance.
    /// </summary>
    public class MessageProcessJobArgs
    {
        public int? TargetTenantId { get; set; }

        public long? TargetUserId { get; set; }

        public JObject Document { get; set; }

        public WfAppRunner WfAppRunner { get; set; }

        public long? ParentActivityInstanceId { get; set; }

        public long? RelatedActivityInstanceId { get; set; }

        public string Performers { get; set; }
   }

    public class MessageProcessStarterJob : BackgroundJob<MessageProcessJobArgs>, ITransientDependency
    {
        private readonly IWorkflowService _workflowService;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAbpSession _abpSession;
        private readonly AppManager _appManager;
        private readonly ProcessManager _processManager;
        private readonly UserManager _userManager;
        private readonly TaskManager _taskManager;
        private readonly IAppNotifier _appNotifier;
        private readonly IRepository<AppInstance, long> _appInstanceRepository;
        private readonly ILogger _logger;
        private readonly IBackgroundJobManager _backgroundJobManager;

        public MessageProcessStarterJob(
            IWorkflowService workflowService,
            IUnitOfWorkManager unitOfWorkManager,
            AppManager appManager,
            ProcessManager processManager,
            UserManager userManager,
            IRepository<AppInstance, long> appInstanceRepository,
            IAbpSession abpSession,
            TaskManager taskManager,
            IAppNotifier appNotifier,
            IBackgroundJobManager backgroundJobManager,
            ILogger logger
        )
        {
            _workflowService = workflowService;
            _unitOfWorkManager = unitOfWorkManager;
            _appManager = appManager;
            _processManager = processManager;
            _userManager = userManager;
            _taskManager = taskManager;
            _appInstanceRepository = appInstanceRepository;
            _logger = logger;
            _abpSession = abpSession;
            _backgroundJobManager = backgroundJobManager;
            _appNotifier = appNotifier;
            // Setting LocalizationSourceName lets the L(...) call in Execute find its text in the
            // Bpm localization source.
            LocalizationSourceName = "Bpm";
        }

        public override void Execute(MessageProcessJobArgs args)
        {
                // The unit of work is begun by hand and completed on each return path below. An
                // exception thrown before Complete, such as the missing start activity, leaves it
                // uncompleted, so its changes are not committed.
                using (var unitOfWork = _unitOfWorkManager.Begin())
            {
                        using (_unitOfWorkManager.Current.SetTenantId(args.TargetTenantId))
                        {
                            //1.根据 Message 获取 Process 版本 
                            Logger.Error($"Message Process Starter Job: " + args.WfAppRunner.MessageTopic);
                            Logger.Error($"Message TargetTenantId: " + args.TargetTenantId);
                           
                            // Only the text before the first '|' is used as the topic; for example
                            // "OrderCreated|42" becomes "OrderCreated". The change is written back
                            // to args, so later logs and notifications show the shortened topic.
                            if (args.WfAppRunner.MessageTopic.Contains("|"))
                            {
                                args.WfAppRunner.MessageTopic = args.WfAppRunner.MessageTopic.Split("|")[0];
                            }

                            // Looks up the process bound to this topic in the target tenant; when
                            // none exists the job commits and ends with only an error log, and the
                            // sender is not notified.
                            var process = _processManager.GetByMessage(args.WfAppRunner.MessageTopic, args.TargetTenantId);
                     
                            if (process == null)
                            {
                                unitOfWork.Complete();
                                _logger.Error($"Process not found in tenant id: {args.TargetTenantId}. " +
                                             $"Start process message: {args.WfAppRunner.MessageTopic}");
                                return;
                            }
                            Logger.Error($"we have found process XmlContent: " + process.XmlContent);
                            Logger.Error($"we have found process ProcessGuid: " + process.ProcessGuid);
                            Logger.Error($"we have found process Version: " + process.Version);
                            //3. 根据 ProcessGuid, ProcessVersion 获取 App 信息
                            var apps = _appManager.GetAppByProcessFromDatabase(args.TargetTenantId, process.ProcessGuid, process.Version);
                            
                            // A target user id of 0 is treated as no target user. The later
                            // HasValue checks then fall through to configured or tenant-default
                            // performers, and the direct start runs with a null session user.
                            if(args.TargetUserId == 0)
                            {
                                args.TargetUserId = null;
                            }
                            //3.1 如果 App 不存在则直接调用 StartProcess 并将 Form 字段设置为 Null 
                            if (apps.Count == 0)
                            {
                                // With no app for this process version, the process is started
                                // without performer selection; the sender is notified only when
                                // the start does not succeed.
                                var result = StartProcessByMessage(args, process);
                                unitOfWork.Complete();
                                if (result.Status !=  WfExecutedStatus.Success)
                                {
                                    _logger.Error("Start process error:" + result.Message);
                                    _appNotifier.SendNotification(new[] { new UserIdentifier(args.WfAppRunner.TenantId, args.WfAppRunner.UserId) }, "Error occured when trying to start process by message: " + result.Message, NotificationSeverity.Error);
                                }
                                return;
                            }
                           
                            // When several apps use this process version, only the first one
                            // returned is used.
                            var wfApp = apps.FirstOrDefault();
                            // userIdentifier is the message sender and receives every error
                            // notification below; user supplies only the sender's full name for
                            // the notifications sent to performers.
                            var userIdentifier = new UserIdentifier(args.WfAppRunner.TenantId, args.WfAppRunner.UserId);
                            var user = _userManager.GetUser(userIdentifier);
                            // conditions holds each document field as JSON text, and
                            // taskOverdueExpression comes from a TaskOverdueExpression field of
                            // the document, matched in any case, or is empty.
                            var conditions = TryFixConditions(args.Document, out var taskOverdueExpression);

                            //步骤和使用者
                            var firstActivity = _workflowService.GetFirstActivity(process.ProcessGuid, process.Version) ??
                                                throw new UserFriendlyException(L("processmodel.getstartactivity.error"));
                            
                            // Performers are gathered in order: dynamic performers from
                            // args.Performers, then the target user if not already listed, then
                            // the first activity's configured performers, then the tenant's first
                            // user when no target user was given. The configured performers and
                            // the tenant user are used only while the list is still empty, but the
                            // target user is added whenever it exists.
                            var firstActivityPerformers = new PerformerList();
                        
                            //for dynamic performers
                            if (!string.IsNullOrEmpty(args.Performers))
                            {
                                firstActivityPerformers = GetDynamicPerformers(args.TargetTenantId, args.Performers, _logger);
                            }

                            if (args.TargetUserId.HasValue)
                            {
                                var targetUserIdentifier = new UserIdentifier(args.TargetTenantId, args.TargetUserId.Value);
                                // Matches on both tenant and user id, so the same user id in
                                // another tenant counts as a different performer; a target user
                                // that cannot be found is skipped without any message.
                                var targetExist = firstActivityPerformers.Any(p => p.TenantId == targetUserIdentifier.TenantId && p.UserId == targetUserIdentifier.UserId);
                                if (!targetExist)
                                {
                                    var targetUser = _userManager.GetUser(targetUserIdentifier);
                                    if (targetUser != null)
                                    {
                                        var userPerformer = new Performer(targetUser.TenantId, targetUser.Id, targetUser.UserName, targetUser.FullName, targetUser.Title);
                                        firstActivityPerformers.Add(userPerformer);
                                    }
                                }
                            }

                            if (firstActivityPerformers.Count == 0)
                            {
                                // Falls back to the performers configured for the first activity
                                // of the app's process version.
                                var receivedPerformer = _workflowService.GetActivityPerformers(wfApp.ProcessGuid, wfApp.ProcessVersion, firstActivity.ActivityGuid);
                                firstActivityPerformers = _workflowService.CreatePerformerList(receivedPerformer);
                            }

                            if (!args.TargetUserId.HasValue && firstActivityPerformers.Count == 0) //Get first tenant user
                            {
                                // Used only when no target user was requested; a requested target
                                // user that was not found leads to the error branch below instead.
                                var firstTenantUser = _userManager.GetTenantsFirstUserSync(args.TargetTenantId);
                                var userPerformer = new Performer(firstTenantUser.TenantId, firstTenantUser.Id, firstTenantUser.UserName, firstTenantUser.FullName, firstTenantUser.Title);
                                firstActivityPerformers.Add(userPerformer);
                            }


                            // With no performer at all, the sender is notified, the error is
                            // logged, and the unit of work is committed without creating an app
                            // instance.
                            if (firstActivityPerformers.Count == 0)
                            {
                                _appNotifier.SendNotification(new[] { userIdentifier }, $"No perfomers found to start {wfApp.Name} by {args.WfAppRunner.MessageTopic}", NotificationSeverity.Error);
                                _logger.Error($"Next step performers not found: when try to start message app: " + wfApp.Name);
                                unitOfWork.Complete();
                                return;
                            }

                            // The first performer becomes the session user and the runner's user,
                            // so the process starts under that performer's identity, while the
                            // message sender is recorded as creator and sender.
                            var firstPerformer = firstActivityPerformers.FirstOrDefault();

                            using (_abpSession.Use(firstPerformer.TenantId, firstPerformer.UserId))
                            {
                                var appInstance = new AppInstance
                                {
                                    ParentInstanceId = args.ParentActivityInstanceId,
                                    RelatedInstanceId = args.RelatedActivityInstanceId,
                                    TenantId = args.TargetTenantId,
                                    AppId = wfApp.Id,
                                    AppCode = wfApp.Code,
                                    ProcessGuid = process.ProcessGuid,
                                    ProcessVersion = process.Version,
                                    Document = args.Document.ToString(),
                                    CreatorUserId = args.WfAppRunner.UserId
                                };

                                // InsertAndGetId supplies the id passed to UseApp below;
                                // SaveChanges writes the insert out before the workflow starts.
                                var appInstanceId = _appInstanceRepository.InsertAndGetId(appInstance);
                                _unitOfWorkManager.Current.SaveChanges();

                                // NextActivityPerformers maps the first activity's guid to the
                                // chosen performers, so the start step is assigned to exactly this
                                // list.
                                var wfRunner = new WfAppRunner
                                {
                                    NextActivityPerformers = new Dictionary<string, PerformerList> { { firstActivity.ActivityGuid, firstActivityPerformers } },
                                    SenderUserName = args.WfAppRunner.UserName,
                                    UserName = firstPerformer.UserName,
                                    UserId = firstPerformer.UserId,
                                    TenantId = firstPerformer.TenantId,
                                };

                                // The fluent chain attaches the sender, app instance, process
                                // version, document, conditions and overdue expression; .Result
                                // blocks until the start completes because Execute is synchronous.
                                var starterResult = _workflowService.CreateRunner(wfRunner)
                                .CreateSender(args.WfAppRunner.UserId, args.WfAppRunner.UserName)
                                .UseApp(appInstanceId, wfApp.Name, wfApp.Code)
                                .UseProcess(process.ProcessGuid, process.Version)
                                .UseDocument(args.Document.ToString())
                                .IfCondition(conditions)
                                .SetTaskOverdue(taskOverdueExpression)
                                .StartAsync().Result;

                                // The start's changes are committed before any notification is
                                // queued. NotifyToReceiverJob looks the new tasks up by app
                                // instance and activity and polls while they are not yet visible.
                                _unitOfWorkManager.Current.SaveChanges();
                                unitOfWork.Complete();

                                if (starterResult.Status == WfExecutedStatus.Success)
                                {
                                    foreach (var performer in firstActivityPerformers)
                                    {
                                        var receiver = new UserIdentifier(performer.TenantId, performer.UserId);

                                        // The property is fetched with the same app and activity
                                        // on every pass, so it is the same for each performer.
                                        // When it is missing, notifications stay on;
                                        // DisableNotification turns off both the notification job
                                        // and the task subscription.
                                        var appTaskDynamicProperty = _appManager.GetAppTaskDynamicProperty(wfApp.Id, firstActivity.ActivityGuid).Result;
                                        if (appTaskDynamicProperty == null)
                                        {

                                            // Each receiver gets its own job, plus a subscription
                                            // to task-performed notifications for this app
                                            // instance under the app's tenant.
                                            _backgroundJobManager.Enqueue<NotifyToReceiverJob, NotifyToReceiverJobArgs>(new NotifyToReceiverJobArgs()
                                            {
                                                FromTaskCode = args.WfAppRunner.TaskCode,
                                                AppInstaneId = appInstanceId,
                                                ActiviytyGuid = firstActivity.ActivityGuid,
                                                AppName = args.WfAppRunner.AppName,
                                                CurrentUser = userIdentifier,
                                                Receiver = receiver,
                                                Document = args.Document.ToString(),
                                                CurrentUserName = user.FullName,
                                                CurrentTenantId = args.WfAppRunner.TenantId
                                            }, BackgroundJobPriority.AboveNormal);

                                            _appNotifier.SubscribeTaskPerformSync(wfApp.TenantId, performer.UserId, appInstanceId);
                                        }
                                        else
                                        {
                                            if (!appTaskDynamicProperty.DisableNotification)
                                            {
                                                _backgroundJobManager.Enqueue<NotifyToReceiverJob, NotifyToReceiverJobArgs>(new NotifyToReceiverJobArgs()
                                                {
                                                    FromTaskCode = args.WfAppRunner.TaskCode,
                                                    AppInstaneId = appInstanceId,
                                                    ActiviytyGuid = firstActivity.ActivityGuid,
                                                    AppName = args.WfAppRunner.AppName,
                                                    CurrentUser = userIdentifier,
                                                    Receiver = receiver,
                                                    Document = args.Document.ToString(),
                                                    CurrentUserName = user.FullName,
                                                    CurrentTenantId = args.WfAppRunner.TenantId
                                                }, BackgroundJobPriority.AboveNormal);

                                                _appNotifier.SubscribeTaskPerformSync(wfApp.TenantId, performer.UserId, appInstanceId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The unit of work was already completed, so after a failed
                                    // start the saved app instance remains; the sender is told and
                                    // the runner's message is logged.
                                    _appNotifier.SendNotification(new[] { userIdentifier }, "Error occured when try to start " + wfApp.Name + " by " + args.WfAppRunner.MessageTopic, NotificationSeverity.Error);
                                    _logger.Error("Start message task error:" + starterResult.Message);
                                }
                            }

                        }
                  
          
            }
           
        }

        /// <summary>
        /// Starts the process without an app record. A new unit of work runs under the target
        /// tenant with the target user as session user, which is null when none was given. It
        /// stores an app instance with a fixed app id and code, and it starts the process with the
        /// document fields as conditions. No performers are passed, so the workflow service alone
        /// decides who gets the first step.
        /// </summary>
        private WfExecutedResult StartProcessByMessage(MessageProcessJobArgs args, Process process)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                using (_unitOfWorkManager.Current.SetTenantId(args.TargetTenantId))
                {
                    using (_abpSession.Use(args.TargetTenantId, args.TargetUserId))
                    {
                        var conditions = TryFixConditions(args.Document, out string taskOverdueExpression);
                        Logger.Error($"conditions: count:" + conditions.Count);
                        Logger.Error($"StartProcessByMessage: " + args.Document?.ToString());

                        var appInstance = new AppInstance
                        {
                            TenantId = args.TargetTenantId,
                            AppId = 1, // Fake App
                            AppCode = "FAKE",
                            ProcessGuid = process.ProcessGuid,
                            ProcessVersion = process.Version,
                            Document = args.Document.ToString(),
                            CreatorUserId = args.WfAppRunner.UserId
                        };

                        var appInstanceId = _appInstanceRepository.InsertAndGetId(appInstance);

                        // Here the runner acts as the message sender within the target tenant,
                        // whereas the app path runs as the first performer.
                        var starterResult = _workflowService.CreateRunner(args.TargetTenantId, args.WfAppRunner.UserId, args.WfAppRunner.UserName)
                            .CreateSender(args.WfAppRunner.UserId, args.WfAppRunner.UserName)
                            .UseApp(appInstanceId, "Fake App", "Fake")
                            .UseProcess(process.ProcessGuid, process.Version)
                            .UseDocument(args.Document.ToString())
                            .IfCondition(conditions)
                            .StartAsync().Result;

                        return starterResult;
                    }
                }

            });
        }


        /// <summary>
        /// Deserializes the JSON array of users into performers. A user without a tenant takes
        /// currentTenantId, and a missing full name falls back to Name. Invalid JSON is logged and
        /// gives an empty list, because the exception is raised before any performer is added.
        /// </summary>
        private static PerformerList GetDynamicPerformers(int? currentTenantId, string performers, ILogger logger)
        {
            PerformerList firstActivityPerformers = new PerformerList();
            try
            {
                var users = JsonConvert.DeserializeObject<IList<User>>(performers);

                foreach (var user in users)
                {
                    // Duplicates are matched on the user id and the tenant the performer gets,
                    // with the current tenant for a user without one.
                    if (!firstActivityPerformers.Any(x => x.UserId == user.Id 
                    && x.TenantId == (user.TenantId ?? currentTenantId)))
                    {
                        // For example, a user with Id 5 and no TenantId, with currentTenantId 2,
                        // becomes performer (2, 5), and a second entry for the same pair is
                        // skipped by the check above.
                        var userTenantId = user.TenantId;

                        if (!userTenantId.HasValue)
                            userTenantId = currentTenantId;

                        var fullName = user.FullName ?? user.Name;

                        var perf = new Performer(userTenantId, user.Id, user.UserName, fullName, user.Title);
                        firstActivityPerformers.Add(perf);
                    }
                }

            }
            catch (JsonException ex)
            {
                logger.Error("Error occured while parsing dyanmic Performers: " + ex.Message);
            }

            return firstActivityPerformers;
        }

        /// <summary>
        /// 处理复杂数据类型, 防止execSql函数解序列化错误
        /// </summary>
        /// <param name="Document"></param>
        /// <returns></returns>
        public static IDictionary<string, string> TryFixConditions(Newtonsoft.Json.Linq.JObject Document, out string taskOverdueExpression)
        {
            // Every document field becomes a condition whose value is the field's JSON
            // serialization, so {"amount": 5, "name": "a"} yields 5 and "a" as text, the string
            // keeping its JSON quotes, and nested objects become JSON text.
            IDictionary<string, string> fixedConditions = new Dictionary<string, string>();
            taskOverdueExpression = string.Empty;
            foreach (var cond in Document)
            {
                // The key is matched case-insensitively by upper-casing it, and the field is still
                // added to the conditions as well; when several keys differ only in case, the last
                // one read wins.
                if ("TASKOVERDUEEXPRESSION".Equals(cond.Key.ToUpper()))
                {
                    taskOverdueExpression = (string)cond.Value;
                }

                try

                {
                    // A JSON null is a JValue rather than a C# null, so it takes this branch and
                    // is stored as the text null; a failure while adding a field drops only that
                    // field.
                    if(cond.Value != null)
                    {
                        var valueJson = JsonConvert.SerializeObject(cond.Value);
                        fixedConditions.Add(cond.Key, valueJson);
                    }else
                    {
                        fixedConditions.Add(cond.Key, (string)cond.Value);
                    }
                    
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            return fixedConditions;
        }
    }
}
