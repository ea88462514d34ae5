// Stand-in for Abp.EntityFrameworkCore (not served by any registry here): gives the DbContext of
// the current unit of work.
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// ABP's interface also offers an overload that takes a multi-tenancy side. This stub has only
    /// the parameterless GetDbContext.
    /// </summary>
    public interface IDbContextProvider<out TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();
    }

    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly Abp.Domain.Uow.ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        public UnitOfWorkDbContextProvider(Abp.Domain.Uow.ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        public TDbContext GetDbContext()
        {
            var unitOfWork = _currentUnitOfWorkProvider.Current as Abp.Domain.Uow.EfCoreUnitOfWork;
            if (unitOfWork == null)
            {
                throw new AbpException("A DbContext can only be used inside a unit of work.");
            }
            return unitOfWork.GetOrCreateDbContext<TDbContext>();
        }
    }
}
