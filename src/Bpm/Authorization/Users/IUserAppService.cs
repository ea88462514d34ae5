/*
 * Declares a user application service whose interface and class add no members.
 */
using Abp.Application.Services;

namespace Bpm.Authorization.Users
{
    public interface IUserAppService : IApplicationService
    {
    }

    public class UserAppService : Bpm.Workflow.Engine.BpmWorkflowEngineAppServiceBase, IUserAppService
    {
    }
}
