/*
 * Schedules Quartz jobs by type, with the caller filling in the job and trigger builders, and
 * removes schedules by trigger key. The manager builds both objects and passes them to the
 * injected IScheduler. When a trigger fires, the job factory resolves the job instance from the
 * ABP container by its type, so the job gets its dependencies injected. It releases the instance
 * once Quartz returns it.
 */
using Abp.Dependency;
using Quartz;

namespace Bpm.Quartz
{
    public interface IQuartzScheduleJobManager
    {
        Task ScheduleAsync<TJob>(Action<JobBuilder> configureJob, Action<TriggerBuilder> configureTrigger) where TJob : IJob;

        Task UnscheduleAsync(TriggerKey triggerKey);
    }

    /// <summary>
    /// Schedules jobs on the module's Quartz scheduler.
    /// </summary>
    public class QuartzScheduleJobManager : IQuartzScheduleJobManager, ISingletonDependency
    {
        private readonly IScheduler _scheduler;

        public QuartzScheduleJobManager(IScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public Task ScheduleAsync<TJob>(Action<JobBuilder> configureJob, Action<TriggerBuilder> configureTrigger) where TJob : IJob
        {
            var jobBuilder = JobBuilder.Create<TJob>();
            // The callbacks run before Build, so whatever key, data and schedule they set on the
            // builders goes into the built job and trigger.
            configureJob(jobBuilder);
            var triggerBuilder = TriggerBuilder.Create();
            configureTrigger(triggerBuilder);
            // The job and its trigger are added in one call.
            return _scheduler.ScheduleJob(jobBuilder.Build(), triggerBuilder.Build());
        }

        public Task UnscheduleAsync(TriggerKey triggerKey)
        {
            return _scheduler.UnscheduleJob(triggerKey);
        }
    }

    /// <summary>
    /// Creates the jobs that Quartz fires from the ABP container.
    /// </summary>
    public class AbpQuartzJobFactory : global::Quartz.Spi.IJobFactory
    {
        private readonly IIocResolver _iocResolver;

        public AbpQuartzJobFactory(IIocResolver iocResolver)
        {
            _iocResolver = iocResolver;
        }

        public IJob NewJob(global::Quartz.Spi.TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // Resolves by the runtime job type in the fired bundle, so every job type that is
            // scheduled must be registered in the container.
            return (IJob)_iocResolver.Resolve(bundle.JobDetail.JobType);
        }

        public void ReturnJob(IJob job)
        {
            // Each resolved job is released here, so the container can dispose of what it created
            // for that job.
            _iocResolver.Release(job);
        }
    }
}
