/*
 * Background job that notifies one receiver about a workflow task waiting for them. Execute
 * switches to the job's tenant and looks up the receiver's newest Ready task for the given app
 * instance and activity. It then sends a task-performed notification through the app notifier,
 * using a custom message from the document when one is present. When the task does not exist yet,
 * it polls the repository until the task appears or the retries run out, so the job can be queued
 * before the task row is visible.
 */
using Abp;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Bpm.Workflow.Engine.Essential.Job
{
    public class NotifyToReceiverJob : BackgroundJob<NotifyToReceiverJobArgs>, ITransientDependency
    {
        private readonly IAppNotifier _appNotifier;
        private readonly IRepository<TaskEntity, long> _taskRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        public NotifyToReceiverJob(
            IAppNotifier appNotifier,
            IRepository<TaskEntity, long> taskRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
          _appNotifier = appNotifier;
          _taskRepository = taskRepository;
          _unitOfWorkManager = unitOfWorkManager;
        }

        [UnitOfWork]
        public override void Execute(NotifyToReceiverJobArgs args)
        {
            // The tenant filter is set before any repository query, so GetTask searches the tenant
            // named in the arguments rather than whatever tenant is current for the job.
            using (_unitOfWorkManager.Current.SetTenantId(args.CurrentTenantId))
            {
                var receivers = new []{args.Receiver};
                var task = this.GetTask(args.AppInstaneId, args.ActiviytyGuid, args.Receiver.UserId);

                // Parsed before the task lookup, so a document that is not a JSON object makes the
                // job fail before any notification is sent.
                var document = JObject.Parse(args.Document);
                if (task != null)
                {
                    // The key must match exactly; the token's text becomes the notification body,
                    // and without it the notifier's default task message is sent.
                    if (document.ContainsKey("customNotificationMessage"))
                    {
                        var message = document["customNotificationMessage"];
                        _appNotifier.TaskPerformed(args.CurrentUserName, args.AppName, task.ActivityName, task.Id, message.ToString(), receivers,args.FromTaskCode).Wait();
                    }
                    else
                    {
                        _appNotifier.TaskPerformed(args.CurrentUserName, args.AppName, task.ActivityName, task.Id, receivers,args.FromTaskCode).Wait();

                    }
                }
                else
                {
                    //必须和JOB处理的时间范围保持一致，否则导致 NotifyToReceiverJob JOB 还在执行，但是下一个JOB就进来了
                    for (var i = 1; i <= 30; i++)
                    {
                        // Thirty waits of five seconds give the task up to 150 seconds to appear;
                        // if it never does, the job ends without notifying anyone.
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                        task = this.GetTask(args.AppInstaneId, args.ActiviytyGuid, args.Receiver.UserId);

                        if(task !=null)
                        {
                            if (document.ContainsKey("customNotificationMessage"))
                            {
                                var message = document["customNotificationMessage"];
                                _appNotifier.TaskPerformed(args.CurrentUserName, args.AppName, task.ActivityName, task.Id, message.ToString(), receivers, args.FromTaskCode).Wait();
                            }
                            else
                            {
                                _appNotifier.TaskPerformed(args.CurrentUserName, args.AppName, task.ActivityName, task.Id, receivers,args.FromTaskCode).Wait();

                            }
                            // Polling stops after the first notification, so the receiver is
                            // notified once.
                            break;
                        }
                     
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns the most recently created Ready task assigned to the user for that app instance
        /// and activity, or null when none matches; tasks in any other state are ignored.
        /// </summary>
        private TaskEntity GetTask(long appInstanceId, string activityGuid, long assignedToUserId)
        {
            return _taskRepository.GetAll()
                .Where(taskEntity => taskEntity.AppInstanceId == appInstanceId
                                     && taskEntity.ActivityGuid == activityGuid
			                         && taskEntity.TaskState == TaskState.Ready
                                     && taskEntity.AssignedToUserId == assignedToUserId).OrderByDescending(taskEntity => taskEntity.CreationTime)
                .FirstOrDefault();
        }

    }


    /// <summary>
    /// Payload queued by the message starter job; Document is the app document as JSON text, and
    /// FromTaskCode is handed to the notifier unchanged.
    /// </summary>
    public class NotifyToReceiverJobArgs
    {
        public long AppInstaneId { get; set; }

        public string ActiviytyGuid { get; set; }

        public string AppName { get; set; }

        public int? CurrentTenantId { get; set; }

        public UserIdentifier Receiver { get; set; }

        public UserIdentifier CurrentUser { get; set; }

        public string CurrentUserName { get; set; }

        public string Document { get; set; }

        public string FromTaskCode { get; set; } = null;
    }
}
