/*
 * Boots the module through BpmTestBase and checks that Process and AppInstance rows written in one
 * unit of work can be read back in another.
 */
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

            // A second unit reads the rows, so the first unit's Complete must have saved them.
            Uow(() =>
            {
                Assert.Equal("Foundation", Repository<Process>().Get(processId).ProcessName);
                Assert.Equal("F", Repository<AppInstance>().Get(appInstanceId).AppCode);
            });
        }
    }
}
