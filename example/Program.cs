// The start: boots the engine module in ABP against PostgreSQL (BPM_CONNECTION), imports the
// process file given as the argument, starts it for a user, and prints the result and first task.
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Bpm;
using Bpm.Workflow;
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine;
using Bpm.Workflow.Engine.Service;

// Exactly one argument, the process file path, is needed; otherwise usage goes to stderr and the
// exit code is 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <process.bpmn>");
    return 2;
}

// Initialize runs the startup phases of ExampleModule and all the modules it depends on before any
// service is resolved.
using var bootstrapper = AbpBootstrapper.Create<ExampleModule>();
bootstrapper.Initialize();
var unitOfWorkManager = bootstrapper.IocManager.Resolve<IUnitOfWorkManager>();
var workflowService = bootstrapper.IocManager.Resolve<IWorkflowService>();

// A single unit of work covers the import, the start and the task query, and nothing is committed
// before CompleteAsync.
using var unitOfWork = unitOfWorkManager.Begin();
// A new GUID in N format (32 hex digits, no hyphens), so each run imports its own process.
var processGuid = Guid.NewGuid().ToString("N");
var processId = workflowService.ImportProcess(new ProcessDto
{
    ProcessGuid = processGuid,
    Version = "1",
    ProcessName = Path.GetFileNameWithoutExtension(args[0]),
    XmlContent = File.ReadAllText(args[0])
});
// Flushes the import inside the open unit of work before the rows that refer to the process are
// written.
unitOfWorkManager.Current.SaveChanges();
Console.WriteLine($"Imported process {processGuid} (id {processId}).");

// The app instance names the same GUID and version that UseProcess receives, and its id goes to
// UseApp.
var appInstanceId = bootstrapper.IocManager.Resolve<IRepository<AppInstance, long>>()
    .InsertAndGetId(new AppInstance { AppCode = "EXAMPLE", ProcessGuid = processGuid, ProcessVersion = "1", Document = "{}" });
var result = await workflowService
    .CreateRunner(1, "alice")
    .UseApp(appInstanceId, "Example", "EXAMPLE")
    .UseProcess(processGuid, "1")
    .StartAsync();
unitOfWorkManager.Current.SaveChanges();
Console.WriteLine($"Start: {result.Status} {result.Message} process instance {result.ProcessInstanceIDStarted}");

// The task with the lowest id for the started instance, or null when the start created none.
var task = bootstrapper.IocManager.Resolve<IRepository<TaskEntity, long>>().GetAll()
    .Where(t => t.ProcessInstanceId == result.ProcessInstanceIDStarted)
    .OrderBy(t => t.Id)
    .FirstOrDefault();
Console.WriteLine(task == null
    ? "No task was created."
    : $"First task {task.Id}: {task.ActivityName} ({task.ActivityGuid}) for {task.AssignedToUserName}, {task.TaskState}");
await unitOfWork.CompleteAsync();
// Exits with 0 for a Success status and 1 for any other.
return result.Status == Bpm.Workflow.Engine.Common.WfExecutedStatus.Success ? 0 : 1;

[DependsOn(typeof(BpmWorkflowEngineApplicationModule))]
public class ExampleModule : AbpModule
{
    public override void PreInitialize()
    {
        // This runs after the PreInitialize of the modules it depends on, so BPM_CONNECTION, when
        // set, replaces their default.
        Configuration.DefaultNameOrConnectionString =
            Environment.GetEnvironmentVariable("BPM_CONNECTION") ?? BpmCoreModule.DefaultConnectionString;
    }
}
