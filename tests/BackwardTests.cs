/*
 * Exercises the engine's backward operations (withdraw, send back, reverse and jump) and its next
 * and previous step views, using definitions read from tests/Data. Each test first drives a fresh
 * process to a known point through AtB or AtC. These helpers chain CreateProcess, NewAppInstance,
 * Start and Run from BpmTestBase. The test then calls the operation and reads back activity
 * instances and tasks in Id order. States and LastTask reduce those rows to tuples so that one
 * expected array can be compared. Each workflow call goes through Uow or UowAsync, so every
 * operation commits before the next read.
 */
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Delegate;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class BackwardTests : BpmTestBase
    {
        /// <summary>
        /// Starts the definition for alice and runs A, so that bob holds B.
        /// </summary>
        private static (string Guid, long AppInstanceId) AtB(string file = "linear.bpmn")
        {
            // Users must exist before the start, and EnsureUsers inserts them only once per run,
            // so calling it from every test repeats nothing.
            EnsureUsers();
            var guid = CreateProcess(file);
            var appInstanceId = NewAppInstance(guid);
            Start(guid, appInstanceId);
            // A failed run of A fails the calling test here, so each test builds on a checked
            // state.
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 101, "alice").Status);
            return (guid, appInstanceId);
        }

        /// <summary>
        /// chain.bpmn after alice ran A and bob ran B, giving C, which names no performer, to carol
        /// or to the next performers given.
        /// </summary>
        private static (string Guid, long AppInstanceId) AtC(IDictionary<string, PerformerList> next = null)
        {
            var (guid, appInstanceId) = AtB("chain.bpmn");
            // A caller's dictionary replaces the default entirely. For example, passing dave for C
            // leaves carol out.
            next ??= new Dictionary<string, PerformerList> { ["C"] = new PerformerList { new Performer(103, "carol") } };
            // Without next performers for C, a plain run of B ends in PerformerIsNull, as the
            // PrevStepInt test shows.
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 102, "bob", next: next).Status);
            return (guid, appInstanceId);
        }

        private static WfExecutedStatus SendBack(string guid, long appInstanceId, long userId, string userName)
        {
            // Only the status is returned, so callers check where the task went through LastTask
            // or States.
            return UowAsync(() => Workflow.SendBackProcessAsync(Runner(guid, appInstanceId, userId, userName))).Result.Status;
        }

        private static (string, long, TaskState) LastTask(long appInstanceId)
        {
            // Tasks come back ordered by Id, so Last is the newest task. After a send back from B,
            // for example, it is A's new task.
            return Tasks(appInstanceId).Select(t => (t.ActivityGuid, t.AssignedToUserId, t.TaskState)).Last();
        }

        private static (string, ActivityState)[] States(long appInstanceId)
        {
            // Only Task-type activity instances are kept, so start, end and gateway instances drop
            // out. This lets linear.bpmn and gated.bpmn give the same array.
            return Activities(appInstanceId).Where(a => a.ActivityType == ActivityType.Task).Select(a => (a.ActivityGuid, a.ActivityState)).ToArray();
        }

        [Fact]
        public void Withdraw_returns_the_next_task_to_its_sender_until_it_is_handled()
        {
            var (guid, appInstanceId) = AtB();
            var events = new List<EventFireType>();
            // Each subscribed callback appends its event type to events, so the assertion below
            // checks the firing order: Withdrawing before Withdrawed.
            var result = UowAsync(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 101, "alice"))
                .Subscribe(EventFireType.ProcessWithdrawing, (c, s) => events.Also(e => e.Add(EventFireType.ProcessWithdrawing)) != null)
                .Subscribe(EventFireType.ProcessWithdrawed, (c, s) => events.Also(e => e.Add(EventFireType.ProcessWithdrawed)) != null)
                .WithdrawAsync()).Result;
            Assert.Equal(WfExecutedStatus.Success, result.Status);
            Assert.Equal(new[] { EventFireType.ProcessWithdrawing, EventFireType.ProcessWithdrawed }, events);
            // Withdraw leaves A's finished instance in place, marks B Withdrawn and opens a new
            // running instance of A, so three task instances are listed.
            Assert.Equal(new[] { ("A", ActivityState.Completed), ("B", ActivityState.Withdrawn), ("A", ActivityState.Running) }, States(appInstanceId));
            // The tasks match: alice's first task is Completed, bob's is Withdrawn and a new Ready
            // one goes to alice.
            Assert.Equal(new[] { (101L, TaskState.Completed), (102L, TaskState.Withdrawn), (101L, TaskState.Ready) },
                Tasks(appInstanceId).Select(t => (t.AssignedToUserId, t.TaskState)));

            // The statuses of these two runs are not checked. Once bob has handled B, alice's
            // withdraw is refused with Exception.
            Run(guid, appInstanceId, 101, "alice");
            Run(guid, appInstanceId, 102, "bob");
            var refused = UowAsync(() => Workflow.WithdrawProcessAsync(Runner(guid, appInstanceId, 101, "alice"))).Result;
            Assert.Equal(WfExecutedStatus.Exception, refused.Status);
        }

        [Fact]
        public void Send_back_returns_the_task_to_the_previous_performer_with_the_reason_also_across_a_gateway()
        {
            foreach (var file in new[] { "linear.bpmn", "gated.bpmn" })
            {
                var (guid, appInstanceId) = AtB(file);
                var events = new List<EventFireType>();
                // Both SetSendbackReason and SendBackAsync carry a reason. The assertion on
                // SendBackReason expects the SendBackAsync argument, "missing receipt", to be the
                // one stored.
                var result = UowAsync(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 102, "bob")).SetSendbackReason("ignored").PrevStepInt()
                    .Subscribe(EventFireType.ProcessSendbacked, (c, s) => events.Also(e => e.Add(EventFireType.ProcessSendbacked)) != null)
                    .SendBackAsync("missing receipt")).Result;
                Assert.Equal(WfExecutedStatus.Success, result.Status);
                Assert.Single(events);
                // In gated.bpmn a gateway lies between A and B, but States drops non-task
                // instances, so the same expected array shows send back crossing it.
                Assert.Equal(new[] { ("A", ActivityState.Completed), ("B", ActivityState.SendBack), ("A", ActivityState.Running) }, States(appInstanceId));
                // The reason is read from the newest activity instance, which is A's reopened one.
                Assert.Equal("missing receipt", Activities(appInstanceId).Last().SendBackReason);
                Assert.Equal((101L, TaskState.Ready), Tasks(appInstanceId).Select(t => (t.AssignedToUserId, t.TaskState)).Last());
            }

            var (firstGuid, firstApp) = AtB();
            // This send back's status is not checked; it only gives A back to alice. Her own send
            // back is then expected to be refused with Exception.
            UowAsync(() => Workflow.SendBackProcessAsync(Runner(firstGuid, firstApp, 102, "bob"), "again")).Wait();
            Assert.Equal(WfExecutedStatus.Exception, UowAsync(() => Workflow.SendBackProcessAsync(Runner(firstGuid, firstApp, 101, "alice"))).Result.Status);
        }

        [Fact]
        public void Tasks_made_by_backward_operations_are_sent_back_along_the_path_behind_them()
        {
            // Each block starts a new instance at C held by carol, makes a task through one
            // backward operation, then sends that task back and checks where it lands.
            var (guid, appInstanceId) = AtC();
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 103, "carol"));
            // After carol's send back, bob holds a new B whose previous activity is A, so his own
            // send back reaches alice.
            Assert.Equal("A", Uow(() => Workflow.GetPreviousActivityTree(Runner(guid, appInstanceId, 102, "bob"))).Single().ActivityGuid);
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 102, "bob"));
            Assert.Equal(("A", 101L, TaskState.Ready), LastTask(appInstanceId));

            (guid, appInstanceId) = AtC();
            // bob withdraws C, which reopens B for him; sending that B back still reaches A.
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.WithdrawProcessAsync(Runner(guid, appInstanceId, 102, "bob"))).Result.Status);
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 102, "bob"));
            Assert.Equal(("A", 101L, TaskState.Ready), LastTask(appInstanceId));

            (guid, appInstanceId) = AtC();
            // carol completes C, then Reverse reopens C for her; sending it back returns B to bob.
            Run(guid, appInstanceId, 103, "carol");
            Assert.Equal(WfExecutedStatus.Success, Uow(() => Workflow.ReverseProcess(Runner(guid, appInstanceId, 103, "carol"))).Status);
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 103, "carol"));
            Assert.Equal(("B", 102L, TaskState.Ready), LastTask(appInstanceId));

            (guid, appInstanceId) = AtC();
            var jumper = Runner(guid, appInstanceId, 103, "carol");
            // Setting NextActivityPerformers on the runner names the jump's target: A, performed
            // by alice.
            jumper.NextActivityPerformers = new Dictionary<string, PerformerList> { ["A"] = new PerformerList { new Performer(101, "alice") } };
            Assert.Equal(WfExecutedStatus.Success, Uow(() => Workflow.JumpProcess(jumper)).Status);
            // alice's send back of the jumped-to A goes to C and carol, where the jump came from.
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 101, "alice"));
            Assert.Equal(("C", 103L, TaskState.Ready), LastTask(appInstanceId));
        }

        [Fact]
        public void PrevStepInt_returns_a_sent_back_task_to_its_sender_instead_of_routing()
        {
            // dave gets C instead of carol, so the returned task's assignee shows whose task it
            // is.
            var (guid, appInstanceId) = AtC(new Dictionary<string, PerformerList> { ["C"] = new PerformerList { new Performer(104, "dave") } });
            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 104, "dave"));
            // With PrevStepInt, bob's run sends B straight back to dave on C instead of routing by
            // the definition.
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 102, "bob")).PrevStepInt().RunAsync()).Result.Status);
            Assert.Equal(("C", 104L, TaskState.Ready), LastTask(appInstanceId));

            Assert.Equal(WfExecutedStatus.Success, SendBack(guid, appInstanceId, 104, "dave"));
            // With neither PrevStepInt nor next performers, the run from B finds nobody for C and
            // returns PerformerIsNull.
            Assert.Equal(WfExecutedStatus.PerformerIsNull, Run(guid, appInstanceId, 102, "bob").Status);
        }

        [Fact]
        public void Reverse_reopens_a_completed_process_at_its_last_task()
        {
            var (guid, appInstanceId) = AtB();
            // Reverse is refused while the process is still running at B; bob's run then completes
            // it.
            Assert.Equal(WfExecutedStatus.Exception, Uow(() => Workflow.ReverseProcess(Runner(guid, appInstanceId, 101, "alice"))).Status);
            Run(guid, appInstanceId, 102, "bob");

            var events = new List<EventFireType>();
            // Reverse on the completed process fires ProcessReversed once and sets it back to
            // Running.
            var result = Uow(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 101, "alice"))
                .Subscribe(EventFireType.ProcessReversed, (c, s) => events.Also(e => e.Add(EventFireType.ProcessReversed)) != null).Reverse());
            Assert.Equal(WfExecutedStatus.Success, result.Status);
            Assert.Single(events);
            Assert.Equal(ProcessState.Running, Uow(() => Workflow.GetRunningProcessInstance(Runner(guid, appInstanceId, 101, "alice"))).ProcessState);
            // The reopened task is bob's on B, the last task before the process ended.
            Assert.Equal(("B", 102L, TaskState.Ready), Tasks(appInstanceId).Select(t => (t.ActivityGuid, t.AssignedToUserId, t.TaskState)).Last());

            Run(guid, appInstanceId, 102, "bob");
            // After bob completes again, a second reverse through the async call also succeeds, so
            // reversal can repeat.
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.ReverseProcessAsync(Runner(guid, appInstanceId, 101, "alice"))).Result.Status);
        }

        [Fact]
        public void Jump_lands_on_the_named_activity_the_beginning_or_the_end()
        {
            var (guid, appInstanceId) = AtB();
            var events = new List<EventFireType>();
            // NextStep names the jump target A and its performer carol; the jump fires
            // ProcessJumped once.
            var normal = Uow(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 102, "bob"))
                .NextStep(new Dictionary<string, PerformerList> { ["A"] = new PerformerList { new Performer(103, "carol") } })
                .Subscribe(EventFireType.ProcessJumped, (c, s) => events.Also(e => e.Add(EventFireType.ProcessJumped)) != null)
                .Jump());
            Assert.Equal(WfExecutedStatus.Success, normal.Status);
            Assert.Single(events);
            // B ends Closed, not Withdrawn or SendBack, and a new running A follows it.
            Assert.Equal(new[] { ("A", ActivityState.Completed), ("B", ActivityState.Closed), ("A", ActivityState.Running) }, States(appInstanceId));
            Assert.Equal(("A", 103L), Tasks(appInstanceId).Select(t => (t.ActivityGuid, t.AssignedToUserId)).Last());
            // A target that is not an activity of the definition gives Exception.
            Assert.Equal(WfExecutedStatus.Exception, Uow(() => Workflow.CreateRunner(Runner(guid, appInstanceId, 103, "carol"))
                .NextStep(new Dictionary<string, PerformerList> { ["Nowhere"] = new PerformerList { new Performer(103, "carol") } }).Jump()).Status);

            var (beginGuid, beginApp) = AtB();
            // Begin is given no performers here; the task on A is expected for alice, who started
            // this instance.
            Assert.Equal(WfExecutedStatus.Success, Uow(() => Workflow.JumpProcess(Runner(beginGuid, beginApp, 102, "bob"), JumpOption.Begin)).Status);
            Assert.Equal(("A", 101L, TaskState.Ready), Tasks(beginApp).Select(t => (t.ActivityGuid, t.AssignedToUserId, t.TaskState)).Last());

            // End completes the process and leaves no task Ready.
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.JumpProcessAsync(Runner(beginGuid, beginApp, 102, "bob"), JumpOption.End)).Result.Status);
            Assert.Equal(ProcessState.Completed, Uow(() => Workflow.GetProcessInstances(beginApp)).Single().ProcessState);
            Assert.DoesNotContain(Tasks(beginApp), t => t.TaskState == TaskState.Ready);
            // Begin also works on the completed instance: it is Running again and both EndedBy
            // fields are cleared to null.
            Assert.Equal(WfExecutedStatus.Success, Uow(() => Workflow.JumpProcess(Runner(beginGuid, beginApp, 102, "bob"), JumpOption.Begin)).Status);
            var reopened = Uow(() => Workflow.GetProcessInstances(beginApp)).Single();
            Assert.Equal((ProcessState.Running, null, null), (reopened.ProcessState, reopened.EndedByUserId, reopened.EndedByUserName));
        }

        [Fact]
        public void Next_and_previous_step_views_list_activities_with_their_users()
        {
            var (guid, appInstanceId) = AtB("gated.bpmn");
            var bob = Runner(guid, appInstanceId, 102, "bob");
            Uow(() =>
            {
                // From B in gated.bpmn, End is expected as the single next activity.
                Assert.Equal("End", Workflow.GetNextActivityOrganizationUnitUserTree(bob).Single().ActivityGuid);
                var previous = Workflow.GetPreviousStepInfo(bob);
                // Going back from B passes the gateway, and the previous tree lists A with alice
                // as its one user.
                Assert.True(previous.HasGatewayPassed);
                Assert.Equal(("A", 101L), (previous.PreviousActivityRoleUserTree.Single().ActivityGuid, previous.PreviousActivityRoleUserTree.Single().Users.Single().Id));
                Assert.Equal("A", Workflow.GetPreviousActivityTree(bob).Single().ActivityGuid);
            });
            // The async views give the same answers: gateway passed and one previous activity.
            Assert.True(Uow(() => Workflow.GetPreviousStepInfoAsync(bob).Result).HasGatewayPassed);
            Assert.Single(Uow(() => Workflow.GetPreviousActivityTreeAsync(bob).Result));

            // A started but unrun linear instance gives views from A: the next activity is B, with
            // bob.
            var linearGuid = CreateProcess("linear.bpmn");
            var linearApp = NewAppInstance(linearGuid);
            Start(linearGuid, linearApp);
            var alice = Runner(linearGuid, linearApp, 101, "alice");
            Uow(() =>
            {
                var next = Workflow.GetNextStepInfo(alice).NextActivityRoleUserTree.Single();
                Assert.Equal(("B", 102L), (next.ActivityGuid, next.Users.Single().Id));
                Assert.Equal("B", Workflow.GetNextStepInfoAsync(alice).Result.NextActivityRoleUserTree.Single().ActivityGuid);
                Assert.Equal("B", Workflow.CreateRunner(alice).GetNextActivityOrganizationUnitUserTreeAsync().Result.Single().ActivityGuid);
            });
            var taskId = Tasks(linearApp).Single().Id;
            // NextStepInt_DONTUSE writes into the alice runner's NextActivityPerformers, as the
            // assertion reads the change from that same object. The second overload then replaces
            // dave with erin.
            Uow(() => Workflow.CreateRunner(alice).OnTask(taskId).NextStepInt_DONTUSE(104, "dave"));
            Assert.Equal(104L, alice.NextActivityPerformers["B"].Single().UserId);
            Uow(() => Workflow.CreateRunner(alice).OnTask(taskId).NextStepInt_DONTUSE(new PerformerList { new Performer(105, "erin") }));
            Assert.Equal(105L, alice.NextActivityPerformers["B"].Single().UserId);
            // RunProcessAsync uses those performers, so B's new task goes to erin instead of bob.
            Assert.Equal(WfExecutedStatus.Success, UowAsync(() => Workflow.RunProcessAsync(alice)).Result.Status);
            Assert.Equal(105L, Tasks(linearApp).Last().AssignedToUserId);
        }
    }
}
