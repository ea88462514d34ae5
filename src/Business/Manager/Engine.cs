/*
 * Picks the immediate child folder name out of a ">"-delimited folder path, and manages the Quartz
 * jobs that start timer-based processes. ScheduleAllTask reads, across all tenants, every process
 * with a timer start type and a start expression, then passes each one to ScheduleStartTask.
 * ScheduleStartTask runs in a unit of work bound to that process's tenant. Job and trigger
 * identities come from GenerateJobKey and GenerateTriggerKey, which put both in the group "{tenant
 * or host}_{processGuid}". ResumeJob and RemoveAllJobsInGroup select jobs by that group name.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Quartz;
using Castle.Core.Logging;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Threading.Tasks;

namespace Bpm.Workflow.Engine.Business.Manager
{
    public static class QueryHelper
    {
        /// <summary>
        /// to get folder name without parents folder
        /// </summary>
        public static string FixedFolder(this string folder, string currentFolder)
        {
            // IndexOf finds the first occurrence of currentFolder, and a miss returns null.
            var currentFolderIndex = folder.IndexOf(currentFolder);
            if (currentFolderIndex == -1)
                return null;
            // When currentFolder is as long as folder or longer, nothing can follow it, so there
            // is no child segment.
            if (currentFolder.Length >= folder.Length)
                return null;

            // The cut starts right after currentFolder, wherever it sits in folder. For example,
            // with "X>A>B>C" and "A", cutFolder becomes ">B>C", then "B>C", and the result is "B".
            var cutFolder = folder.Substring(currentFolderIndex + currentFolder.Length);
            if (cutFolder.StartsWith(">"))
                cutFolder = cutFolder.Substring(1);

            // cutFolder now starts with the child folder name, so the search starts at its beginning.
            var nextDelimiterIndex = cutFolder.IndexOf(">");
            // if nextDelimiterIndex == -1 ? then was reached last folder name
            if (nextDelimiterIndex == -1)
                return cutFolder;

            // With "X>A>B" and "A", no delimiter follows "B", so the branch above returns "B";
            // only deeper paths reach this cut.
            return cutFolder.Substring(0, nextDelimiterIndex);
        }
    }

    /// <summary>
    /// Uses the ABP Quartz wrapper to schedule and unschedule, and the raw IScheduler to check,
    /// delete, pause and resume jobs.
    /// </summary>
    public class TimerProcessJobManager : ITransientDependency
    {
        private readonly IQuartzScheduleJobManager _jobManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILogger _logger;
        private readonly IRepository<Process, long> _processRepository;
        private readonly IScheduler _scheduler;

        public TimerProcessJobManager(
            IQuartzScheduleJobManager jobManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Process, long> processRepository,
            ILogger logger,
            IScheduler scheduler
            )
        {
            _jobManager = jobManager;
            _unitOfWorkManager = unitOfWorkManager;
            _processRepository = processRepository;
            _logger = logger;
            _scheduler = scheduler;
        }
        public async Task ScheduleAllTask()
        {
            _logger.Info("ScheduleAllTask working...");
            var timerProcesses = await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // Turning off the MayHaveTenant filter lets the query see host and tenant
                // processes together, and each row's TenantId is then used when it is scheduled.
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    // ToList runs the query inside the unit of work, so the list is complete
                    // before the scope ends.
                    return _processRepository.GetAll().Where(p => p.StartType == ProcessStartType.Timer && p.StartExpression != null).ToList();
                }
            });
            foreach (var process in timerProcesses)
            {
                // ScheduleStartTask only writes resourceKey and resourceFilter to the log, so
                // passing null changes only the log lines.
                await ScheduleStartTask(process.TenantId, process.ProcessGuid, process.Version, process.StartExpression, null, null);
            }
        }

        public async Task ScheduleStartTask(int? TenantId, string processGuid, string processVersion, string cronExpression, string resourceKey, string resourceFilter)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                using (_unitOfWorkManager.Current.SetTenantId(TenantId))
                {
                    int minMinute = 5;
                    _logger.Info("--Scheduling Start Task ...");
                    _logger.Info("--expression:" + cronExpression);
                    _logger.Info("--processVersion:" + processVersion);
                    _logger.Info("--resourceKey:" + resourceKey);
                    _logger.Info("--resourceFilter" + resourceFilter);

                    // The index is fixed at 1, so each tenant and process pair has one job and one
                    // trigger, and a new expression replaces the old schedule.
                    var jobId = GenerateJobKey(TenantId, processGuid, 1); //jobnya berdasarkan proses
                    var triggerKey = GenerateTriggerKey(TenantId, processGuid, 1);
                    var isAlreadyScheduled = await IsJobScheduled(jobId);
                    if (isAlreadyScheduled)
                    {
                        await DeleteSchedule(jobId);
                    }
                    // The trigger key is unscheduled whether or not the job existed, so the
                    // ScheduleAsync call below never meets a trigger key that is already
                    // registered.
                    await _jobManager.UnscheduleAsync(triggerKey);

                    await _jobManager.ScheduleAsync<Workflow.Engine.Scheduler.TimerStartTaskJob>(job =>
                    {
                        job.WithIdentity(jobId).WithDescription("LordaNex timer start process");
                    }, trigger =>
                    {
                        // The cron expression uses Quartz syntax, which begins with a seconds
                        // field, and it fires at the first matching time after the start.
                        trigger
                        .StartNow()
                        .WithIdentity(triggerKey)
                        .WithCronSchedule(cronExpression);
                    });
                }
            });
        }
        /// <summary>
        /// Only the trigger is removed, and it is rebuilt from the tenant and process alone with
        /// index 1; the job key is not touched here.
        /// </summary>
        public async Task UnScheduleStartTask(int? TenantId, string processGuid)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                using (_unitOfWorkManager.Current.SetTenantId(TenantId))
                {
                    _logger.Info("UnScheduleStartTask: " + processGuid);
                    var triggerKey = GenerateTriggerKey(TenantId, processGuid, 1);
                    await _jobManager.UnscheduleAsync(triggerKey);
                }
            });
        }
        private async Task DeleteSchedule(JobKey jobId)
        {
            await _scheduler.DeleteJob(jobId);
        }
        private async Task<bool> IsJobScheduled(JobKey jobId)
        {
            return await _scheduler.CheckExists(jobId);
        }

        /// <summary>
        /// The key is built with Id as the index, and ScheduleStartTask always uses 1, so this
        /// pauses a scheduled job only when Id is 1.
        /// </summary>
        public async Task PauseJob(int? TenantId, string ProcessGuid, int Id)
        {
            var jobId = GenerateJobKey(TenantId, ProcessGuid, Id);
            await _scheduler.PauseJob(jobId);
        }

        public async Task ResumeJob(string processGuid)
        {
            // PauseJob pauses the job in the group "{tenant}_{processGuid}" that GenerateJobKey
            // builds; the tenant is not given here, so every tenant's job of the process resumes.
            await _scheduler.ResumeJobs(GroupMatcher<JobKey>.GroupEndsWith("_" + processGuid));
        }

        public async Task RemoveAllJobsInGroup(string group)
        {
            // GroupEquals needs an exact group name such as "host_{guid}" or "7_{guid}"; a name
            // matching no group yields no keys, and nothing is deleted.
            var groupMatcher = GroupMatcher<JobKey>.GroupEquals(group);
            await _scheduler.DeleteJobs(await _scheduler.GetJobKeys(groupMatcher));
        }

        /// <summary>
        /// For tenant 7, process "g" and index 1, the name is "job_7_g_1" and the group "7_g"; a
        /// null tenant gives "job_host_g_1" in "host_g".
        /// </summary>
        static JobKey GenerateJobKey(int? tenantId, string processGuid, int index)
        {
            var identity = tenantId.HasValue ? tenantId.Value.ToString() : "host";
            var jobName = $"job_{identity}_{processGuid}_{index}";
            var jobGroup = identity + "_" + processGuid;
            return new JobKey(jobName, jobGroup);
        }

        /// <summary>
        /// This matches the job key except for its "trigger_" prefix and shares the same group, so
        /// a trigger can be found again from the tenant and process.
        /// </summary>
        static TriggerKey GenerateTriggerKey(int? tenantId, string processGuid, int index)
        {
            var identity = tenantId.HasValue ? tenantId.Value.ToString() : "host";
            var triggerName = $"trigger_{identity}_{processGuid}_{index}";
            var triggerGroup = identity + "_" + processGuid;
            return new TriggerKey(triggerName, triggerGroup);
        }
        //validation cron expression for start timer
        //minMinute berapa menit sekali gateway check di jalankan
        private bool IsCronExpressionValid(string cronExpression, int minMinute)
        {
            // NCrontab parses the five-field format by default and throws on an expression it
            // cannot read, rather than returning false.
            var objCron = NCrontab.CrontabSchedule.Parse(cronExpression);
            var startTime = objCron.GetNextOccurrence(Abp.Timing.Clock.Now);
            var endTime = objCron.GetNextOccurrence(startTime);
            var durationMinute = endTime - startTime;
            if (durationMinute.TotalMinutes < minMinute)
                return false;
            return true;
        }
    }
}
