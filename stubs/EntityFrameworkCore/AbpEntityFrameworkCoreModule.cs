// Stand-in for Abp.EntityFrameworkCore's module: registers the unit of work, the DbContext provider,
// and a DbContext with a repository for every DbSet it declares.
using System.Reflection;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Repositories;
using Abp.Modules;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.ReplaceService<IUnitOfWork, EfCoreUnitOfWork>(DependencyLifeStyle.Transient);
        }

        public override void Initialize()
        {
            IocManager.IocContainer.Register(
                Component.For(typeof(IDbContextProvider<>))
                    .ImplementedBy(typeof(UnitOfWorkDbContextProvider<>))
                    .LifestyleTransient());
        }

        /// <summary>
        /// ABP's module finds each DbContext and registers its repositories on its own. In this
        /// stub they exist only for a context passed to this method, and a DbSet entity that
        /// implements no IEntity&lt;&gt; makes First throw.
        /// </summary>
        public static void RegisterDbContext<TDbContext>(IIocManager iocManager, DbContextOptions<TDbContext> options)
            where TDbContext : DbContext
        {
            iocManager.IocContainer.Register(
                Component.For<DbContextOptions<TDbContext>>().Instance(options),
                Component.For<TDbContext>().LifestyleTransient());

            var dbSets = typeof(TDbContext).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>));
            foreach (var dbSet in dbSets)
            {
                var entityType = dbSet.PropertyType.GetGenericArguments()[0];
                var keyType = entityType.GetInterfaces()
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))
                    .GetGenericArguments()[0];
                var implementation = typeof(EfCoreRepositoryBase<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                var services = new List<Type> { typeof(IRepository<,>).MakeGenericType(entityType, keyType) };
                if (keyType == typeof(int)) services.Add(typeof(IRepository<>).MakeGenericType(entityType));
                iocManager.IocContainer.Register(Component.For(services).ImplementedBy(implementation).LifestyleTransient());
            }
        }
    }
}
