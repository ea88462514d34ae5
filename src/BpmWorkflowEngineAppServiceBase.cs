/*
 * Empty subclass of ABP's ApplicationService that adds no members.
 */
using Abp.Application.Services;

namespace Bpm.Workflow.Engine
{
    public class BpmWorkflowEngineAppServiceBase : ApplicationService
    {
    }
}
