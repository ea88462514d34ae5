/*
 * Maps the engine's process, instance, transition, task, variable, app, user and resource entities
 * to PostgreSQL tables through EF Core within ABP. Besides ABP's own model configuration it adds
 * three non-unique composite indexes: process by GUID and version, activity instances by process
 * instance and state, and tasks by app instance and state.
 */
using Abp.EntityFrameworkCore;
using Bpm.Apps;
using Bpm.Authorization.Users;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Bpm.EntityFrameworkCore
{
    public class BpmDbContext : AbpDbContext
    {
        public DbSet<Process> Processes { get; set; }
        public DbSet<ProcessInstance> ProcessInstances { get; set; }
        public DbSet<ActivityInstance> ActivityInstances { get; set; }
        public DbSet<TransitionInstance> TransitionInstances { get; set; }
        public DbSet<TaskEntity> Tasks { get; set; }
        public DbSet<ProcessVariable> ProcessVariables { get; set; }
        public DbSet<App> Apps { get; set; }
        public DbSet<AppInstance> AppInstances { get; set; }
        public DbSet<AppTaskDynamicProperty> AppTaskDynamicProperties { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<UserOrganizationUnit> UserOrganizationUnits { get; set; }
        public DbSet<DynamicEntity> DynamicEntities { get; set; }
        public DbSet<DynamicEntityDefinition> DynamicEntityDefinitions { get; set; }

        public BpmDbContext(DbContextOptions<BpmDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The index is not unique, so the database does not reject two processes with the same
            // GUID and version.
            modelBuilder.Entity<Process>().HasIndex(p => new { p.ProcessGuid, p.Version });
            modelBuilder.Entity<ActivityInstance>().HasIndex(a => new { a.ProcessInstanceId, a.ActivityState });
            modelBuilder.Entity<TaskEntity>().HasIndex(t => new { t.AppInstanceId, t.TaskState });
            // The base call comes after the indexes and applies ABP's own model setup, including
            // its tenant and soft-delete query filters.
            base.OnModelCreating(modelBuilder);
        }
    }
}
