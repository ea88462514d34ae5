/*
 * Runs the caller's functions registered for one EventFireType. Each function gets a
 * DelegateContext filled from the process instance and its newest activity instance, plus an
 * ActivityDelegateService bound to that context. The lookup and the calls share one unit of work,
 * with the MayHaveTenant filter disabled only around the lookup. Complete is reached only if no
 * function throws.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Bpm.Workflow.Engine.Delegate
{
    public static class DelegateExecutor
    {
        /// <summary>
        /// Calls each function subscribed to the event with the context of the process instance and
        /// a delegate service over it; returns false when one of them returned false.
        /// </summary>
        public static bool InvokeExternalDelegate(IIocResolver iocResolver, EventFireType eventType, DelegateEventList delegateEventList, long processInstanceId)
        {
            // Registration order is kept. A null list or no matching entry returns true without
            // opening a unit of work.
            var delegates = delegateEventList?.Where(d => d.Key == eventType).Select(d => d.Value).ToList();
            if (delegates == null || delegates.Count == 0) return true;

            using var unitOfWorkManager = iocResolver.ResolveAsDisposable<IUnitOfWorkManager>();
            using var unitOfWork = unitOfWorkManager.Object.Begin();
            var context = new DelegateContext { ProcessInstanceId = processInstanceId };
            using (unitOfWorkManager.Object.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                using var processInstances = iocResolver.ResolveAsDisposable<IRepository<ProcessInstance, long>>();
                using var activityInstances = iocResolver.ResolveAsDisposable<IRepository<ActivityInstance, long>>();
                // ABP's FirstOrDefault by Id gives null for an unknown instance; the context then
                // carries only ProcessInstanceId.
                var processInstance = processInstances.Object.FirstOrDefault(processInstanceId);
                if (processInstance != null)
                {
                    context.AppInstanceId = processInstance.AppInstanceId;
                    context.ProcessGuid = processInstance.ProcessGuid;
                    // A version that does not parse as an integer becomes 0 in the context.
                    context.ProcessVersion = int.TryParse(processInstance.Version, out var version) ? version : 0;
                    // The activity instance with the highest Id stands for the current activity;
                    // with none, the three activity fields stay null.
                    var activity = activityInstances.Object.GetAll()
                        .Where(a => a.ProcessInstanceId == processInstanceId)
                        .OrderByDescending(a => a.Id)
                        .FirstOrDefault();
                    context.ActivityGuid = activity?.ActivityGuid;
                    context.ActivityName = activity?.ActivityName;
                    context.ActivityCode = activity?.ActivityCode;
                }
            }
            var delegateService = new ActivityDelegateService(iocResolver, context);
            var result = true;
            foreach (var function in delegates)
            {
                // &= runs every function even after one has returned false, and a single false
                // makes the overall result false. An exception skips Complete, so the unit of
                // work's changes are not committed.
                result &= function(context, delegateService);
            }
            unitOfWork.Complete();
            return result;
        }
    }
}
