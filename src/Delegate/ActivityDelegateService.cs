/*
 * Supplies delegate services with activity-instance lookups and carries the process and activity
 * details they work on. ActivityDelegateService hands its resolver and DelegateContext to the base
 * class and fetches activity instances through a short-lived manager. DelegateContext is a plain
 * property bag whose only defaults are version zero and not global.
 */
using Abp.Dependency;
using Castle.Core.Logging;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Essential.Job;
using Bpm.Workflow.Engine.Service;
using Bpm.Workflow.Engine.Xpdl;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using Abp;
using Bpm.Notifications;

namespace Bpm.Workflow.Engine.Delegate
{
    public class ActivityDelegateService : DelegateServiceBase, IDelegateService
    {
        private readonly IIocResolver _iocResolver;

        public ActivityDelegateService(IIocResolver iocResolver, DelegateContext context) :base(context,iocResolver)
        {
            _iocResolver = iocResolver;
        }

        /// <summary>
        /// Resolves the manager in a disposable scope so it is released once the lookup returns;
        /// the as cast yields null when the found instance is not a T.
        /// </summary>
        public override T GetInstance<T>(long id)
        {
            using (var activityScoped = _iocResolver.ResolveAsDisposable<ActivityInstanceManager>())
            {
                var instance = activityScoped.Object.GetById(id);
                return instance as T;
            }
            
        }

    }
    public class DelegateContext
    {
        public long AppInstanceId { get; set; }

        public string ProcessGuid { get; set; }

        public int ProcessVersion { get; set; } = 0;

        public long ProcessInstanceId { get; set; }

        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public string ActivityCode { get; set; }

        public ActivityResource ActivityResource { get; set; }

        public bool IsGlobal { get; set; } = false;

    }

}
