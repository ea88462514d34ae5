using Abp.Domain.Uow;
using Bpm.Workflow.Engine.Service;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class FoundationTests : BpmTestBase
    {
        [Fact]
        public void Module_boots_and_stores_processes_and_app_instances()
        {
            Assert.NotNull(Resolve<IWorkflowService>());
            var (processId, appInstanceId) = Uow(() => (
                Repository<Process>().InsertAndGetId(new Process { ProcessGuid = "foundation", Version = "1", ProcessName = "Foundation" }),
                Repository<AppInstance>().InsertAndGetId(new AppInstance { AppCode = "F", Document = "{}" })));

            Uow(() =>
            {
                Assert.Equal("Foundation", Repository<Process>().Get(processId).ProcessName);
                Assert.Equal("F", Repository<AppInstance>().Get(appInstanceId).AppCode);
            });
        }

        [Fact]
        public void Tenant_filter_hides_another_tenants_rows_until_disabled()
        {
            var id = Uow(() => Repository<AppInstance>().InsertAndGetId(new AppInstance { TenantId = 2, AppCode = "T2" }), 2);

            Uow(() =>
            {
                Assert.Null(Repository<AppInstance>().FirstOrDefault(id));
                using (Resolve<IUnitOfWorkManager>().Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    Assert.Equal("T2", Repository<AppInstance>().Get(id).AppCode);
                }
            }, 1);
        }
    }
}
