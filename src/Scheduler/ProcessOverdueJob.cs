/*
 * Records that a running process instance's overdue timer fired by setting its timer status to
 * Completed with a UTC time. The MayHaveTenant filter is disabled, and the tenant is matched
 * explicitly against the job arguments.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Timing;
using System.Linq;

namespace Bpm.Workflow.Engine.Scheduler
{
    public class ProcessOverdueJob : BackgroundJob<ProcessOverdueJobArgs>, ITransientDependency
    {
        private readonly IRepository<ProcessInstance, long> _processInstanceRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public ProcessOverdueJob(IRepository<ProcessInstance, long> processInstanceRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _processInstanceRepository = processInstanceRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }
        [UnitOfWork]
        public override void Execute(ProcessOverdueJobArgs args)
        {
            /* AbpSession doesn't work in the background , because HttpContext.Current does not exist in background */
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                // find the process instance
                var process = _processInstanceRepository.GetAll()
                    .Where(pi => pi.Id == args.ProcessInstanceId && pi.TenantId == args.TenantId && pi.ProcessState == ProcessState.Running)
                    .FirstOrDefault();

                // A process that is no longer running, or that belongs to another tenant, is left
                // untouched.
                if (process != null)
                {
                    // Only the timer fields change; ProcessState stays as it was, and the update
                    // is saved with the surrounding unit of work.
                    process.JobTimerStatus = JobTimerStatus.Completed;
                    process.JobTimerTreatedDateTime = Clock.Now.ToUniversalTime();
                    _processInstanceRepository.Update(process);
                }
            }
        }
    }
}
