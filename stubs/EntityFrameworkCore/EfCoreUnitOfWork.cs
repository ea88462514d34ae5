// Stand-in for Abp.EntityFrameworkCore's unit of work: creates each DbContext on first use, opens a
// transaction on it, saves and commits on Complete.
using Abp.Dependency;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.Domain.Uow
{
    public class EfCoreUnitOfWork : UnitOfWorkBase, ITransientDependency
    {
        private readonly IIocResolver _iocResolver;
        private readonly Dictionary<Type, DbContext> _activeDbContexts = new Dictionary<Type, DbContext>();

        public EfCoreUnitOfWork(
            IIocResolver iocResolver,
            IConnectionStringResolver connectionStringResolver,
            IUnitOfWorkDefaultOptions defaultOptions,
            IUnitOfWorkFilterExecuter filterExecuter)
            : base(connectionStringResolver, defaultOptions, filterExecuter)
        {
            _iocResolver = iocResolver;
        }

        public TDbContext GetOrCreateDbContext<TDbContext>() where TDbContext : DbContext
        {
            // Contexts are keyed by type alone, and each new one opens its own transaction. ABP's
            // unit of work keys them by type and connection string, and can share one transaction
            // among contexts on the same connection.
            if (!_activeDbContexts.TryGetValue(typeof(TDbContext), out var dbContext))
            {
                dbContext = _iocResolver.Resolve<TDbContext>();
                if (Options.IsTransactional != false)
                {
                    dbContext.Database.BeginTransaction();
                }
                _activeDbContexts[typeof(TDbContext)] = dbContext;
            }
            return (TDbContext)dbContext;
        }

        public override void SaveChanges()
        {
            foreach (var dbContext in _activeDbContexts.Values) dbContext.SaveChanges();
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var dbContext in _activeDbContexts.Values) await dbContext.SaveChangesAsync();
        }

        protected override void CompleteUow()
        {
            SaveChanges();
            foreach (var dbContext in _activeDbContexts.Values) dbContext.Database.CurrentTransaction?.Commit();
        }

        protected override async Task CompleteUowAsync()
        {
            await SaveChangesAsync();
            foreach (var dbContext in _activeDbContexts.Values)
            {
                if (dbContext.Database.CurrentTransaction != null) await dbContext.Database.CurrentTransaction.CommitAsync();
            }
        }

        protected override void DisposeUow()
        {
            foreach (var dbContext in _activeDbContexts.Values)
            {
                _iocResolver.Release(dbContext);
                dbContext.Dispose();
            }
            _activeDbContexts.Clear();
        }
    }
}
