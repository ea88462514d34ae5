using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.TestBase;
using Bpm;
using Bpm.EntityFrameworkCore;
using Bpm.Workflow.Engine;
using Microsoft.EntityFrameworkCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bpm.Workflow.Engine.Tests.Infrastructure
{
    [DependsOn(typeof(AbpTestBaseModule), typeof(BpmWorkflowEngineApplicationModule))]
    public class BpmTestModule : AbpModule
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("BPM_CONNECTION") ?? BpmCoreModule.DefaultConnectionString;

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = ConnectionString;
            // Tests run background jobs themselves, with the args the engine enqueued.
            Configuration.BackgroundJobs.IsJobExecutionEnabled = false;
        }
    }

    /// <summary>
    /// Boots the module once for the test run, on a freshly created database.
    /// </summary>
    public abstract class BpmTestBase
    {
        private static readonly Lazy<AbpBootstrapper> Bootstrapper = new Lazy<AbpBootstrapper>(() =>
        {
            using (var dbContext = new BpmDbContext(new DbContextOptionsBuilder<BpmDbContext>().UseNpgsql(BpmTestModule.ConnectionString).Options))
            {
                dbContext.Database.EnsureDeleted();
            }
            var bootstrapper = AbpBootstrapper.Create<BpmTestModule>();
            bootstrapper.Initialize();
            return bootstrapper;
        });

        protected BpmTestBase()
        {
            _ = Bootstrapper.Value;
        }

        protected static T Resolve<T>() => IocManager.Instance.Resolve<T>();

        protected static IRepository<TEntity, long> Repository<TEntity>() where TEntity : class, Abp.Domain.Entities.IEntity<long> =>
            Resolve<IRepository<TEntity, long>>();

        protected static T Uow<T>(Func<T> action, int? tenantId = null)
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            using var unitOfWork = unitOfWorkManager.Begin();
            using (unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var result = action();
                unitOfWork.Complete();
                return result;
            }
        }

        protected static void Uow(Action action, int? tenantId = null) => Uow(() => { action(); return true; }, tenantId);

        protected static async Task<T> UowAsync<T>(Func<Task<T>> action, int? tenantId = null)
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            using var unitOfWork = unitOfWorkManager.Begin();
            using (unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var result = await action();
                await unitOfWork.CompleteAsync();
                return result;
            }
        }
    }
}
