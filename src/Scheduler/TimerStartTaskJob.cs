/*
 * Quartz job that starts a process on its timer when no app is bound to that process. Execute
 * reads the process guid and version from the job key group and the tenant id from the job name.
 * It loads that process version and, inside that tenant, starts it only if the tenant has no app
 * for the process. StartProcess inserts an app instance record with an empty JSON document and
 * then starts the workflow as the tenant's first user. If the start does not succeed, the error is
 * logged and sent to that user as an in-app notification.
 */
using Abp;
using Abp.Domain.Uow;
using Bpm.Quartz;
using Bpm.Timing;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using Bpm.Apps;
using Abp.Dependency;
using Castle.Core.Logging;
using Bpm.Authorization.Users;
using Abp.Domain.Repositories;
using Quartz;
using Bpm.Workflow.Engine.Service;
using Bpm.Notifications;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class TimerStartTaskJob : JobBase, ITransientDependency
    {
        private readonly ILogger _logger;
        private readonly ProcessManager _processManager;
        private readonly AppManager _appManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IWorkflowService _workflowService;
        private readonly IRepository<AppInstance, long> _appInstanceRepository;
        private readonly UserManager _userManager;
        private readonly IAppNotifier _appNotifier;
        public TimerStartTaskJob(ProcessManager processManager, AppManager appManager,
            IUnitOfWorkManager unitOfWorkManager, 
            IRepository<AppInstance, long> appInstanceRepository,
            IWorkflowService workflowService,
            UserManager userManager,
            IAppNotifier appNotifier,
            ILogger logger)
        {
            _processManager = processManager;
            _appManager = appManager;
            _unitOfWorkManager = unitOfWorkManager;
            _appInstanceRepository = appInstanceRepository;
            _workflowService = workflowService;
            _userManager = userManager;
            _appNotifier = appNotifier;
            _logger = logger;
        }
        /// <summary>
        /// The Group part of jobkey was storage process guid, when the process version is more than 1, the type of group should be like "embed_processGuid_version".
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        [UnitOfWork]
        public override async Task Execute(IJobExecutionContext context)
        {
            string processGuid = string.Empty;
            string version = "1";
            // The group is split on '_': the second part is the process guid and a third part the
            // version, for example "embed_abc_2" gives "abc" version "2"; with no underscore the
            // guid stays empty, and with no third part the version is "1".
            var parts = context.JobDetail.Key.Group.Split('_');
            if (parts.Length > 1)
            {
                processGuid = parts[1];
            }
            if (parts.Length > 2)
            {
                version = parts[2];
            }
            var jobName = context.JobDetail.Key.Name;

            // After loading, the process object's own ProcessGuid and Version are used, not the
            // parsed strings.
            Process process = _processManager.GetByVersion(processGuid, version, true);
            var tenantId = ParseTenantIdFromJobName(jobName);
            // SetTenantId needs the ambient unit of work from [UnitOfWork]; it scopes the app
            // lookup and the start to the parsed tenant, where a null tenant means the host.
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var apps = _appManager.GetAppByProcessFromDatabase(tenantId, process.ProcessGuid, process.Version);
                // A process that an app already uses is not started by this timer.
                if (apps.Count == 0)
                {
                    // StartProcess is waited here, so the insert and the start both run under the
                    // tenant scope set above.
                    StartProcess(tenantId, process).Wait();
                }
            }
        }
        private async Task StartProcess(int? tenantId, Process process)
        {
            const string document = "{}";
            // The runner needs an app instance id, so a record carrying the tenant, process guid
            // and version is inserted and its id is used below.
            var fakeAppInstance = new AppInstance()
            {
                TenantId = tenantId,
                AppId = 1,
                AppCode = "FAKE",
                ProcessGuid = process.ProcessGuid,
                ProcessVersion = process.Version,
                Document = document,
            };
            var appInstanceId = await _appInstanceRepository.InsertAndGetIdAsync(fakeAppInstance);
            // The tenant's first user acts as both runner and sender, and is also the one told
            // about a failed start.
            var firstUser = _userManager.GetTenantsFirstUserSync(tenantId);
            var wfStartedResult = await _workflowService
                .CreateRunner(tenantId, firstUser.Id, firstUser.UserName)
                .CreateSender(firstUser.Id, firstUser.UserName)
                .UseApp(appInstanceId, "NoApp", "NoApp")
                .UseProcess(process.ProcessGuid, process.Version)
                .StartAsync();
            // Any status other than Success counts as a failure; the message is logged and sent
            // with Error severity.
            if(wfStartedResult.Status != WfExecutedStatus.Success)
            {
                _logger.Error("Start process error:" + wfStartedResult.Message);
                var taskPerformer = new UserIdentifier[1];
                taskPerformer[0] = new UserIdentifier(tenantId, firstUser.Id);
                await _appNotifier.SendNotification(taskPerformer, $"Error occured when trying to start timer process: {wfStartedResult.Message}", Abp.Notifications.NotificationSeverity.Error);
            }
        }
        /// <summary>
        /// Reads the tenant from the second underscore-separated part of the job name: "timer_7"
        /// gives 7 and "timer_Host" gives null for the host. A non-numeric part, or a name without
        /// an underscore, also gives null.
        /// </summary>
        private static int? ParseTenantIdFromJobName(string jobName)
        {
            var nameFragments = jobName.Split('_');
            if (nameFragments.Length > 1)
            {
                if (nameFragments[1].Equals("host", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (int.TryParse(nameFragments[1], out var tenantId))
                {
                    return tenantId;
                }
            }
            return null;
        }
    }
}
