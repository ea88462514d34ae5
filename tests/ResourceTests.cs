/*
 * Drives the dynamic-resource service that service tasks use to insert, select, update and delete
 * JSON documents, stored as DynamicEntity rows under a DynamicEntityDefinition. NewResource
 * registers a definition for tenant 3, and Args builds the job arguments from set-values, a where
 * filter, condition values and a document. Tests either enqueue ManageResourceJob or call
 * IResourceServiceManager directly, then read rows back in id order through Rows. "@name" takes a
 * value from the conditions or the document, and "@name[]" expands a JSON array so one call
 * touches several rows.
 */
using Abp.Domain.Repositories;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Service;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class ResourceTests : BpmTestBase
    {
        /// <summary>
        /// Every definition and process in this class belongs to tenant 3, except the host section,
        /// which clears the tenant.
        /// </summary>
        private const int Tenant = 3;

        private static string NewResource(string key = null)
        {
            // A random key keeps each test's definition apart. Only the process test passes the
            // fixed key "tickets".
            key ??= "orders" + Guid.NewGuid().ToString("N");
            // The definition types amount and ref as numbers and customer as a string.
            Uow(() => Resolve<IRepository<DynamicEntityDefinition, int>>().Insert(new DynamicEntityDefinition
            {
                TenantId = Tenant, Key = key, Name = key, JsonDefinition = "{\"amount\":\"number\",\"customer\":\"string\",\"ref\":\"number\"}"
            }), Tenant);
            return key;
        }

        /// <summary>
        /// Every call runs as user 101. A null conditions map becomes an empty one, and the
        /// document defaults to an empty JSON object.
        /// </summary>
        private static ManageResourceJobArgs Args(string key, CrudOperation operation, string setValues, string where,
            Dictionary<string, string> conditions = null, long appInstanceId = 0, string document = "{}")
        {
            return new ManageResourceJobArgs
            {
                TenantId = Tenant,
                UserId = 101,
                AppInstanceId = appInstanceId,
                Service = new ServiceEntity { ResourceKey = key, CrudOperation = operation, SetValues = setValues, Where = where },
                ConditionKeyPairValue = conditions ?? new Dictionary<string, string>(),
                Document = JObject.Parse(document)
            };
        }

        private static void Execute(ManageResourceJobArgs args)
        {
            Enqueue<ManageResourceJob, ManageResourceJobArgs>(args);
        }

        /// <summary>
        /// ToList runs before JObject.Parse so parsing happens in memory. Rows come back in id
        /// order, which the index-based asserts rely on.
        /// </summary>
        private static List<(long Id, JObject Document)> Rows(string key)
        {
            return Uow(() =>
            {
                var definitionId = Resolve<IResourceDefinitionManager>().GetByKey(key).Id;
                return Repository<DynamicEntity>().GetAll().Where(e => e.DynamicEntityDefinitionId == definitionId).OrderBy(e => e.Id)
                    .ToList().Select(e => (e.Id, JObject.Parse(e.Document))).ToList();
            }, Tenant);
        }

        [Fact]
        public void A_service_task_job_inserts_reads_updates_and_deletes_documents()
        {
            var key = NewResource();
            // Assignments may be separated by ";", "," or a newline. "@amount" takes 50 from the
            // conditions, and a quoted literal stays a string.
            Execute(Args(key, CrudOperation.Insert, "amount=@amount;customer=\"ann\"", null, new Dictionary<string, string> { ["amount"] = "50" }));
            // The condition value "\"bo\"" is itself quoted JSON, so customer becomes the string
            // bo.
            Execute(Args(key, CrudOperation.Insert, "amount=700,customer=@who", null, new Dictionary<string, string> { ["who"] = "\"bo\"" }));
            Assert.Equal(new[] { "ann:50", "bo:700" }, Rows(key).Select(r => $"{r.Document["customer"]}:{r.Document["amount"]}"));

            var guid = CreateProcess("linear.bpmn", Tenant);
            var appInstanceId = NewAppInstance(guid, Tenant);
            // A Select stores its matches under the condition key named by setValues ("big") on
            // the app instance. They are kept as a JSON array whose entries carry each row's
            // Document as a string.
            Execute(Args(key, CrudOperation.Select, "big", "amount>=100", appInstanceId: appInstanceId));
            var stored = Uow(() => Repository<AppInstance>().Get(appInstanceId).GetConditions(), Tenant);
            Assert.Equal("bo", JObject.Parse((string)((JArray)stored["big"]).Single()["Document"])["customer"]);

            var (annId, _) = Rows(key).First();
            // "id" in the filter is the row id, and "@x" supplies ann's id.
            Execute(Args(key, CrudOperation.Update, "amount=60", "id = @x", new Dictionary<string, string> { ["x"] = annId.ToString() }));
            Assert.Equal(60, (int)Rows(key).First().Document["amount"]);
            // "||" ors the two tests; only bo's row matches either one.
            Execute(Args(key, CrudOperation.Delete, null, "customer=\"bo\"||amount>1000"));
            Assert.Equal(new[] { annId }, Rows(key).Select(r => r.Id));

            // "@items[].name" maps each array element to a row, so two rows are inserted. The call
            // reports the array name and the new ids, and writes each id back into the "items"
            // condition value.
            var args = Args(key, CrudOperation.Insert, "customer=@items[].name\namount=@items[].amount", null,
                new Dictionary<string, string> { ["items"] = "[{\"name\":\"cy\",\"amount\":5},{\"name\":\"di\",\"amount\":6}]" });
            var inserted = Uow(() => Resolve<IResourceServiceManager>().InsertResources(args), Tenant);
            var rows = Rows(key);
            Assert.Equal("items", inserted.ArrayName);
            Assert.Equal(new[] { rows[1].Id, rows[2].Id }, inserted.Rows.Select(r => (long)r["id"]));
            Assert.Equal(new[] { "cy", "di" }, rows.Skip(1).Select(r => (string)r.Document["customer"]));
            Assert.Contains($"\"id\": {rows[2].Id}", args.ConditionKeyPairValue["items"]);

            // With a Where, an element is inserted only where no row matches it.
            Uow(() => Resolve<IResourceServiceManager>().InsertResources(Args(key, CrudOperation.Insert, "customer=@items[].name", "customer=@items[].name",
                new Dictionary<string, string> { ["items"] = "[{\"name\":\"cy\"},{\"name\":\"ed\"}]" })), Tenant);
            Assert.Equal(new[] { "ann", "cy", "di", "ed" }, Rows(key).Select(r => (string)r.Document["customer"]));
        }

        [Fact]
        public void A_service_task_of_a_process_changes_the_row_its_document_names()
        {
            var key = NewResource("tickets");
            Execute(Args(key, CrudOperation.Insert, "ref=1", null));
            Execute(Args(key, CrudOperation.Insert, "ref=2", null));
            var ids = Rows(key).Select(r => r.Id).ToList();
            var guid = CreateProcess("service.bpmn", Tenant);
            // The document's orderId names the first row, which the process's service tasks act
            // on.
            var appInstanceId = NewAppInstance(guid, Tenant, $"{{\"orderId\":{ids[0]}}}");
            IWorkflowService Runner() => Workflow.CreateRunner(Tenant, 101, "alice").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1");
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Runner().StartAsync(), Tenant).Result.Status);
            // Starting queues the service task job, and RunJobs executes it, setting ref to 9 on
            // the named row.
            RunJobs();
            Assert.Equal(9, (int)Rows(key).First().Document["ref"]);
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Runner().RunAsync(), Tenant).Result.Status);

            // The next step's job deletes the named row, leaving only the second one.
            RunJobs();
            Assert.Equal(new[] { ids[1] }, Rows(key).Select(r => r.Id));
        }

        [Fact]
        public void Reads_inserts_updates_and_deletes_follow_their_filters()
        {
            var key = NewResource();
            var manager = Resolve<IResourceServiceManager>();
            // InsertResource returns the new id, or 0 when the where filter already matches a row.
            long? Insert(string setValues, string where = null) => Uow(() => manager.InsertResource(Args(key, CrudOperation.Insert, setValues, where)), Tenant);
            var first = Insert("ref=1,amount=10");
            Insert("ref=2,amount=20");
            Insert("ref=3,amount=30");
            // ref=3 exists, so nothing is inserted and 0 is returned. ref=4 has no match, so a row
            // is inserted.
            Assert.Equal(0, Insert("ref=3,amount=99", "ref=3"));
            Assert.NotEqual(0, Insert("ref=4,amount=40", "ref=4"));

            Uow(() =>
            {
                // Parentheses and "&&" combine the tests: amounts 20 and 30 qualify, giving refs 2
                // and 3.
                Assert.Equal(new long[] { 2, 3 }, manager.ReadResource(Args(key, CrudOperation.Select, null, "(amount > 15 && amount < 35) || customer = \"x\""))
                    .Select(e => (long)JObject.Parse(e.Document)["ref"]).OrderBy(r => r));
                // Descending order returns the newest match, ref 4 with amount 40.
                Assert.Equal(4, (long)JObject.Parse(manager.ReadResourceDescendingFirstOrDefault(Args(key, CrudOperation.Select, null, "amount>0")).Document)["ref"]);
            }, Tenant);

            var ids = Rows(key).Select(r => r.Id).ToList();
            // Both a numeric and a quoted id in the array match, so two rows are updated.
            Assert.Equal(2, Uow(() => manager.UpdateResource(Args(key, CrudOperation.Update, "customer=\"arr\"", "id=@picked[]",
                new Dictionary<string, string> { ["picked"] = $"[{ids[0]},\"{ids[1]}\"]" })), Tenant));
            // "@orderId" is not in the conditions, so it is taken from the document.
            Assert.Equal(1, Uow(() => manager.UpdateResource(Args(key, CrudOperation.Update, "customer=\"doc\"", "id=@orderId", document: $"{{\"orderId\":{ids[2]}}}")), Tenant));
            Assert.Equal(new[] { "arr", "arr", "doc", null }, Rows(key).Select(r => (string)r.Document["customer"]));
            // "@missing" is in neither the conditions nor the document, and the update throws.
            Assert.ThrowsAny<Exception>(() => Uow(() => manager.UpdateResource(Args(key, CrudOperation.Update, "amount=1", "id=@missing")), Tenant));

            Assert.Equal(1, Uow(() => manager.DeleteResource(Args(key, CrudOperation.Delete, null, "id=@orderId", document: $"{{\"orderId\":{ids[3]}}}")), Tenant));
            Assert.Equal(2, Uow(() => manager.DeleteResource(Args(key, CrudOperation.Delete, null, "id=@picked[]",
                new Dictionary<string, string> { ["picked"] = $"[{ids[0]},{ids[1]}]" })), Tenant));
            Assert.Equal(new[] { ids[2] }, Rows(key).Select(r => r.Id));

            // The host's resources have no tenant.
            var hostKey = "host" + Guid.NewGuid().ToString("N");
            // The definition is inserted without TenantId and outside a tenant Uow.
            Uow(() => Resolve<IRepository<DynamicEntityDefinition, int>>().Insert(new DynamicEntityDefinition { Key = hostKey, Name = hostKey, JsonDefinition = "{\"ref\":\"number\"}" }));
            ManageResourceJobArgs Host(string setValues, string where, Dictionary<string, string> conditions = null)
            {
                var args = Args(hostKey, CrudOperation.Insert, setValues, where, conditions);
                // Clearing TenantId makes the manager work on the host's definition.
                args.TenantId = null;
                return args;
            }
            // Each element of [1,2] is checked against its own where value, and both are inserted.
            Uow(() => manager.InsertResources(Host("ref=@items[]", "ref=@items[]", new Dictionary<string, string> { ["items"] = "[1,2]" })));
            Uow(() =>
            {
                // ref=2 already exists, so 0 is returned.
                Assert.Equal(0, manager.InsertResource(Host("ref=2", "ref=2")));
                Assert.Equal(2, manager.ReadResource(Host(null, "ref>0")).Count);
                // The newest host row with ref above 1 is ref 2.
                Assert.Equal(2, (long)JObject.Parse(manager.ReadResourceDescendingFirstOrDefault(Host(null, "ref>1")).Document)["ref"]);
            });
        }
    }
}
