/*
 * Looks up resource definitions. A lookup by key returns the current tenant's own definition if
 * there is one, and a common definition otherwise. The result is mapped to a cache item, so
 * callers never hold the tracked entity. A lookup by id returns the entity under the filters in
 * force.
 */
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.ObjectMapping;
using Bpm.Resources.Cache;

namespace Bpm.Resources
{
    public interface IResourceDefinitionManager : IDomainService
    {
        ResourceDefinitionCacheItem GetByKey(string resourceKey);

        DynamicEntityDefinition GetById(int id);
    }

    public class ResourceDefinitionManager : DomainService, IResourceDefinitionManager
    {
        private readonly IRepository<DynamicEntityDefinition, int> _definitionRepository;
        private readonly IObjectMapper _objectMapper;

        public ResourceDefinitionManager(IRepository<DynamicEntityDefinition, int> definitionRepository, IObjectMapper objectMapper)
        {
            _definitionRepository = definitionRepository;
            _objectMapper = objectMapper;
        }

        /// <summary>
        /// The definition with this key, of the current tenant or a common one.
        /// </summary>
        public ResourceDefinitionCacheItem GetByKey(string resourceKey)
        {
            // The tenant id is read before the tenant filter is lifted.
            var tenantId = CurrentUnitOfWork.GetTenantId();
            // With the filter lifted, common definitions stored under other tenants become visible
            // too. The using scope restores the filter.
            using (CurrentUnitOfWork.DisableFilter(Abp.Domain.Uow.AbpDataFilters.MayHaveTenant))
            {
                // Sorting on the bool puts true first. For example, if tenant 5 has key "order"
                // and a common "order" also exists, tenant 5's row wins. When several rows tie,
                // which one is returned is not fixed.
                var definition = _definitionRepository.GetAll()
                    .Where(d => d.Key == resourceKey && (d.TenantId == tenantId || d.IsCommon))
                    .OrderByDescending(d => d.TenantId == tenantId)
                    .FirstOrDefault();
                // Returns null when no row matches.
                return definition == null ? null : _objectMapper.Map<ResourceDefinitionCacheItem>(definition);
            }
        }

        public DynamicEntityDefinition GetById(int id)
        {
            // Returns null when the id is missing or is hidden by the active filters.
            return _definitionRepository.FirstOrDefault(id);
        }
    }
}
