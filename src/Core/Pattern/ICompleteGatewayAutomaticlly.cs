/*
 * Internal auto-completion contract for gateways; unlike the activity version it receives no
 * target activity, only the transition and source.
 */
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Core.Pattern;
interface ICompleteGatewayAutomaticlly {
    NodeAutoExecutedResult CompleteAutomaticlly(
        ProcessInstance processInstance, 
        string transitionGuid, 
        ActivityEntity fromActivity, 
        ActivityInstance fromActivityInstance,
        WfAppRunner runner);
}
