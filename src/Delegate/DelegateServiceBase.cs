/*
 * Base for the delegate services handed to event functions. It copies the ids from a
 * DelegateContext, then reads or writes the app instance's conditions and document and the process
 * variables through repositories resolved from the IIocResolver. Each call begins its own unit of
 * work with the MayHaveTenant filter disabled and completes it before returning. Subclasses supply
 * GetInstance.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.Flow.Web.Api;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Delegate
{
    /// <summary>
    /// What a delegate may read and change of its process: the app instance's conditions and
    /// document, and the process variables.
    /// </summary>
    public abstract class DelegateServiceBase : IDelegateService
    {
        private readonly IIocResolver _iocResolver;

        protected DelegateServiceBase(DelegateContext context, IIocResolver iocResolver)
        {
            _iocResolver = iocResolver;
            ProcessInstanceId = context.ProcessInstanceId;
            AppInstanceId = context.AppInstanceId;
            ActivityGuid = context.ActivityGuid;
            ProcessGuid = context.ProcessGuid;
            // ProcessVersion is kept as text, so a context version of 0 reads as "0".
            ProcessVersion = context.ProcessVersion.ToString();
        }

        public long ProcessInstanceId { get; set; }
        public long AppInstanceId { get; set; }
        /// <summary>
        /// RunnerUserId, RunnerTenantId and TaskId are not filled from the context; they stay null
        /// until someone assigns them.
        /// </summary>
        public long? RunnerUserId { get; set; }
        public int? RunnerTenantId { get; set; }
        public long? TaskId { get; set; }
        public string ActivityGuid { get; set; }
        public string ProcessGuid { get; set; }
        public string ProcessVersion { get; set; }

        public IIocResolver GetResolver()
        {
            return _iocResolver;
        }

        public long GetProcessInstanceId()
        {
            return ProcessInstanceId;
        }

        /// <summary>
        /// Shared wrapper: loads the app instance by AppInstanceId, runs action with it and its
        /// repository, and completes the unit of work. A missing app instance throws
        /// WorkflowException, and an exception inside action skips Complete.
        /// </summary>
        private T WithAppInstance<T>(Func<AppInstance, IRepository<AppInstance, long>, T> action)
        {
            using var unitOfWorkManager = _iocResolver.ResolveAsDisposable<IUnitOfWorkManager>();
            using var repository = _iocResolver.ResolveAsDisposable<IRepository<AppInstance, long>>();
            using var unitOfWork = unitOfWorkManager.Object.Begin();
            using (unitOfWorkManager.Object.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var appInstance = repository.Object.FirstOrDefault(AppInstanceId)
                    ?? throw new Common.WorkflowException($"App instance {AppInstanceId} was not found.");
                var result = action(appInstance, repository.Object);
                unitOfWork.Complete();
                return result;
            }
        }

        public string GetVariable(ProcessVariableType variableType, string name)
        {
            using var unitOfWorkManager = _iocResolver.ResolveAsDisposable<IUnitOfWorkManager>();
            using var repository = _iocResolver.ResolveAsDisposable<IRepository<ProcessVariable, long>>();
            using var unitOfWork = unitOfWorkManager.Object.Begin();
            using (unitOfWorkManager.Object.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                // The newest matching row by Id wins, so a value set again shadows older rows.
                // Activity variables must also match ActivityGuid; process variables ignore it.
                var variable = repository.Object.GetAll()
                    .Where(v => v.ProcessInstanceId == ProcessInstanceId && v.VariableType == variableType && v.Name == name)
                    .Where(v => variableType != ProcessVariableType.Activity || v.ActivityGuid == ActivityGuid)
                    .OrderByDescending(v => v.Id)
                    .FirstOrDefault();
                unitOfWork.Complete();
                // Null when no row matches, which GetVariableThroughly relies on to fall back to
                // the process variable.
                return variable?.Value;
            }
        }

        /// <summary>
        /// The variable of the current activity, else of the process.
        /// </summary>
        public string GetVariableThroughly(string name)
        {
            return GetVariable(ProcessVariableType.Activity, name) ?? GetVariable(ProcessVariableType.Process, name);
        }

        public JToken GetCondition(string name)
        {
            return WithAppInstance((appInstance, _) => appInstance.GetConditions()[name]);
        }

        public void SetCondition(string name, JToken value)
        {
            // Update is called explicitly after the change, so the new condition is written when
            // the unit of work completes.
            WithAppInstance((appInstance, repository) =>
            {
                appInstance.SetCondition(name, value);
                repository.Update(appInstance);
                return true;
            });
        }

        public void SetObjectCondition(string name, object value)
        {
            // A null value is passed on as a null token instead of being converted.
            SetCondition(name, value == null ? null : JToken.FromObject(value));
        }

        public void SetArrayCondition(string name, JArray value)
        {
            SetCondition(name, value);
        }

        public void SetLongCondition(string name, long value)
        {
            // Stored as a JSON integer value.
            SetCondition(name, new JValue(value));
        }

        public IDictionary<string, JToken> GetConditionKeyValuePairs()
        {
            // Builds a new dictionary from the properties of the conditions object; adding or
            // removing keys in it does not change the app instance.
            return WithAppInstance((appInstance, _) =>
                (IDictionary<string, JToken>)appInstance.GetConditions().Properties().ToDictionary(p => p.Name, p => p.Value));
        }

        public JObject GetDocument()
        {
            // An empty or whitespace Document gives an empty object; any other text must be a JSON
            // object, or JObject.Parse throws.
            return WithAppInstance((appInstance, _) =>
                string.IsNullOrWhiteSpace(appInstance.Document) ? new JObject() : JObject.Parse(appInstance.Document));
        }

        /// <summary>
        /// Subclasses decide how an entity of type T is loaded by its id.
        /// </summary>
        public abstract T GetInstance<T>(long id) where T : class;
    }
}
