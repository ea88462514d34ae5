/*
 * Background job that ends running processes in response to a message. ExecuteAsync opens a unit
 * of work under the runner's tenant. TerminateProcessByMessage then builds the concrete end topic
 * from the runner's topic and conditions, asks the task manager for the running processes tied to
 * that topic, and terminates each one on behalf of the message's user.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Threading;
using Bpm.Apps;
using Bpm.Authorization.Users;
using Bpm.Notifications;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Core.Result;
using Bpm.Workflow.Engine.Service;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Bpm.Workflow.Engine.Essential.MessageEventJobs
{
    public class MessageProcessEndJobArgs
    {
        public MessageWfAppRunner WfAppRunner { get; set; }
    }

    public class MessageProcessEndJobs : AsyncBackgroundJob<MessageProcessEndJobArgs>, ITransientDependency
    {
        private readonly IWorkflowService _workflowService;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly TaskManager _taskManager;

        public MessageProcessEndJobs(
            IWorkflowService workflowService,
            IUnitOfWorkManager unitOfWorkManager,
            TaskManager taskManager
            )
        {
            _workflowService = workflowService;
            _unitOfWorkManager = unitOfWorkManager;
            _taskManager = taskManager;
        }

        [UnitOfWork]
        public async override Task ExecuteAsync(MessageProcessEndJobArgs args)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // The tenant comes from the message runner, so the process lookup and the
                // terminations happen inside that tenant.
                using (_unitOfWorkManager.Current.SetTenantId(args.WfAppRunner.TenantId))
                {
                    await TerminateProcessByMessage(args);
                }
            });
        }


        /// <summary>
        /// 根据 Message 判断是否结束 Process
        /// </summary>
        /// <param name="args"></param>
        private async Task TerminateProcessByMessage(MessageProcessEndJobArgs args)
        {
            var topic = args.WfAppRunner.MessageTopic;
            // Conditions are flattened to strings for the topic substitution; a null value becomes
            // an empty string instead of being dropped, so every key reaches ConvertHelper.
            IDictionary<string, string> conditions = args.WfAppRunner.Conditions
            .ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value?.ToString() ?? string.Empty
            );

            // The topic and the string conditions go to
            // ConvertHelper.ReplaceActivityDescriptionRegex, and its result is the topic used for
            // the process lookup.
            var endMessageTopic = ConvertHelper.ReplaceActivityDescriptionRegex(topic, conditions);

            // Each process returned for the resolved topic is terminated; an empty result
            // terminates nothing.
            var processes = await _taskManager.GetRunningProcessesByEndMessageTopic(endMessageTopic);

            foreach (var process in processes)
            {
                // The runner identifies the process instance by app instance and process guid and
                // acts as the user who sent the message; terminations are awaited one after
                // another, so an exception stops the remaining ones.
                var processTerminater = new WfAppRunner
                {
                    AppInstanceId = process.AppInstanceId,
                    ProcessGuid = process.ProcessGuid,
                    UserId = args.WfAppRunner.UserId,
                    UserName = args.WfAppRunner.UserName
                };

                await _workflowService.TerminateProcessAsync(processTerminater);
            }

        }
    }
}
