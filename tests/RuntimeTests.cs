/*
 * Exercises the workflow runtime end to end through the base class helpers. Each test creates a
 * process from a BPMN fixture, makes an app instance, starts it and drives its tasks with runner
 * calls. It then checks the stored activities, transitions, tasks, variables, recorded job
 * arguments and notifications. The `Also` extension at the end lets a side effect run inside an
 * expression and returns the same value, which keeps performer building and event recording to one
 * expression.
 */
using Abp.Notifications;
using Bpm.Flow.Web.Api;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class RuntimeTests : BpmTestBase
    {
        /// <summary>
        /// Builds a performer list from (id, name) pairs, keeping their order; with no pairs it
        /// returns an empty list.
        /// </summary>
        private static PerformerList Performers(params (long Id, string Name)[] users)
        {
            // `Also` runs `AddRange` on the new list and hands the list itself back, so the method
            // stays a single expression.
            return new PerformerList().Also(list => list.AddRange(users.Select(u => new Performer(u.Id, u.Name))));
        }

        /// <summary>
        /// Drives full.bpmn through a branching gateway, a two-performer review, a parallel split
        /// and join, and a service task; it then checks the exact path that was recorded.
        /// </summary>
        [Fact]
        public void A_process_runs_through_gateways_and_a_service_task_to_the_end()
        {
            EnsureUsers();
            var guid = CreateProcess("full.bpmn");
            var appInstanceId = NewAppInstance(guid);
            var started = Start(guid, appInstanceId);
            Assert.Equal(WfExecutedStatus.Success, started.Status);

            // Alice finishes Apply with amount 5000; the test expects this to open two Review
            // tasks, one for user 104 and one for user 106.
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 101, "alice", new Dictionary<string, string> { ["amount"] = "5000" }).Status);
            Assert.Equal(new long[] { 104, 106 }, Tasks(appInstanceId).Where(t => t.ActivityGuid == "Review").Select(t => t.AssignedToUserId));
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 104, "dave").Status);
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 102, "bob").Status);
            // After bob finishes one parallel branch the process must still be Running, because
            // the join waits until carol finishes the other branch.
            Assert.Equal(ProcessState.Running, Uow(() => Workflow.GetProcessInstance(started.ProcessInstanceIDStarted)).ProcessState);
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 103, "carol").Status);

            Assert.Equal(ProcessState.Completed, Uow(() => Workflow.GetProcessInstance(started.ProcessInstanceIDStarted)).ProcessState);
            // Eleven activities are taken in this order, and every one must end Completed.
            Assert.Equal(new[] { "Start", "Apply", "GwAmount", "Review", "Merge", "Split", "Finance", "Legal", "Join", "Save", "End" },
                Activities(appInstanceId).Select(a => a.ActivityGuid));
            Assert.All(Activities(appInstanceId), a => Assert.Equal(ActivityState.Completed, a.ActivityState));
            // Only the transitions actually taken are recorded, in order, so F4 and F6 are absent
            // from the expected list.
            Assert.Equal(new[] { "F1", "F2", "F3", "F5", "F7", "F8", "F9", "F10", "F11", "F12", "F13" },
                Uow(() => Workflow.GetTransitionInstanceList(new Entity.TransitionInstanceQuery { AppInstanceId = appInstanceId, ProcessGuid = guid }))
                    .Select(t => t.TransitionGuid));
            Assert.Equal(new[] { ("Apply", TaskState.Completed), ("Review", TaskState.Completed), ("Review", TaskState.Closed), ("Finance", TaskState.Completed), ("Legal", TaskState.Completed) },
                Tasks(appInstanceId).Select(t => (t.ActivityGuid, t.TaskState)));

            var args = RecordingJobStore.ArgsOf<ManageResourceJob, ManageResourceJobArgs>().Last();
            Assert.Equal(("orders", "5000"), (args.Service.ResourceKey, args.ConditionKeyPairValue["amount"]));
        }

        /// <summary>
        /// Checks that runs are refused when the user has no task, that a missing performer is
        /// reported, and that a failed run leaves state unchanged.
        /// </summary>
        [Fact]
        public void Runs_are_refused_without_a_task_and_report_a_missing_performer()
        {
            EnsureUsers();
            var guid = CreateProcess("linear.bpmn");
            var appInstanceId = NewAppInstance(guid);
            Start(guid, appInstanceId);

            // User 999 has no task in this instance, so the run returns Exception with a "no task
            // to run" message.
            var noTask = Run(guid, appInstanceId, 999, "nobody");
            Assert.Equal(WfExecutedStatus.Exception, noTask.Status);
            Assert.Contains("no task to run", noTask.Message);
            // Naming the single existing task with `OnTask` is still refused for user 999.
            var othersTask = UowAsync(() => Workflow.CreateRunner(999, "nobody").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .OnTask(Tasks(appInstanceId).Single().Id).RunAsync()).Result;
            Assert.Contains("no task to run", othersTask.Message);

            // Inner, the task after A in sub.bpmn, names no performer.
            var noPerformerGuid = CreateProcess("sub.bpmn");
            var other = NewAppInstance(noPerformerGuid);
            Start(noPerformerGuid, other);
            Assert.Equal(WfExecutedStatus.PerformerIsNull, Run(noPerformerGuid, other, 101, "alice").Status);
            Assert.Equal(TaskState.Ready, Tasks(other).Single().TaskState);

            // A run that fails half-way leaves no half-done step behind.
            var failed = UowAsync(() => Workflow.CreateRunner(101, "alice").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .SetTaskOverdue("soon").RunAsync()).Result;
            // Starting with the overdue value "soon" must fail with Exception.
            Assert.Equal(WfExecutedStatus.Exception, failed.Status);
            // After the failure the instance still has only task A, Ready, and its last activity
            // is still Running.
            Assert.Equal(new[] { ("A", TaskState.Ready) }, Tasks(appInstanceId).Select(t => (t.ActivityGuid, t.TaskState)));
            Assert.Equal(ActivityState.Running, Activities(appInstanceId).Last().ActivityState);
        }

        /// <summary>
        /// A service task that directly follows the start event runs during Start itself, without
        /// any task run.
        /// </summary>
        [Fact]
        public void A_service_task_after_the_start_runs_at_start()
        {
            var guid = CreateProcess("service.bpmn");
            var appInstanceId = NewAppInstance(guid);
            Assert.Equal(WfExecutedStatus.Success, Start(guid, appInstanceId).Status);
            Assert.Equal(new[] { "Start", "Check", "A" }, Activities(appInstanceId).Select(a => a.ActivityGuid));
            Assert.Equal(new[] { "F0", "F1" }, Uow(() => Workflow.GetTransitionInstanceList(new Entity.TransitionInstanceQuery { AppInstanceId = appInstanceId, ProcessGuid = guid }))
                .Select(t => t.TransitionGuid));
            // Filters the recorded jobs by app instance so that jobs recorded for other instances
            // cannot satisfy the check.
            Assert.Contains(RecordingJobStore.ArgsOf<ManageResourceJob, ManageResourceJobArgs>(), a => a.AppInstanceId == appInstanceId && a.Service.ResourceKey == "tickets");
        }

        /// <summary>
        /// Starts with every builder option, then runs through a sub-process, an inclusive join and
        /// a forced re-run.
        /// </summary>
        [Fact]
        public void Start_and_run_forms_carry_the_runner_settings()
        {
            var guid = CreateProcess("sub.bpmn");
            var parentGuid = CreateProcess("linear.bpmn");
            var appInstanceId = NewAppInstance(guid);
            // The process is named here by the string "code" + guid, with no version argument.
            var started = UowAsync(() => Workflow.CreateRunner(null, 101, "alice").CreateSender(7, "sender")
                .UseApp(appInstanceId, "App", "APP").UseProcess("code" + guid).UseParentProcess(42, parentGuid)
                .UseDocument("{\"title\":\"t\"}").IfCondition("x", "true").SetVariable("v", "1").SetVariable(new Dictionary<string, string> { ["w"] = "2" })
                .SetTaskOverdue("2h").StartAsync()).Result;
            Assert.Equal(WfExecutedStatus.Success, started.Status);

            var instance = Uow(() => Workflow.GetProcessInstance(started.ProcessInstanceIDStarted));
            // The parent id 42, the parent guid and the creator's name given to the builder must
            // be stored on the instance.
            Assert.Equal((42L, parentGuid, "alice"), (instance.ParentProcessInstanceId.Value, instance.ParentProcessGuid, instance.CreatorUserName));
            Assert.Equal("{\"title\":\"t\"}", Uow(() => Repository<AppInstance>().Get(appInstanceId).Document));
            var first = Activities(appInstanceId).Last();
            Assert.Equal(JobTimerStatus.Scheduled, first.JobTimerStatus);
            // "2h" must give an overdue time about 120 minutes from now; the ±1 minute window
            // absorbs the time the test takes to run.
            Assert.InRange(first.OverdueDateTime.Value - DateTime.UtcNow, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));
            Assert.Contains(RecordingJobStore.ArgsOf<ActivityOverdueJob, ActivityOverdueJobArgs>(), a => a.ActivityInstanceId == first.Id);

            // OnTask and both NextStep forms; the second run goes through the sub-process boundary.
            var task = Tasks(appInstanceId).Single();
            // The dictionary form names Inner's performers and the single-name form names X's,
            // both on the same run.
            var ran = UowAsync(() => Workflow.CreateRunner(101, "alice").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .OnTask(task.Id).NextStep(new Dictionary<string, PerformerList> { ["Inner"] = Performers((103, "carol")) })
                .NextStep("X", Performers((104, "dave"))).RunAsync()).Result;
            Assert.Equal(WfExecutedStatus.Success, ran.Status);
            var inner = Tasks(appInstanceId).Last();
            Assert.Equal(("Inner", 103L), (inner.ActivityGuid, inner.AssignedToUserId));

            // Sets performers and a condition directly on a runner object instead of through the
            // builder.
            var runner = Runner(guid, appInstanceId, 103, "carol");
            runner.NextActivityPerformers = new Dictionary<string, PerformerList> { ["X"] = Performers((104, "dave")), ["Y"] = Performers((105, "erin")) };
            runner.Conditions["y"] = "true";
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.RunProcessAsync(runner)).Result.Status);
            // Condition y = "true" makes both X and Y Ready, and the Sub activity is Completed
            // once this run ends.
            Assert.Equal(new[] { "X", "Y" }, Tasks(appInstanceId).Where(t => t.TaskState == TaskState.Ready).Select(t => t.ActivityGuid));
            Assert.Equal(ActivityState.Completed, Activities(appInstanceId).Single(a => a.ActivityGuid == "Sub").ActivityState);

            // An inclusive join waits for the other open branch; a forced re-run repeats a done task.
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 104, "dave").Status);
            Assert.Equal(ActivityState.Running, Activities(appInstanceId).Single(a => a.ActivityGuid == "OrJoin").ActivityState);
            // `ReRunForcing` on the already-done X task must still succeed.
            var forced = UowAsync(() => Workflow.CreateRunner(104, "dave").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .OnTask(Tasks(appInstanceId).Single(t => t.ActivityGuid == "X").Id).ReRunForcing()).Result;
            Assert.Equal(WfExecutedStatus.Success, forced.Status);
            Assert.Equal(WfExecutedStatus.Success, Uow(() => Workflow.CreateRunner(105, "erin").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1").RunOld()).Status);
            Assert.Equal(ProcessState.Completed, Uow(() => Workflow.GetProcessInstance(started.ProcessInstanceIDStarted)).ProcessState);
            // Variable v, set to "1" at start, must still be stored for the instance at the end.
            Assert.Equal("1", Uow(() => Repository<ProcessVariable>().Single(v => v.ProcessInstanceId == instance.Id && v.Name == "v").Value));
        }

        /// <summary>
        /// Covers starts with no app, with a prepared runner, by message topic, and a refused
        /// second start.
        /// </summary>
        [Fact]
        public void Other_start_forms_start_without_an_app_by_runner_and_by_message()
        {
            // The process is made message-started, with "order-created" as its start expression.
            var guid = CreateProcess("linear.bpmn", startType: ProcessStartType.Message, startExpression: "order-created");
            var noApp = Uow(() => Workflow.CreateRunner(101, "alice").UseNoApp().UseProcess(guid, "1").StartOld());
            // `UseNoApp` stores the instance with app instance id 0.
            Assert.Equal(0L, Uow(() => Workflow.GetProcessInstance(noApp.ProcessInstanceIDStarted)).AppInstanceId);

            var byRunner = UowAsync(() => Workflow.StartProcessAsync(Runner(guid, NewAppInstance(guid), 101, "alice"))).Result;
            Assert.Equal(WfExecutedStatus.Success, byRunner.Status);

            var messageRunner = Runner(null, NewAppInstance(guid), 101, "alice");
            messageRunner.MessageTopic = "order-created";
            var byMessage = UowAsync(() => Workflow.StartProcessByMessageAsync(messageRunner)).Result;
            Assert.Equal(guid, Uow(() => Workflow.GetProcessInstance(byMessage.ProcessInstanceIDStarted)).ProcessGuid);

            // A second start on the app instance that the message start already used must return
            // Exception.
            var twice = UowAsync(() => Workflow.StartProcessAsync(Runner(guid, messageRunner.AppInstanceId, 101, "alice"))).Result;
            Assert.Equal(WfExecutedStatus.Exception, twice.Status);
        }

        /// <summary>
        /// Uses the app-based StartTask overloads; each one starts a process, finishes step A and
        /// assigns B.
        /// </summary>
        [Fact]
        public void StartTask_forms_start_run_the_first_step_and_notify()
        {
            EnsureUsers();
            var guid = CreateProcess("linear.bpmn");
            var app = Uow(() => Repository<App>().Get(Repository<App>().InsertAndGetId(new App { Code = "L", Name = "Leave", ProcessGuid = guid, ProcessVersion = "1" })));

            var result = UowAsync(() => Workflow.StartTaskAsync(app, "A", 101, "alice", 103, "carol", "{}", new Dictionary<string, string>())).Result;
            Assert.Equal(WfExecutedStatus.Success, result.Status);
            var withPerformers = UowAsync(() => Workflow.StartTaskWithPerformersAsync(app, "A", null, 101, "alice", Performers((104, "dave")), "{}", null)).Result;
            Assert.Equal(WfExecutedStatus.Success, withPerformers.Status);
            // The `(long?)` cast on 101 selects the overload whose run is expected to notify and
            // subscribe user 101.
            var notifying = UowAsync(() => Workflow.StartTaskWithPerformersAsync(app, "A", (long?)101, "alice", Performers((105, "erin")), "{}", null)).Result;
            Assert.Equal(WfExecutedStatus.Success, notifying.Status);

            Assert.All(Uow(() => Repository<TaskEntity>().GetAll().Where(t => t.ProcessGuid == guid && t.ActivityGuid == "A").ToList()),
                t => Assert.Equal("alice", t.EndedByUserName));
            // Ordering by Id lines the B tasks up with the three starts above, so the expected
            // assignees are 103, 104 and 105 in turn.
            var bTasks = Uow(() => Repository<TaskEntity>().GetAll().Where(t => t.ProcessGuid == guid && t.ActivityGuid == "B").OrderBy(t => t.Id).ToList());
            Assert.Equal(new long[] { 103, 104, 105 }, bTasks.Select(t => t.AssignedToUserId));
            var notifications = Uow(() => Resolve<IUserNotificationManager>().GetUserNotifications(new Abp.UserIdentifier(null, 105)));
            // Erin (105) must have a notification whose taskId is the third B task's id.
            Assert.Contains(notifications, n => n.Notification.Data.Properties["taskId"].Equals(bTasks[2].Id));
            Assert.True(Uow(() => Resolve<INotificationSubscriptionManager>().IsSubscribed(new Abp.UserIdentifier(null, 101),
                Bpm.Notifications.AppNotifier.TaskPerformedNotification, new Abp.Domain.Entities.EntityIdentifier(typeof(AppInstance), bTasks[2].AppInstanceId))));
        }

        /// <summary>
        /// Checks that event subscribers can read and set conditions, the document and variables,
        /// and that the events fire in order.
        /// </summary>
        [Fact]
        public void Subscribed_functions_read_and_set_conditions_document_and_variables()
        {
            var guid = CreateProcess("linear.bpmn");
            var appInstanceId = NewAppInstance(guid, document: "{\"title\":\"Trip\"}");
            var seen = new List<string>();
            var started = UowAsync(() => Workflow.CreateRunner(101, "alice").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .IfCondition("days", "3").SetVariable("v", "x")
                .Subscribe(EventFireType.ProcessStarting, (context, service) => seen.Also(l => l.Add("starting")) != null)
                .Subscribe(EventFireType.ProcessStarted, (context, service) =>
                {
                    seen.Add($"started {service.GetDocument()["title"]} {service.GetCondition("days")} {service.GetVariable(ProcessVariableType.Process, "v")}");
                    service.SetLongCondition("approved", 1);
                    service.SetObjectCondition("who", new { name = "alice" });
                    return true;
                })
                .StartAsync()).Result;
            Assert.Equal(WfExecutedStatus.Success, started.Status);

            // Alice finishes A first so that B becomes the current task for bob's run.
            Run(guid, appInstanceId, 101, "alice");
            var runner = Uow(() => Workflow.CreateRunner(102, "bob").UseApp(appInstanceId, "App", "APP").UseProcess(guid, "1")
                .Subscribe(EventFireType.TaskRunning, (c, s) => seen.Also(l => l.Add("running " + c.ActivityGuid)) != null)
                .Subscribe(EventFireType.TaskRunned, (c, s) =>
                {
                    seen.Add($"runned {s.GetConditionKeyValuePairs()["approved"]} {s.GetCondition("who")["name"]} {s.GetVariableThroughly("v")}");
                    // Loads the last activity instance by id; after B's run it is expected to be
                    // End.
                    seen.Add(s.GetInstance<ActivityInstance>(Activities(appInstanceId).Last().Id).ActivityGuid);
                    return true;
                }).RunOld());
            // Fixes the exact firing order and the values each handler saw across the start and
            // the run.
            Assert.Equal(new[] { "starting", "started Trip 3 x", "running B", "runned 1 alice x", "End" }, seen);
        }
    }

    internal static class TestExtensions
    {
        /// <summary>
        /// Calls `action` on `value` and returns the same `value`, so a side effect can sit inside
        /// an expression or lambda.
        /// </summary>
        public static T Also<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
