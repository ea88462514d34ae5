using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Bpm.Resource;

namespace Bpm.Resources
{
    public interface IResourceManager : IDomainService
    {
        /// <summary>
        /// The document with this id among the current tenant's, or null.
        /// </summary>
        DynamicEntity Get(long id);

        /// <summary>
        /// The document with this id under the filters in force, or null.
        /// </summary>
        DynamicEntity GetById(long id);

        void Delete(long id);
    }

    public class ResourceManager : DomainService, IResourceManager
    {
        private readonly IRepository<DynamicEntity, long> _entityRepository;

        public ResourceManager(IRepository<DynamicEntity, long> entityRepository)
        {
            _entityRepository = entityRepository;
        }

        public DynamicEntity Get(long id)
        {
            using (CurrentUnitOfWork.EnableFilter(AbpDataFilters.MayHaveTenant))
            {
                return _entityRepository.FirstOrDefault(id);
            }
        }

        public DynamicEntity GetById(long id)
        {
            return _entityRepository.FirstOrDefault(id);
        }

        public void Delete(long id)
        {
            _entityRepository.Delete(id);
        }
    }
}
