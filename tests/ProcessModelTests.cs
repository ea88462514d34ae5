/*
 * Checks how the workflow facade handles process definitions. This covers storing definitions,
 * looking them up by guid, version, name, code, id and message topic, replacing their XML, and
 * importing, upgrading and deleting them. It also covers validation errors, caching across units
 * of work, model navigation through gateways and sub-processes, and expanding performers into
 * users. Definitions come from BPMN files read by ReadData and registered by CreateProcess. Reads
 * and writes run in separate Uow calls, and the cache test relies on that split: a change becomes
 * visible to later calls only after it is committed and the cache is reset.
 */
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class ProcessModelTests : BpmTestBase
    {
        [Fact]
        public void Definitions_are_stored_looked_up_and_deleted()
        {
            // A message start is needed so GetByMessage can find the process. nameof keeps the
            // topic unique to this test.
            var guid = CreateProcess("linear.bpmn", startType: ProcessStartType.Message, startExpression: "topic-" + nameof(Definitions_are_stored_looked_up_and_deleted));
            Uow(() =>
            {
                var process = Workflow.GetProcess(guid);
                // Assert.Same checks reference identity, so both lookups hand back one shared
                // instance.
                Assert.Same(process, Workflow.GetProcessByVersion(guid, "1"));
                Assert.Equal(process.Id, Workflow.GetProcessByName(process.ProcessName).Id);
                Assert.Equal(process.Id, Workflow.GetProcessByCode(process.ProcessCode).Id);
                Assert.Equal(process.Id, Workflow.GetProcessById(process.Id).Id);
                Assert.Equal(process.Id, Workflow.GetProcessUsing(guid).Id);
                Assert.Contains(Workflow.GetProcessList(), p => p.ProcessGuid == guid);
                // The simple list leaves XmlContent null, while GetProcessFile returns the XML.
                Assert.Null(Workflow.GetProcessListSimple().Single(p => p.ProcessGuid == guid).XmlContent);
                Assert.Contains("Process_linear", Workflow.GetProcessFile(guid, "1").XmlContent);
                Assert.Contains("Process_linear", Workflow.GetProcessFileById(process.Id).XmlContent);
                Assert.Equal(process.Id, Resolve<Business.Manager.ProcessManager>().GetByMessage("topic-" + nameof(Definitions_are_stored_looked_up_and_deleted), null).Id);

                // Replaces version 1's XML in place; the following read sees the gated definition.
                Workflow.SaveProcessFile(new ProcessDto { ProcessGuid = guid, Version = "1", XmlContent = ReadData("gated.bpmn") }).Wait();
                Assert.Contains("Process_gated", Workflow.GetProcessFile(guid, "1").XmlContent);
                // A pool save with one entry overwrites the same version back to linear.bpmn.
                Workflow.SaveProcessFilePool(new ProcessFilePool { ProcessFileList = { new ProcessFile { ProcessGuid = guid, Version = "1", XmlContent = ReadData("linear.bpmn") } } });
                Assert.Contains("Process_linear", Workflow.GetProcessFile(guid, "1").XmlContent);
            });

            // Importing without a guid returns an id, and the guid assigned on import is read back
            // through it.
            var importedGuid = Uow(() => Workflow.GetProcessById(Workflow.ImportProcess(new ProcessDto { Version = "1", XmlContent = ReadData("linear.bpmn") })).ProcessGuid);
            // Adds version 9 under the imported guid, next to version 1.
            var insertedId = Uow(() => Workflow.InsertProcess(new Process { ProcessGuid = importedGuid, Version = "9", XmlContent = ReadData("linear.bpmn") }));
            Uow(() =>
            {
                Assert.Equal("A", Workflow.GetFirstActivity(importedGuid, "9").ActivityGuid);
                // Deleting with a version removes only that version; the next unit of work no
                // longer finds its id.
                Workflow.DeleteProcess(importedGuid, "9");
            });
            Uow(() =>
            {
                Assert.Null(Workflow.GetProcessById(insertedId));
                // Expected to report true for version 1 before the whole guid is deleted.
                Assert.True(Workflow.DeleteInstanceInt(importedGuid, "1"));
                Workflow.DeleteProcess(importedGuid);
            });
            // After the guid-wide delete no version of the imported process is listed.
            Uow(() => Assert.DoesNotContain(Workflow.GetProcessList(), p => p.ProcessGuid == importedGuid));
        }

        [Fact]
        public void Upgrade_copies_the_definition_and_leaves_the_old_version()
        {
            var guid = CreateProcess("linear.bpmn");
            // Upgrading copies version 1's XML into version 2 and keeps version 1.
            Uow(() => Workflow.UpgradeProcess(guid, "1", "2"));
            // Version 3 is created from version 2's id, and GetProcessUsing then resolves to it.
            var versionThreeId = Uow(() => Workflow.CreateProcessVersion(new Process { Id = Workflow.GetProcessByVersion(guid, "2").Id, Version = "3" }));
            Uow(() =>
            {
                Assert.Equal("1", Workflow.GetProcessByVersion(guid, "1").Version);
                Assert.Equal(Workflow.GetProcessFile(guid, "1").XmlContent, Workflow.GetProcessFile(guid, "2").XmlContent);
                Assert.Equal(versionThreeId, Workflow.GetProcessUsing(guid).Id);

                var process = Workflow.GetProcessById(versionThreeId);
                // The rename of version 3 shows through GetProcess(guid), which therefore reads
                // the version in use.
                process.ProcessName = "renamed";
                Workflow.UpdateProcess(process);
            });
            Uow(() => Assert.Equal("renamed", Workflow.GetProcess(guid).ProcessName));
        }

        [Fact]
        public void Validation_reports_broken_definitions_and_passes_sound_ones()
        {
            Assert.Empty(Workflow.ValidateProcess(new ProcessValidateEntity { XmlContent = ReadData("full.bpmn") }).Errors);

            // Deletes the start and end events, redirects the flow into B to a missing node, and
            // drops B's outgoing flow. Each edit triggers one of the errors asserted below.
            var broken = ReadData("linear.bpmn")
                .Replace("<startEvent id=\"Start\" />", "")
                .Replace("<endEvent id=\"End\" />", "")
                .Replace("targetRef=\"B\" />", "targetRef=\"Nowhere\" />")
                .Replace("<sequenceFlow id=\"F3\" sourceRef=\"B\" targetRef=\"End\" />", "");
            var errors = Workflow.ValidateProcess(new ProcessValidateEntity { XmlContent = broken }).Errors;
            Assert.Contains(errors, e => e.Contains("no start"));
            Assert.Contains(errors, e => e.Contains("no end"));
            Assert.Contains(errors, e => e.Contains("unknown node Nowhere"));
            Assert.Contains("Node B has no outgoing flow.", errors);
            // Malformed XML is reported as errors rather than thrown.
            Assert.NotEmpty(Workflow.ValidateProcess(new ProcessValidateEntity { XmlContent = "<definitions" }).Errors);
        }

        [Fact]
        public void The_caches_keep_committed_definitions_and_a_reset_rereads_them()
        {
            var guid = CreateProcess("linear.bpmn");
            // linear.bpmn has two task activities.
            Uow(() => Assert.Equal(2, Workflow.GetTaskActivityList(guid, "1").Count));
            // The pool save is expected to throw. The count of 2 afterwards shows that its
            // version-1 write did not stick in the cache.
            Assert.ThrowsAny<Exception>(() => Uow(() => Workflow.SaveProcessFilePool(new ProcessFilePool
            {
                ProcessFileList =
                {
                    new ProcessFile { ProcessGuid = guid, Version = "1", XmlContent = ReadData("chain.bpmn") },
                    new ProcessFile { ProcessGuid = guid, Version = "7", XmlContent = ReadData("chain.bpmn") }
                }
            })));
            Uow(() => Assert.Equal(2, Workflow.GetTaskActivityList(guid, "1").Count));
            Uow(() =>
            {
                // Changes the XML through the repository, not the facade, so the cached definition
                // still yields two tasks.
                var process = Repository<Process>().Get(Workflow.GetProcess(guid).Id);
                process.XmlContent = ReadData("full.bpmn");
            });
            Uow(() => Assert.Equal(2, Workflow.GetTaskActivityList(guid, "1").Count));
            // After the reset, the definition is reread from the store and full.bpmn's five tasks
            // appear.
            Uow(() => Workflow.ResetCache(guid));
            Uow(() => Assert.Equal(5, Workflow.GetTaskActivityList(guid, "1").Count));
            Uow(() => Assert.Contains("Process_full", Workflow.GetProcessFile(guid, "1").XmlContent));

            var unreadable = new ProcessDto { ProcessGuid = Guid.NewGuid().ToString(), Version = "1", ProcessName = "unreadable", XmlContent = "" };
            // Empty XML fails with WfXpdlException, and nothing of the process is left in the
            // list.
            Assert.ThrowsAny<WfXpdlException>(() => Uow(() => Workflow.CreateProcess(unreadable)));
            Uow(() => Assert.DoesNotContain(Workflow.GetProcessList(), p => p.ProcessGuid == unreadable.ProcessGuid));
        }

        [Fact]
        public void Model_lookups_return_the_activities_and_performers_of_the_xml()
        {
            EnsureUsers();
            var guid = CreateProcess("full.bpmn");
            var subGuid = CreateProcess("sub.bpmn");
            Uow(() =>
            {
                Assert.Equal("Apply", Workflow.GetFirstActivity(guid, "1").ActivityGuid);
                Assert.Equal(new[] { "Apply", "Review", "Quick", "Finance", "Legal" }, Workflow.GetTaskActivityList(guid, "1").Select(a => a.ActivityGuid));
                Assert.Equal(5, Workflow.GetTaskActivityList(Workflow.GetProcess(guid).Id).Count);
                // GetTaskActivityList leaves out the sub-process Inner, while
                // GetAllTaskActivityList includes it.
                Assert.Equal(new[] { "A", "X", "Y" }, Workflow.GetTaskActivityList(subGuid, "1").Select(a => a.ActivityGuid));
                Assert.Equal(new[] { "A", "Inner", "X", "Y" }, Workflow.GetAllTaskActivityList(subGuid, "1").Select(a => a.ActivityGuid));
                // Without conditions, the next node of Apply is the gateway GwAmount itself.
                Assert.Equal("GwAmount", Workflow.GetNextActivity(guid, "1", "Apply").ActivityGuid);
                // Save is a service task whose service entity performs an Insert.
                Assert.Equal(CrudOperation.Insert, Workflow.GetActivityEntity(guid, "1", "Save").ServiceEntity.CrudOperation);
                Assert.Equal("role", Workflow.GetActivityPerformers(guid, "1", "Review").Single().Type);
                Assert.Equal(5, Workflow.GetPerformersByProcess(guid, "1").Count);
                Assert.Equal(5, Workflow.GetPerformerUserListByProcess(guid, "1").Count);

                // Exclusive gateway: a holding condition wins, else the default flow; a parallel split takes all.
                Assert.Equal("Review", Workflow.GetNextActivity(guid, "1", "Apply", new Dictionary<string, string> { ["amount"] = "5000" }).Single().ActivityGuid);
                Assert.Equal("Quick", Workflow.GetNextActivity(guid, "1", "Apply", new Dictionary<string, string> { ["amount"] = "10" }).Single().ActivityGuid);
                Assert.Equal("Quick", Workflow.GetNextActivity(guid, "1", "Apply", new Dictionary<string, string>()).Single().ActivityGuid);
                // Quick is a parallel split, so both branches come back in model order.
                Assert.Equal(new[] { "Finance", "Legal" }, Workflow.GetNextActivity(guid, "1", "Quick", null).Select(n => n.ActivityGuid));
                Assert.Equal("End", Workflow.GetNextActivity(guid, "1", "Finance", null).Single().ActivityGuid);
                // Inclusive split: every holding flow; a sub-process is entered and left.
                Assert.Equal(new[] { "X", "Y" }, Workflow.GetNextActivity(subGuid, "1", "Inner", new Dictionary<string, string> { ["x"] = "true", ["y"] = "true" }).Select(n => n.ActivityGuid));
                // From A the path enters the sub-process Inner.
                Assert.Equal("Inner", Workflow.GetNextActivity(subGuid, "1", "A", null).Single().ActivityGuid);
            });

            // The instance's document holds amount 5000, which sends the start to Review.
            var appInstanceId = NewAppInstance(guid, document: "{\"amount\":5000}");
            Assert.Equal(WfExecutedStatus.Success, Start(guid, appInstanceId).Status);
            var task = Tasks(appInstanceId).Single();
            var conditions = new Dictionary<string, string> { ["amount"] = "2000" };
            Uow(() =>
            {
                // Explicit conditions of amount 2000 still satisfy the Review flow.
                Assert.Equal("Review", Workflow.GetNextActivity(task.Id, conditions).ActivityGuid);
                Assert.Equal("Review", Workflow.GetNextActivity(Runner(guid, appInstanceId, 101, "alice"), conditions).ActivityGuid);
                Assert.Equal("Review", Workflow.GetNextActivityTree(null, task, conditions).Single().ActivityGuid);
                // The overloads without conditions take the default flow Quick and do not use the
                // document's 5000.
                Assert.Equal("Quick", Workflow.GetNextActivityTreeAsync(task.Id).Result.Single().ActivityGuid);
                Assert.Equal("Quick", Workflow.GetNextActivityTreeAsync(Runner(guid, appInstanceId, 101, "alice"), null).Result.Single().ActivityGuid);
            });
        }

        [Fact]
        public void Performer_lists_resolve_users_of_units_roles_and_users_without_duplicates()
        {
            EnsureUsers();
            var guid = CreateProcess("full.bpmn");
            Uow(() =>
            {
                var performers = Workflow.CreatePerformerList(new List<PerformerXml>
                {
                    new PerformerXml { Type = "orgUnit", Id = 5 },
                    new PerformerXml { Type = "role", Id = 7 },
                    new PerformerXml { Type = "user", Id = 106 },
                    new PerformerXml { Type = "user", Id = 101 }
                });
                // Order of first appearance is kept: unit 5 gives 105 and 106, role 7 adds 104
                // (106 is already listed), user 106 is skipped as a duplicate, and user 101 comes
                // last.
                Assert.Equal(new long[] { 105, 106, 104, 101 }, performers.Select(p => p.UserId));

                var review = Workflow.GetNextActivity(guid, "1", "Apply", new Dictionary<string, string> { ["amount"] = "5000" }).Single();
                // Review's role performer expands to role 7's users 104 and 106.
                Assert.Equal(new long[] { 104, 106 }, Workflow.GetPerformerList(review).Select(p => p.UserId));

                // App instance 0 means no instance; the runner only supplies user 106 and the
                // process.
                var runner = Runner(guid, 0, 106, "frank");
                Assert.Equal(new long[] { 104, 106 }, Workflow.GetFirstActivityRoleUserTree(runner, new Dictionary<string, string> { ["amount"] = "5000" }).Single().Users.Select(u => u.Id));
            });
            // With amount 1 the Review condition fails, and the single node returned lists no
            // users.
            var fixedTree = Uow(() => Workflow.GetFirstActivityRoleUserTreeAsync(Runner(guid, 0, 106, "frank"), new Dictionary<string, string> { ["amount"] = "1" }).Result);
            Assert.Empty(fixedTree.Single().Users);
        }
    }
}
