/*
 * Exercises the engine's background jobs against seeded users: user and app lookups, the
 * notification jobs that write in-app messages, the overdue jobs that flag activity and process
 * instances, the message jobs that start and end processes by topic, and the Quartz timer job that
 * starts a process on a schedule. Each test registers its own process definition and app instance
 * through BpmTestBase helpers. It then runs a job, either directly through Resolve or through the
 * job queue. Finally it reads back notifications, tasks or instance state in later Uow calls.
 * Messages is how most tests observe what a job sent.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Notifications;
using Abp.UI;
using Bpm.Apps;
using Bpm.Authorization.Users;
using Bpm.Quartz;
using Bpm.Timing;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Essential.Job;
using Bpm.Workflow.Engine.Essential.MessageEventJobs;
using Bpm.Workflow.Engine.Scheduler;
using Bpm.Workflow.Engine.Tests.Infrastructure;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;

namespace Bpm.Workflow.Engine.Tests
{
    public class JobTests : BpmTestBase
    {
        /// <summary>
        /// Fetches up to 1000 notifications of the user in the given tenant and projects each to
        /// its text. Every notification's data is cast to MessageNotificationData, so the tests
        /// only send that kind.
        /// </summary>
        private static List<string> Messages(long userId, int? tenantId = null)
        {
            return Uow(() => Resolve<IUserNotificationManager>().GetUserNotifications(new UserIdentifier(tenantId, userId), maxResultCount: 1000))
                .Select(n => ((MessageNotificationData)n.Notification.Data).Message).ToList();
        }


        [Fact]
        public void Users_and_apps_are_found_for_performers_and_processes()
        {
            EnsureUsers();
            var users = Resolve<UserManager>();
            Uow(() =>
            {
                // The tenant is part of the identity: user 102 is found with a null tenant but not
                // under tenant 8.
                Assert.Equal("bob", users.GetUser(new UserIdentifier(null, 102)).UserName);
                Assert.Null(users.GetUser(new UserIdentifier(8, 102)));
                Assert.Equal(101, users.GetTenantsFirstUserSync(null).Id);
                // Role 7 holds users 104 and 106. With current user 105, Default returns both,
                // while SameOrganizationUnit keeps only 106, which shares organization unit 5 with
                // 105 (see the performer test).
                Assert.Equal(new long[] { 104, 106 }, users.GetUserListByReceiverType(new long[] { 7 }, 105, ReceiverType.Default).Select(u => u.Id));
                Assert.Equal(new long[] { 106 }, users.GetUserListByReceiverType(new long[] { 7 }, 105, ReceiverType.SameOrganizationUnit).Select(u => u.Id));
            });

            var guid = CreateProcess("linear.bpmn");
            // The app is inserted for tenant 6, so the lookup for the same guid and version with a
            // null tenant below finds nothing.
            var appId = Uow(() => Repository<App>().InsertAndGetId(new App { TenantId = 6, Code = "C", Name = "N", ProcessGuid = guid, ProcessVersion = "1" }), 6);
            // Only activity A gets a dynamic property, so the lookup for B comes back as a null
            // result.
            Uow(() => Repository<AppTaskDynamicProperty>().Insert(new AppTaskDynamicProperty { AppId = appId, ActivityGuid = "A", DisableNotification = true }));
            Uow(() =>
            {
                var apps = Resolve<AppManager>();
                Assert.Equal(appId, apps.GetAppByProcessFromDatabase(6, guid, "1").Single().Id);
                Assert.Empty(apps.GetAppByProcessFromDatabase(null, guid, "1"));
                Assert.True(apps.GetAppTaskDynamicProperty(appId, "A").Result.DisableNotification);
                Assert.Null(apps.GetAppTaskDynamicProperty(appId, "B").Result);
            });
        }

        [Fact]
        public void Notification_jobs_send_custom_messages_wait_for_tasks_and_send_in_app_only_when_asked()
        {
            var guid = CreateProcess("linear.bpmn");
            var appInstanceId = NewAppInstance(guid);
            Start(guid, appInstanceId, 301, "gus");
            // Local factory so the two custom-message runs differ only in their Document JSON. A
            // customNotificationMessage field replaces the default "sent you the task" text.
            NotifyToReceiverJobArgs Args(string document) => new NotifyToReceiverJobArgs
            {
                AppInstaneId = appInstanceId, ActiviytyGuid = "A", AppName = "Leave", Receiver = new UserIdentifier(null, 301),
                CurrentUserName = "ALICE", Document = document
            };
            Resolve<NotifyToReceiverJob>().Execute(Args("{\"customNotificationMessage\":\"please look\"}"));
            Resolve<NotifyToReceiverJob>().Execute(Args("{}"));
            // The expected order is the reverse of the execution order, so notifications come back
            // newest first.
            Assert.Equal(new[] { "ALICE sent you the task A of Leave.", "please look" }, Messages(301));

            // The task for B appears only after the job started waiting for it.
            var waiting = Task.Run(() => Resolve<NotifyToReceiverJob>().Execute(new NotifyToReceiverJobArgs
            {
                AppInstaneId = appInstanceId, ActiviytyGuid = "B", AppName = "Leave", Receiver = new UserIdentifier(null, 302), CurrentUserName = "GUS", Document = "{}"
            }));
            // The one-second pause lets the job start waiting before task B exists. The job is
            // expected to block until Run creates B for user 302 and then send.
            Thread.Sleep(1000);
            Run(guid, appInstanceId, 301, "gus", next: new Dictionary<string, PerformerList> { ["B"] = new PerformerList { new Performer(302, "hal") } });
            // The 15-second bound makes a job that never sees the task fail the test instead of
            // hanging it.
            Assert.True(waiting.Wait(TimeSpan.FromSeconds(15)));
            Assert.Equal("GUS sent you the task B of Leave.", Messages(302).Single());

            var receivers = new PerformerList { new Performer(null, 303, "ivy", null, null) };
            // Without SendNotificationInApp nothing reaches the in-app store, so only the "sent"
            // topic shows up for 303.
            Resolve<SendNotificationJob>().Execute(new SendNotificationJobArgs { Topic = "not sent", Receivers = receivers });
            Resolve<SendNotificationJob>().Execute(new SendNotificationJobArgs { Topic = "sent", Receivers = receivers, SendNotificationInApp = true });
            Assert.Equal("sent", Messages(303).Single());

            // A job that fails is left in ABP's store for a later try.
            var failing = Resolve<IBackgroundJobManager>().Enqueue<SendNotificationJob, SendNotificationJobArgs>(new SendNotificationJobArgs { Topic = "nobody", SendNotificationInApp = true });
            RunJobs();
            // Enqueue returns the job id as a string, which the store looks up as a long.
            Assert.True(Resolve<IBackgroundJobStore>().Get(long.Parse(failing)).NextTryTime > DateTime.Now);
        }

        [Fact]
        public void Overdue_jobs_mark_running_work_of_the_tenant_and_notify_the_assignees()
        {
            var guid = CreateProcess("linear.bpmn", 4);
            var appInstanceId = NewAppInstance(guid, 4);
            // Starts tenant 4's process with two performers on A, which is why the overdue texts
            // list "kim,lee".
            var processInstanceId = UowAsync(() => Workflow.CreateRunner(4, 401, "jan").UseApp(appInstanceId, "Leave", "L").UseProcess(guid, "1")
                .NextStep(new Dictionary<string, PerformerList> { ["A"] = new PerformerList { new Performer(402, "kim"), new Performer(403, "lee") } })
                .StartAsync(), 4).Result.ProcessInstanceIDStarted;
            // The highest-id activity instance of the app instance is the running A that the jobs
            // target.
            var activity = Uow(() => Repository<ActivityInstance>().GetAll().Where(a => a.AppInstanceId == appInstanceId).OrderBy(a => a.Id).ToList(), 4).Last();

            // Tenant 5 does not match the activity's tenant 4, so this run sends nothing.
            Resolve<ActivityOverdueJob>().Execute(new ActivityOverdueJobArgs { TenantId = 5, ActivityInstanceId = activity.Id, AppInstanceId = appInstanceId });
            Assert.Empty(Messages(402, 4));
            Resolve<BeforeActivityOverdueJob>().Execute(new BeforeActivityOverdueJobArgs { TenantId = 4, ActivityInstanceId = activity.Id, RemainedDuration = TimeDuration.Parse("30m") });
            Resolve<ActivityOverdueJob>().Execute(new ActivityOverdueJobArgs { TenantId = 4, ActivityInstanceId = activity.Id, AppInstanceId = appInstanceId });
            // Newest first again: the overdue text from the later job precedes the 30-minute
            // reminder from the earlier one.
            Assert.Equal(new[] { "The task A of Leave (kim,lee) is overdue.", "The task A of Leave (kim,lee) is due in 30 minutes." }, Messages(403, 4));
            // Once the overdue job has run, the activity's timer status reads Completed.
            Assert.Equal(JobTimerStatus.Completed, Uow(() => Repository<ActivityInstance>().Get(activity.Id), 4).JobTimerStatus);

            Resolve<ProcessOverdueJob>().Execute(new ProcessOverdueJobArgs { TenantId = 4, ProcessInstanceId = processInstanceId });
            Assert.Equal(JobTimerStatus.Completed, Uow(() => Repository<ProcessInstance>().Get(processInstanceId), 4).JobTimerStatus);
        }

        /// <summary>
        /// Builds the message start job arguments. The topic carries a "|ignored" suffix, yet
        /// processes whose start expression is the bare topic are still expected to match. The
        /// document supplies amount 12 and a TaskOverdueExpression of 1d.
        /// </summary>
        private static MessageProcessJobArgs MessageArgs(string topic, long? targetUserId = null, string performers = null)
        {
            return new MessageProcessJobArgs
            {
                TargetUserId = targetUserId,
                Performers = performers,
                Document = JObject.Parse("{\"amount\":12,\"TaskOverdueExpression\":\"1d\"}"),
                WfAppRunner = new WfAppRunner { MessageTopic = topic + "|ignored", UserId = 101, UserName = "alice", AppName = "Orders" }
            };
        }

        [Fact]
        public void Messages_start_processes_with_and_without_an_app_and_end_them()
        {
            EnsureUsers();
            // A fresh topic per run, so no other process with a message start shares it.
            var topic = "order-" + Guid.NewGuid().ToString("N");
            // The end expression "topic-42-closed" is what the ender's template expands to at the
            // end of the test.
            var guid = CreateProcess("linear.bpmn", startType: ProcessStartType.Message, startExpression: topic,
                endType: ProcessStartType.Message, endExpression: topic + "-42-closed");
            // No App row exists for the process yet, so the instance gets the app code FAKE. It
            // stores the document's amount as the condition text "12", and the runner's user 101
            // receives the first task.
            Enqueue<MessageProcessStarterJob, MessageProcessJobArgs>(MessageArgs(topic));
            var noApp = Uow(() => Repository<AppInstance>().Single(a => a.ProcessGuid == guid));
            Assert.Equal(("FAKE", "12"), (noApp.AppCode, noApp.GetConditionTexts()["amount"]));
            Assert.Equal(101, Tasks(noApp.Id).Single().AssignedToUserId);

            Uow(() => Repository<App>().Insert(new App { Code = "ORD", Name = "Orders", ProcessGuid = guid, ProcessVersion = "1" }));
            // Each case picks the first assignee: a Performers JSON list wins (104); otherwise
            // TargetUserId is used (105); otherwise the runner's user (101).
            var cases = new (long? Target, string Performers, long Expected)[]
            {
                (null, "[{\"Id\":104,\"UserName\":\"dave\",\"FullName\":\"DAVE\"}]", 104),
                (105, null, 105),
                (null, null, 101)
            };
            foreach (var (target, performers, expected) in cases)
            {
                Enqueue<MessageProcessStarterJob, MessageProcessJobArgs>(MessageArgs(topic, target, performers));
                // The highest-id app instance of the process is the one this iteration started.
                var appInstance = Uow(() => Repository<AppInstance>().GetAll().Where(a => a.ProcessGuid == guid).OrderBy(a => a.Id).ToList()).Last();
                Assert.Equal(("ORD", expected), (appInstance.AppCode, Tasks(appInstance.Id).Single().AssignedToUserId));
                // The starter is expected to have queued a NotifyToReceiverJob for the new task's
                // assignee.
                Assert.Contains(RecordingJobStore.ArgsOf<NotifyToReceiverJob, NotifyToReceiverJobArgs>(), a => a.AppInstaneId == appInstance.Id && a.Receiver.UserId == expected);
                // The document's TaskOverdueExpression of 1d gives the newest activity an overdue
                // time.
                Assert.NotNull(Activities(appInstance.Id).Last().OverdueDateTime);
            }

            // No performer resolves from target 999, so instead of a start, user 101 receives a
            // message naming the app.
            Enqueue<MessageProcessStarterJob, MessageProcessJobArgs>(MessageArgs(topic, 999));
            Assert.Contains(Messages(101), m => m.StartsWith("No perfomers found to start Orders"));

            var emptyTopic = "empty-" + topic;
            var empty = CreateProcess("empty.bpmn", startType: ProcessStartType.Message, startExpression: emptyTopic);
            Uow(() => Repository<App>().Insert(new App { Code = "E", Name = "Empty", ProcessGuid = empty, ProcessVersion = "1" }));
            // Called directly rather than enqueued, so the UserFriendlyException from a process
            // with no first task reaches the test.
            Assert.Equal("The process has no first task after its start",
                Assert.Throws<UserFriendlyException>(() => Resolve<MessageProcessStarterJob>().Execute(MessageArgs(emptyTopic))).Message);

            // "{orderId}" is filled from Conditions with 42, giving "topic-42-closed", which
            // matches the end expression set when the process was created.
            var ender = new MessageWfAppRunner { MessageTopic = topic + "-{orderId}-closed", UserId = 101, UserName = "alice" };
            ender.Conditions["orderId"] = 42;
            Enqueue<MessageProcessEndJobs, MessageProcessEndJobArgs>(new MessageProcessEndJobArgs { WfAppRunner = ender });
            // Every instance of the process, whether started with or without the app, must be
            // Terminated.
            Assert.All(Uow(() => Repository<ProcessInstance>().GetAll().Where(p => p.ProcessGuid == guid).ToList()),
                p => Assert.Equal(ProcessState.Terminated, p.ProcessState));
        }

        [Fact]
        public void A_timer_process_starts_when_its_schedule_fires_and_resumes_after_a_pause()
        {
            EnsureUsers();
            // A Quartz cron expression that fires every second.
            var guid = CreateProcess("linear.bpmn", startType: ProcessStartType.Timer, startExpression: "* * * * * ?");
            // Trigger keys take the form trigger_host_{guid}_{version} in group host_{guid}.
            // "host" matches the null tenant passed to PauseJob.
            var trigger = new TriggerKey($"trigger_host_{guid}_1", "host_" + guid);
            Resolve<TimerProcessJobManager>().PauseJob(null, guid, 1).Wait();
            Assert.Equal(TriggerState.Paused, Resolve<IScheduler>().GetTriggerState(trigger).Result);
            Resolve<TimerProcessJobManager>().ResumeJob(guid).Wait();
            Assert.Equal(TriggerState.Normal, Resolve<IScheduler>().GetTriggerState(trigger).Result);
            // Polls every 250 ms for up to 15 seconds until at least one instance exists, then
            // returns all instances of the guid, possibly none if the deadline passed.
            List<ProcessInstance> Started(string processGuid)
            {
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < deadline && Uow(() => Repository<ProcessInstance>().Count(p => p.ProcessGuid == processGuid)) == 0)
                {
                    Thread.Sleep(250);
                }
                return Uow(() => Repository<ProcessInstance>().GetAll().Where(p => p.ProcessGuid == processGuid).ToList());
            }
            var started = Started(guid);
            Uow(() => Workflow.DeleteProcess(guid));
            Assert.NotEmpty(started);
            // A timer start without an app records the app name NoApp.
            Assert.Equal("NoApp", started[0].AppName);

            // A group that names a version starts that version.
            var upgraded = CreateProcess("linear.bpmn");
            Uow(() => Workflow.UpgradeProcess(upgraded, "1", "2"));
            // The job name ends in _1, but its group ends in _2. The started instance is expected
            // to be version 2, so the version in the group is the one used.
            Resolve<IQuartzScheduleJobManager>().ScheduleAsync<TimerStartTaskJob>(job => job.WithIdentity($"job_host_{upgraded}_1", $"host_{upgraded}_2"),
                t => t.StartNow()).Wait();
            Assert.Equal("2", Started(upgraded).Single().Version);
        }

        [Fact]
        public void FixedFolder_gives_the_child_folder_below_the_current_one()
        {
            // Paths are split on ">". The result is the segment right after the current path,
            // wherever that path occurs: "X>A>B>C" with "A" gives "B". The result is null when the
            // current path is absent or has no child.
            Assert.Equal("B", "A>B>C".FixedFolder("A"));
            Assert.Equal("B", "X>A>B>C".FixedFolder("A"));
            Assert.Equal("C", "A>B>C".FixedFolder("A>B"));
            Assert.Null("A>B".FixedFolder("Q"));
            Assert.Null("A".FixedFolder("A"));
        }
    }
}
