/*
 * Reads apps and their per-activity task settings for the workflow engine. The process lookup
 * turns the tenant filter off and compares the tenant id itself, so a null tenant id matches only
 * apps whose TenantId is null.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;

namespace Bpm.Apps
{
    public class AppManager : DomainService
    {
        private readonly IRepository<App, long> _appRepository;
        private readonly IRepository<AppTaskDynamicProperty, long> _propertyRepository;

        public AppManager(IRepository<App, long> appRepository, IRepository<AppTaskDynamicProperty, long> propertyRepository)
        {
            _appRepository = appRepository;
            _propertyRepository = propertyRepository;
        }

        /// <summary>
        /// The tenant's apps that run the given process version.
        /// </summary>
        public List<App> GetAppByProcessFromDatabase(int? tenantId, string processGuid, string processVersion)
        {
            // With the MayHaveTenant filter off, the explicit TenantId comparison decides which
            // apps are returned, not the session's current tenant.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                return _appRepository.GetAll()
                    .Where(a => a.TenantId == tenantId && a.ProcessGuid == processGuid && a.ProcessVersion == processVersion)
                    .OrderBy(a => a.Id)
                    .ToList();
            }
        }

        public Task<AppTaskDynamicProperty> GetAppTaskDynamicProperty(long appId, string activityGuid)
        {
            // Yields null when the app has no settings row for that activity.
            return _propertyRepository.FirstOrDefaultAsync(p => p.AppId == appId && p.ActivityGuid == activityGuid);
        }
    }
}
