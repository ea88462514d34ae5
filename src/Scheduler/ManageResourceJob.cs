/*
 * Runs one resource operation, chosen by args.Service.CrudOperation, under the tenant given in the
 * arguments. Update, Delete and Insert pass the whole argument object to the resource manager.
 * Select reads, serializes the result with Json.NET and stores the JSON on the app instance as a
 * condition. Any other operation value does nothing.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Bpm.Workflow.Engine.Business.Manager;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json;

namespace Bpm.Workflow.Engine.Scheduler;

public class ManageResourceJob : BackgroundJob<ManageResourceJobArgs>, ITransientDependency
{
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IResourceServiceManager _resourceManager;
    private readonly TaskManager _taskManager;

    public ManageResourceJob(IUnitOfWorkManager unitOfWorkManager, IResourceServiceManager resourceManager, TaskManager taskManager)
    {
        _unitOfWorkManager = unitOfWorkManager;
        _resourceManager = resourceManager;
        _taskManager = taskManager;
    }

    /// <summary>
    /// 入口-API
    /// </summary>
    /// <param name="args"></param>
    [UnitOfWork]
    public override void Execute(ManageResourceJobArgs args)
    {
        // A unit of work is opened here so that Current is non-null and SetTenantId can scope the
        // resource calls to args.TenantId.
        _unitOfWorkManager.WithUnitOfWork(() =>
        {
            using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
            {
                switch (args.Service.CrudOperation)
                {
                    case CrudOperation.Update:
                        _resourceManager.UpdateResource(args);
                        break;
                    case CrudOperation.Delete:
                        _resourceManager.DeleteResource(args);
                        break;
                    case CrudOperation.Insert:
                        _resourceManager.InsertResource(args);
                        break;
                    case CrudOperation.Select:
                        string setValues = args.Service.SetValues;
                        var results = _resourceManager.ReadResource(args);
                        string resultsJson = JsonConvert.SerializeObject(results);
                        // The condition name falls back to the resource key: with SetValues empty
                        // and ResourceKey "orders", the JSON is stored under "orders".
                        if (string.IsNullOrEmpty(setValues))
                        {
                            setValues = args.Service.ResourceKey;
                        }
                        _taskManager.SetConditionOnAppInstance(args.AppInstanceId, setValues, resultsJson);
                        break;
                }
            }
        });
    }

}
