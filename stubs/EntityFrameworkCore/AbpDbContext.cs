// Stand-in for Abp.EntityFrameworkCore's AbpDbContext: applies the soft-delete and may-have-tenant
// data filters of the current unit of work, and sets audit fields and soft delete on save.
using System.Linq.Expressions;
using System.Reflection;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext : DbContext
    {
        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        protected AbpDbContext(DbContextOptions options) : base(options)
        {
        }

        protected virtual bool IsSoftDeleteFilterEnabled =>
            CurrentUnitOfWorkProvider?.Current?.IsFilterEnabled(AbpDataFilters.SoftDelete) == true;

        protected virtual bool IsMayHaveTenantFilterEnabled =>
            CurrentUnitOfWorkProvider?.Current?.IsFilterEnabled(AbpDataFilters.MayHaveTenant) == true;

        protected virtual int? CurrentTenantId =>
            CurrentUnitOfWorkProvider?.Current != null ? CurrentUnitOfWorkProvider.Current.GetTenantId() : AbpSession.TenantId;

        private static readonly MethodInfo ConfigureFiltersMethod =
            typeof(AbpDbContext).GetMethod(nameof(ConfigureFilters), BindingFlags.Instance | BindingFlags.NonPublic);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                ConfigureFiltersMethod.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        protected void ConfigureFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> softDelete = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted");
                modelBuilder.Entity<TEntity>().HasQueryFilter(AbpDataFilters.SoftDelete, softDelete);
            }
            // Only ISoftDelete and IMayHaveTenant entities get filters here. ABP's AbpDbContext
            // also filters IMustHaveTenant entities by the current tenant.
            if (typeof(IMayHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> mayHaveTenant = e => !IsMayHaveTenantFilterEnabled || EF.Property<int?>(e, "TenantId") == CurrentTenantId;
                modelBuilder.Entity<TEntity>().HasQueryFilter(AbpDataFilters.MayHaveTenant, mayHaveTenant);
            }
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Unlike ABP's AbpDbContext, this sets only audit fields, a missing MayHaveTenant id and
        /// soft deletion. It neither fills TenantId on IMustHaveTenant entities nor publishes
        /// entity change or domain events.
        /// </summary>
        protected virtual void ApplyAbpConcepts()
        {
            var userId = AbpSession?.UserId;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        if (entry.Entity is IHasCreationTime hasCreationTime && hasCreationTime.CreationTime == default)
                            hasCreationTime.CreationTime = Clock.Now;
                        if (entry.Entity is ICreationAudited creationAudited && creationAudited.CreatorUserId == null)
                            creationAudited.CreatorUserId = userId;
                        if (entry.Entity is IMayHaveTenant mayHaveTenant && mayHaveTenant.TenantId == null && IsMayHaveTenantFilterEnabled)
                            mayHaveTenant.TenantId = CurrentTenantId;
                        break;
                    case EntityState.Modified:
                        if (entry.Entity is IHasModificationTime hasModificationTime)
                            hasModificationTime.LastModificationTime = Clock.Now;
                        if (entry.Entity is IModificationAudited modificationAudited)
                            modificationAudited.LastModifierUserId = userId;
                        break;
                    case EntityState.Deleted:
                        if (entry.Entity is ISoftDelete softDelete)
                        {
                            entry.State = EntityState.Modified;
                            softDelete.IsDeleted = true;
                            if (entry.Entity is IHasDeletionTime hasDeletionTime)
                                hasDeletionTime.DeletionTime = Clock.Now;
                            if (entry.Entity is IDeletionAudited deletionAudited)
                                deletionAudited.DeleterUserId = userId;
                        }
                        break;
                }
            }
        }
    }
}
