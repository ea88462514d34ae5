/*
 * Checks process-instance and task operations on started linear.bpmn instances. These cover
 * suspending, resuming and ending a process, task read and mail flags, entrusting and replacing
 * tasks, overdue timers, and queries over what a run produced. Started builds each instance
 * through BpmTestBase and keeps the process instance id that the calls keyed by instance id need.
 * Results are read back in separate units of work, so each assertion sees committed state. The
 * overdue test reads enqueued job args from RecordingJobStore.
 */
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class InstanceTests : BpmTestBase
    {
        private static (string Guid, long AppInstanceId, long ProcessInstanceId) Started()
        {
            EnsureUsers();
            var guid = CreateProcess("linear.bpmn");
            var appInstanceId = NewAppInstance(guid);
            // Start's result carries the new process instance id.
            return (guid, appInstanceId, Start(guid, appInstanceId).ProcessInstanceIDStarted);
        }

        [Fact]
        public void Suspended_processes_refuse_runs_until_resumed_and_ended_ones_close_their_tasks()
        {
            var (guid, appInstanceId, processInstanceId) = Started();
            // Right after the start, only alice's task on A exists, so Single holds.
            var taskId = Tasks(appInstanceId).Single().Id;
            // Suspend is called by task id with a runner, then again by process instance id. The
            // second call, on the already suspended instance, is expected to return false.
            Assert.True(UowAsync(() => Workflow.SuspendProcess(taskId, Runner(guid, appInstanceId, 101, "alice"))).Result);
            Assert.False(UowAsync(() => Workflow.SuspendProcess(processInstanceId, 101, "alice")).Result);
            // A suspended instance refuses alice's run with Exception. Resume then works once, and
            // a second resume returns false.
            Assert.Equal(WfExecutedStatus.Exception, Run(guid, appInstanceId, 101, "alice").Status);
            Assert.True(UowAsync(() => Workflow.ResumeProcess(processInstanceId, Runner(guid, appInstanceId, 101, "alice"))).Result);
            Assert.False(UowAsync(() => Workflow.ResumeProcess(processInstanceId, Runner(guid, appInstanceId, 101, "alice"))).Result);
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 101, "alice").Status);

            // Terminating after alice ran A closes bob's task on B. A terminated instance can be
            // neither canceled nor discarded.
            Assert.True(UowAsync(() => Workflow.TerminateProcessAsync(Runner(guid, appInstanceId, 101, "alice"))).Result);
            Assert.Equal(ProcessState.Terminated, Uow(() => Workflow.GetProcessInstance(processInstanceId)).ProcessState);
            Assert.Equal(TaskState.Closed, Tasks(appInstanceId).Last().TaskState);
            Assert.False(Uow(() => Workflow.CancelProcess(Runner(guid, appInstanceId, 101, "alice"))));
            Assert.False(Uow(() => Workflow.DiscardProcess(Runner(guid, appInstanceId, 101, "alice"))));

            // Each way of ending runs on its own fresh instance and is expected to leave its
            // matching state.
            foreach (var (end, state) in new (Func<WfAppRunner, bool>, ProcessState)[]
                     {
                         (r => Workflow.CancelProcess(r), ProcessState.Canceled),
                         (r => Workflow.DiscardProcess(r), ProcessState.Discarded)
                     })
            {
                var (otherGuid, otherApp, otherInstance) = Started();
                Assert.True(Uow(() => end(Runner(otherGuid, otherApp, 101, "alice"))));
                Assert.Equal(state, Uow(() => Workflow.GetProcessInstance(otherInstance)).ProcessState);
            }
        }

        [Fact]
        public void Task_operations_read_mail_entrust_and_replace()
        {
            var (guid, appInstanceId, _) = Started();
            var task = Tasks(appInstanceId).Single();
            Uow(() =>
            {
                // The mail flag is checked before and after SetTaskEMailSent in separate units, so
                // the second check sees the committed flag.
                Assert.True(Workflow.SetTaskRead(Runner(guid, appInstanceId, 101, "alice")));
                Assert.Contains(Workflow.GetTaskListEMailUnSent(), t => t.Id == task.Id);
                Assert.True(Workflow.SetTaskEMailSent(task.Id));
            });
            Uow(() =>
            {
                Assert.NotNull(Repository<TaskEntity>().Get(task.Id).ReadedDateTime);
                Assert.DoesNotContain(Workflow.GetTaskListEMailUnSent(), t => t.Id == task.Id);
                // GetFirstRunningTask, keyed by A's activity instance id, finds the same task, and
                // IsLastTask is expected to be false for it.
                Assert.Equal(task.Id, Workflow.GetFirstRunningTask(task.ActivityInstanceId).Id);
                Assert.Equal("alice", Workflow.GetTaskPerformers(Runner(guid, appInstanceId, 101, "alice")).Single().UserName);
                Assert.False(Workflow.IsLastTask(task.Id));
            });

            // Passing false keeps alice's task Ready beside dave's new one, and both ids are
            // joined in AssignedToUserIds.
            Assert.True(Uow(() => Workflow.EntrustTask(new TaskEntrustedEntity { TaskId = task.Id, RunnerId = 101, RunnerName = "alice", EntrustToUserId = 104, EntrustToUserName = "dave" }, false)));
            Assert.Equal(new[] { (101L, TaskState.Ready), (104L, TaskState.Ready) }, Tasks(appInstanceId).Select(t => (t.AssignedToUserId, t.TaskState)));
            Assert.Equal("101,104", Uow(() => Workflow.GetActivityInstance(task.ActivityInstanceId)).AssignedToUserIds);
            // The default call cancels alice's task and adds erin's, so the activity lists dave
            // and erin by id and by name.
            Assert.True(Uow(() => Workflow.EntrustTask(new TaskEntrustedEntity { TaskId = task.Id, RunnerId = 101, RunnerName = "alice", EntrustToUserId = 105, EntrustToUserName = "erin" })));
            Assert.Equal(new[] { (101L, TaskState.Canceled), (104L, TaskState.Ready), (105L, TaskState.Ready) }, Tasks(appInstanceId).Select(t => (t.AssignedToUserId, t.TaskState)));
            var entrusted = Uow(() => Workflow.GetActivityInstance(task.ActivityInstanceId));
            Assert.Equal(("104,105", "dave,erin"), (entrusted.AssignedToUserIds, entrusted.AssignedToUserNames));
            // IsMineTask checks a user against the activity instance: erin, 105, is assigned and
            // alice no longer is.
            Assert.True(Uow(() => Workflow.IsMineTask(entrusted, 105)));
            Assert.False(Uow(() => Workflow.IsMineTask(entrusted, 101)));
            // An entrust with no runner given is expected to return false.
            Assert.False(Uow(() => Workflow.EntrustTask(new TaskEntrustedEntity { TaskId = task.Id, EntrustToUserId = 106 })));

            // Replacing by frank leaves only his task Ready, and the activity's assignees become
            // just 106.
            Assert.True(UowAsync(() => Workflow.ReplaceTask(task.Id, new List<TaskReplacedEntity> { new TaskReplacedEntity { ReplacedByUserId = 106, ReplacedByUserName = "frank" } },
                Runner(guid, appInstanceId, 101, "alice"))).Result);
            Assert.Equal(new long[] { 106 }, Tasks(appInstanceId).Where(t => t.TaskState == TaskState.Ready).Select(t => t.AssignedToUserId));
            Assert.Equal("106", Uow(() => Workflow.GetActivityInstance(task.ActivityInstanceId)).AssignedToUserIds);
            // frank's run of A creates B's task, for which IsLastTask is true.
            Assert.Equal(WfExecutedStatus.Success, Run(guid, appInstanceId, 106, "frank").Status);
            Assert.True(Uow(() => Workflow.IsLastTask(Tasks(appInstanceId).Last().Id)));
        }

        [Fact]
        public void Due_times_are_stored_scheduled_and_marked_handled()
        {
            var (guid, appInstanceId, processInstanceId) = Started();
            var due = DateTime.UtcNow.AddDays(1);
            // SetProcessOverdue stores the due time and enqueues a ProcessOverdueJob. ArgsOf finds
            // its args by process instance id among all jobs recorded in the run.
            Assert.True(Uow(() => Workflow.SetProcessOverdue(processInstanceId, due, Runner(guid, appInstanceId, 101, "alice"))));
            Assert.Contains(RecordingJobStore.ArgsOf<ProcessOverdueJob, ProcessOverdueJobArgs>(), a => a.ProcessInstanceId == processInstanceId);
            // The newest activity instance is A's, and its timer is marked completed along with
            // the process's.
            var activityId = Activities(appInstanceId).Last().Id;
            Uow(() =>
            {
                Workflow.SetProcessJobTimerCompleted(processInstanceId);
                Workflow.SetActivityJobTimerCompleted(activityId);
            });
            var instance = Uow(() => Workflow.GetProcessInstance(processInstanceId));
            // Ticks count 100 ns units, so dividing by 10 compares at microseconds, the precision
            // PostgreSQL timestamps keep. For example, 638000000000000001 and 638000000000000000
            // both give 63800000000000000.
            Assert.Equal((JobTimerStatus.Completed, due.Ticks / 10), (instance.JobTimerStatus, instance.OverdueDateTime.Value.Ticks / 10));
            Assert.NotNull(instance.JobTimerTreatedDateTime);
            Assert.Equal(JobTimerStatus.Completed, Uow(() => Workflow.GetActivityInstance(activityId)).JobTimerStatus);
        }

        [Fact]
        public void Queries_return_what_the_run_produced()
        {
            var (guid, appInstanceId, processInstanceId) = Started();
            // After alice runs A, the instance holds Start, A and B, with B running for bob.
            Run(guid, appInstanceId, 101, "alice");
            var alice = Runner(guid, appInstanceId, 101, "alice");
            // Activities come back in Id order, so activities[1] is A.
            var activities = Activities(appInstanceId);
            var bTask = Tasks(appInstanceId).Last();
            Uow(() =>
            {
                Assert.Equal(processInstanceId, Workflow.GetProcessInstances(appInstanceId).Single().Id);
                Assert.Equal(processInstanceId, Workflow.GetProcessInstanceByActivity(activities[1].Id).Id);
                Assert.Equal(processInstanceId, Workflow.GetRunningProcessInstance(alice).Id);
                Assert.Equal(1, Workflow.GetProcessInstanceCount(guid, "1"));
                Assert.Equal("alice", Workflow.GetProcessInitiator(processInstanceId).UserName);
                Assert.Equal(new[] { "Start", "A", "B" }, Workflow.GetActivityInstances(processInstanceId).Select(a => a.ActivityGuid));
                // The coalesce maps a null ActivityName to "Start", so the completed list from B's
                // task is expected to be the start instance, then A.
                Assert.Equal(new[] { "Start", "A" }, Workflow.GetActivityInstanceCompleted(bTask.Id).Select(a => a.ActivityName ?? "Start"));
                Assert.Equal(2, Workflow.GetActivityInstanceCompleted(alice).Count);
                // Two transition instances are expected for this run, F1 then F2.
                Assert.Equal(new[] { "F1", "F2" }, Workflow.GetTransitionInstanceList(new TransitionInstanceQuery { AppInstanceId = appInstanceId, ProcessGuid = guid }).Select(t => t.TransitionGuid));
                Assert.Equal("B", Workflow.GetTargetActivityInstanceList(activities[1].Id).Single().ActivityGuid);
                // The running node is B, and it is bob's rather than alice's.
                var running = Workflow.GetRunningNode(alice);
                Assert.Equal("B", running.ActivityGuid);
                Assert.True(Workflow.IsMineTask(running, 102));
                Assert.False(Workflow.IsMineTask(running, 101));
                Assert.Equal(running.Id, Workflow.GetRunningActivityInstance(appInstanceId, guid).Single().Id);

                var instance = Workflow.GetProcessInstance(processInstanceId);
                // The changed code is written through UpdateProcessInstance and read back in a new
                // unit below.
                instance.AppInstanceCode = "changed";
                Workflow.UpdateProcessInstance(instance);
            });
            Assert.Equal("changed", Uow(() => Workflow.GetProcessInstance(processInstanceId)).AppInstanceCode);
        }
    }
}
