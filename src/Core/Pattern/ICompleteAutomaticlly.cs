/*
 * Internal contract: completes the target activity automatically after a transition from a source
 * activity instance, returning a NodeAutoExecutedResult.
 */
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Core.Pattern;
interface ICompleteAutomaticlly {
    NodeAutoExecutedResult CompleteAutomaticlly(
        ProcessInstance processInstance,
        string transitionGuid,
        ActivityEntity fromActivity,
        ActivityInstance fromActivityInstance,
        ActivityEntity toActivity,
        WfAppRunner runner
    );
}
