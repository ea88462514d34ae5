/*
 * Configures the engine's foundation across ABP's startup phases and stops what it started on
 * shutdown. PreInitialize sets global options, the connection string, a fallback logger,
 * localization, the notification store and an AutoMapper map. Initialize registers the Npgsql
 * DbContext from the final connection string and a Quartz scheduler. PostInitialize needs both
 * registrations: it creates the schema when missing, starts the scheduler, then schedules the
 * timer jobs.
 */
using System.Reflection;
using Abp;
using Abp.AutoMapper;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Abp.Json;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Notifications;
using Abp.Threading;
using Abp.Timing;
using Bpm.EntityFrameworkCore;
using Bpm.Quartz;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Bpm.Workflow.Engine.Business.Manager;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Quartz.Impl;

namespace Bpm
{
    /// <summary>
    /// The engine's foundation: PostgreSQL through EF Core, the "Bpm" localization source, the UTC
    /// clock, notifications and the Quartz scheduler.
    /// </summary>
    [DependsOn(typeof(AbpAutoMapperModule), typeof(AbpEntityFrameworkCoreModule))]
    public class BpmCoreModule : AbpModule
    {
        /// <summary>
        /// The source name that the notifier and the domain services use to look up their texts.
        /// </summary>
        public const string LocalizationSourceName = "Bpm";

        /// <summary>
        /// The fallback connection to a local database. A dependent module's PreInitialize runs
        /// later and can set DefaultNameOrConnectionString again.
        /// </summary>
        public const string DefaultConnectionString = "Host=localhost;Port=5432;Database=bpm;Username=postgres;Password=postgres";

        public override void PreInitialize()
        {
            // Npgsql writes timestamptz only from UTC values.
            Clock.Provider = ClockProviders.Utc;
            // ABP reads stored job args with Newtonsoft; writing them with it too keeps the args'
            // JObject and JToken members (System.Text.Json writes them as empty arrays).
            JsonExtensions.UseNewtonsoft = true;
            Configuration.DefaultNameOrConnectionString = DefaultConnectionString;
            if (!IocManager.IsRegistered<Castle.Core.Logging.ILogger>())
            {
                // Services take a logger in their constructors; a host without a logging facility gets none.
                IocManager.IocContainer.Register(Component.For<Castle.Core.Logging.ILogger>().Instance(Castle.Core.Logging.NullLogger.Instance));
            }
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    LocalizationSourceName,
                    new XmlEmbeddedFileLocalizationDictionaryProvider(Assembly.GetExecutingAssembly(), "Bpm.Workflow.Engine.Localization")));
            // Registered as a singleton, so every resolve shares one store instance.
            Configuration.ReplaceService<INotificationStore, InMemoryNotificationStore>(DependencyLifeStyle.Singleton);
            // Adds the map from DynamicEntityDefinition to ResourceDefinitionCacheItem to the
            // AutoMapper configuration.
            Configuration.Modules.AbpAutoMapper().Configurators.Add(config =>
                config.CreateMap<DynamicEntityDefinition, ResourceDefinitionCacheItem>());
        }

        public override void Initialize()
        {
            // The options are built in Initialize, after every module's PreInitialize has run, so
            // they pick up a connection string that a dependent module set.
            var options = new DbContextOptionsBuilder<BpmDbContext>()
                .UseNpgsql(Configuration.DefaultNameOrConnectionString)
                .Options;
            AbpEntityFrameworkCoreModule.RegisterDbContext(IocManager, options);

            // Quartz keeps schedulers by instance name within a process, so a new GUID in the name
            // gives each initialization its own scheduler; two threads run jobs. RunSync blocks
            // because module startup is synchronous.
            var scheduler = AsyncHelper.RunSync(() => new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "BpmScheduler-" + Guid.NewGuid().ToString("N"),
                ["quartz.threadPool.threadCount"] = "2"
            }).GetScheduler());
            // The job factory is set before the scheduler is started in PostInitialize.
            scheduler.JobFactory = new AbpQuartzJobFactory(IocManager);
            // Registered as a fixed instance, so PostInitialize and Shutdown resolve this same
            // scheduler.
            IocManager.IocContainer.Register(Component.For<IScheduler>().Instance(scheduler));
        }

        public override void PostInitialize()
        {
            using (var dbContext = IocManager.ResolveAsDisposable<BpmDbContext>())
            {
                // EnsureCreated creates tables only when the database is missing or has none;
                // later model changes are not applied to an existing schema.
                dbContext.Object.Database.EnsureCreated();
            }
            var scheduler = IocManager.Resolve<IScheduler>();
            // The scheduler is started before the timer jobs are added.
            AsyncHelper.RunSync(() => scheduler.Start());
            // ResolveAsDisposable releases the manager from the container once scheduling returns.
            using (var timerProcessJobManager = IocManager.ResolveAsDisposable<TimerProcessJobManager>())
            {
                AsyncHelper.RunSync(() => timerProcessJobManager.Object.ScheduleAllTask());
            }
        }

        public override void Shutdown()
        {
            // Shutdown(true) waits for running jobs to finish before the scheduler stops.
            AsyncHelper.RunSync(() => IocManager.Resolve<IScheduler>().Shutdown(true));
        }
    }
}
