/*
 * Sets up the shared fixture for the engine tests. BpmTestModule configures the ABP module for
 * PostgreSQL, with multi-tenancy on and job execution off. BpmTestBase boots the module once per
 * run, deleting the database first. Its static helpers import definitions, create app instances,
 * start and run processes as a given user, and read tasks and activity instances. Each helper
 * wraps its work in Uow or UowAsync, so every call commits in its own unit of work under a chosen
 * tenant. RecordingJobStore and TestBackgroundJobManager let tests read enqueued job args and run
 * jobs on demand, and parallel runs are off because all tests share one database and static state.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.TestBase;
using Abp.Threading.Timers;
using Bpm;
using Bpm.Authorization.Users;
using Bpm.EntityFrameworkCore;
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Service;
using Microsoft.EntityFrameworkCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bpm.Workflow.Engine.Tests.Infrastructure
{
    [DependsOn(typeof(AbpTestBaseModule), typeof(BpmWorkflowEngineApplicationModule))]
    public class BpmTestModule : AbpModule
    {
        /// <summary>
        /// BPM_CONNECTION overrides the core module's default, and the same value feeds both the
        /// boot and the EnsureDeleted context.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("BPM_CONNECTION") ?? BpmCoreModule.DefaultConnectionString;

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = ConnectionString;
            // Tenant rows are kept apart; work without a session tenant is the host's.
            Configuration.MultiTenancy.IsEnabled = true;
            // Tests run the stored jobs through ABP's job manager when they choose (RunJobs).
            Configuration.BackgroundJobs.IsJobExecutionEnabled = false;
            // Both services are singletons, so RunJobs resolves the same store and manager the
            // engine enqueues into. The cast in RunJobs depends on the second replacement.
            Configuration.ReplaceService<IBackgroundJobStore, RecordingJobStore>(DependencyLifeStyle.Singleton);
            Configuration.ReplaceService<IBackgroundJobManager, TestBackgroundJobManager>(DependencyLifeStyle.Singleton);
        }
    }

    /// <summary>
    /// ABP's job manager, whose polling pass the tests call themselves.
    /// </summary>
    public class TestBackgroundJobManager : BackgroundJobManager
    {
        public TestBackgroundJobManager(IIocResolver iocResolver, IBackgroundJobStore store, IBackgroundJobConfiguration configuration, AbpAsyncTimer timer)
            : base(iocResolver, store, configuration, timer)
        {
        }

        /// <summary>
        /// Exposes the base class's polling pass, so a test can run it at once instead of waiting
        /// for the timer.
        /// </summary>
        public Task RunWaitingJobsAsync()
        {
            return DoWorkAsync();
        }
    }

    /// <summary>
    /// Keeps every enqueued job, also those that wait for a later time.
    /// </summary>
    public class RecordingJobStore : InMemoryBackgroundJobStore, IBackgroundJobStore
    {
        /// <summary>
        /// The list is static and never cleared, so it holds jobs from every test in the run;
        /// readers therefore match by value, not by count.
        /// </summary>
        public static readonly List<BackgroundJobInfo> Enqueued = new List<BackgroundJobInfo>();

        /// <summary>
        /// new hides the base methods, and listing IBackgroundJobStore again makes interface calls
        /// map here. Every insert is therefore recorded before the base store keeps it.
        /// </summary>
        public new Task InsertAsync(BackgroundJobInfo jobInfo)
        {
            lock (Enqueued) Enqueued.Add(jobInfo);
            return base.InsertAsync(jobInfo);
        }

        public new void Insert(BackgroundJobInfo jobInfo)
        {
            // The sync path waits on the async one, so both paths record the job.
            InsertAsync(jobInfo).Wait();
        }

        /// <summary>
        /// The args of the enqueued jobs of this type, as ABP reads them back from its job store.
        /// </summary>
        public static List<TArgs> ArgsOf<TJob, TArgs>()
        {
            lock (Enqueued)
            {
                // JobType is matched by containment of the full name, so a stored name that
                // carries more, such as an assembly-qualified one, still matches. Each JobArgs
                // string is deserialized with Json.NET into TArgs.
                return Enqueued.Where(j => j.JobType.Contains(typeof(TJob).FullName))
                    .Select(j => Newtonsoft.Json.JsonConvert.DeserializeObject<TArgs>(j.JobArgs)).ToList();
            }
        }
    }

    /// <summary>
    /// Boots the module once for the test run, on a freshly created database.
    /// </summary>
    public abstract class BpmTestBase
    {
        private static readonly Lazy<AbpBootstrapper> Bootstrapper = new Lazy<AbpBootstrapper>(() =>
        {
            // EnsureDeleted, on an Npgsql context built from the same connection string, drops the
            // database so that no rows from an earlier run remain.
            using (var dbContext = new BpmDbContext(new DbContextOptionsBuilder<BpmDbContext>().UseNpgsql(BpmTestModule.ConnectionString).Options))
            {
                dbContext.Database.EnsureDeleted();
            }
            // Lazy runs this body only once, even when several test classes are constructed at the
            // same time.
            var bootstrapper = AbpBootstrapper.Create<BpmTestModule>();
            bootstrapper.Initialize();
            return bootstrapper;
        });

        protected BpmTestBase()
        {
            // xUnit builds a new instance for each test, so every test forces the boot before its
            // body runs; later reads return the cached bootstrapper.
            _ = Bootstrapper.Value;
        }

        protected static IWorkflowService Workflow => Resolve<IWorkflowService>();

        /// <summary>
        /// Runs the stored jobs the way a host's ABP does, until none waits.
        /// </summary>
        protected static void RunJobs()
        {
            var store = Resolve<IBackgroundJobStore>();
            // Each pass runs the manager's DoWorkAsync. The loop repeats while the store still
            // reports waiting jobs, for example jobs enqueued by a job that just ran.
            while (store.GetWaitingJobs(1000).Count > 0)
            {
                ((TestBackgroundJobManager)Resolve<IBackgroundJobManager>()).RunWaitingJobsAsync().Wait();
            }
        }

        protected static void Enqueue<TJob, TArgs>(TArgs args) where TJob : IBackgroundJobBase<TArgs>
        {
            // Jobs are run straight after enqueuing, so the job has been processed by the time
            // this returns.
            Resolve<IBackgroundJobManager>().Enqueue<TJob, TArgs>(args);
            RunJobs();
        }

        protected static string ReadData(string file)
        {
            // Files are read from Data under the test output folder, so definitions must be copied
            // there.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", file));
        }

        /// <summary>
        /// Imports a definition from tests/Data as version 1 of a new process.
        /// </summary>
        protected static string CreateProcess(string file, int? tenantId = null, ProcessStartType startType = ProcessStartType.None,
            string startExpression = null, ProcessStartType endType = ProcessStartType.None, string endExpression = null)
        {
            // The "N" format gives 32 hex digits with no hyphens. Putting them into the name and
            // code keeps each imported process distinct.
            var processGuid = Guid.NewGuid().ToString("N");
            // The tenant id is used twice: on the DTO and as the unit of work's tenant.
            Uow(() => Workflow.CreateProcess(new ProcessDto
            {
                ProcessGuid = processGuid,
                Version = "1",
                ProcessName = file + processGuid,
                ProcessCode = "code" + processGuid,
                TenantId = tenantId,
                StartType = (int)startType,
                StartExpression = startExpression,
                EndType = (int)endType,
                EndExpression = endExpression,
                XmlContent = ReadData(file)
            }), tenantId);
            return processGuid;
        }

        private static readonly Lazy<bool> Users = new Lazy<bool>(() =>
        {
            Uow(() =>
            {
                // Ids are set explicitly so tests can refer to 101 to 106 directly; the
                // surrounding Lazy keeps these inserts from running a second time.
                foreach (var (id, name) in new[] { (101L, "alice"), (102L, "bob"), (103L, "carol"), (104L, "dave"), (105L, "erin"), (106L, "frank") })
                {
                    Repository<User>().Insert(new User { Id = id, UserName = name, Name = name, FullName = name.ToUpper() });
                }
                // dave and frank share role 7, erin and frank share unit 5, and only dave is in
                // unit 9.
                Resolve<IRepository<UserRole, long>>().Insert(new UserRole { UserId = 104, RoleId = 7 });
                Resolve<IRepository<UserRole, long>>().Insert(new UserRole { UserId = 106, RoleId = 7 });
                Resolve<IRepository<UserOrganizationUnit, long>>().Insert(new UserOrganizationUnit { UserId = 105, OrganizationUnitId = 5 });
                Resolve<IRepository<UserOrganizationUnit, long>>().Insert(new UserOrganizationUnit { UserId = 106, OrganizationUnitId = 5 });
                Resolve<IRepository<UserOrganizationUnit, long>>().Insert(new UserOrganizationUnit { UserId = 104, OrganizationUnitId = 9 });
            });
            return true;
        });

        /// <summary>
        /// Host users 101 alice, 102 bob, 103 carol, 104 dave (role 7, unit 9), 105 erin (unit 5),
        /// 106 frank (role 7, unit 5).
        /// </summary>
        protected static void EnsureUsers()
        {
            // Reading the value runs the inserts once, in a unit with no tenant, which is the
            // host's.
            _ = Users.Value;
        }

        protected static long NewAppInstance(string processGuid, int? tenantId = null, string document = "{}")
        {
            // ProcessVersion "1" matches the version that CreateProcess imports and Start uses.
            return Uow(() => Repository<AppInstance>().InsertAndGetId(new AppInstance
            {
                TenantId = tenantId, AppCode = "APP", ProcessGuid = processGuid, ProcessVersion = "1", Document = document
            }), tenantId);
        }

        protected static WfExecutedResult Start(string processGuid, long appInstanceId, long userId = 101, string userName = "alice")
        {
            // Blocks on the async start. The user defaults to alice, 101, and the app is named
            // "App" with code "APP", as in Run.
            return UowAsync(() => Workflow.CreateRunner(userId, userName).UseApp(appInstanceId, "App", "APP")
                .UseProcess(processGuid, "1").StartAsync()).Result;
        }

        /// <summary>
        /// The user runs their ready task of the app instance, with conditions and next performers.
        /// </summary>
        protected static WfExecutedResult Run(string processGuid, long appInstanceId, long userId, string userName,
            IDictionary<string, string> conditions = null, IDictionary<string, PerformerList> next = null)
        {
            return UowAsync(() =>
            {
                var service = Workflow.CreateRunner(userId, userName).UseApp(appInstanceId, "App", "APP").UseProcess(processGuid, "1").IfCondition(conditions);
                // Next performers are set only when given; otherwise the run goes without them.
                if (next != null) service.NextStep(next);
                return service.RunAsync();
            }).Result;
        }

        protected static WfAppRunner Runner(string processGuid, long appInstanceId, long userId, string userName)
        {
            // A plain runner with no next performers. Tests that need performers set
            // NextActivityPerformers or call NextStep.
            return new WfAppRunner
            {
                ProcessGuid = processGuid, Version = "1", AppInstanceId = appInstanceId, AppName = "App", UserId = userId, UserName = userName
            };
        }

        protected static List<TaskEntity> Tasks(long appInstanceId)
        {
            // Rows are ordered by Id, which is creation order, so Last is the newest row.
            return Uow(() => Repository<TaskEntity>().GetAll().Where(t => t.AppInstanceId == appInstanceId).OrderBy(t => t.Id).ToList());
        }

        protected static List<ActivityInstance> Activities(long appInstanceId)
        {
            return Uow(() => Repository<ActivityInstance>().GetAll().Where(a => a.AppInstanceId == appInstanceId).OrderBy(a => a.Id).ToList());
        }

        protected static T Resolve<T>()
        {
            return IocManager.Instance.Resolve<T>();
        }

        protected static IRepository<TEntity, long> Repository<TEntity>() where TEntity : class, Abp.Domain.Entities.IEntity<long>
        {
            return Resolve<IRepository<TEntity, long>>();
        }

        protected static T Uow<T>(Func<T> action, int? tenantId = null)
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            // The using declaration disposes the unit when the method ends. If action throws,
            // Complete is skipped.
            using var unitOfWork = unitOfWorkManager.Begin();
            // A null tenant id selects the host. This scope is disposed before the unit because it
            // is the inner using.
            using (unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var result = action();
                unitOfWork.Complete();
                return result;
            }
        }

        protected static void Uow(Action action, int? tenantId = null)
        {
            // Reuses the generic overload so the unit handling stays the same; the returned true
            // is discarded.
            Uow(() => { action(); return true; }, tenantId);
        }

        protected static async Task<T> UowAsync<T>(Func<Task<T>> action, int? tenantId = null)
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            using var unitOfWork = unitOfWorkManager.Begin();
            using (unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                // The action and CompleteAsync are both awaited inside the tenant scope, and
                // callers block on Result.
                var result = await action();
                await unitOfWork.CompleteAsync();
                return result;
            }
        }
    }
}
