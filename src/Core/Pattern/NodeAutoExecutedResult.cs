using Bpm.Workflow.Engine.Core.Result;

namespace Bpm.Workflow.Engine.Core.Pattern
{
    /// <summary>
    /// What a node that completes by itself (gateway, service task) did: go on, or wait.
    /// </summary>
    public class NodeAutoExecutedResult
    {
        public WfNodeMediatedFeedback Feedback { get; set; }

        /// <summary>
        /// The node's activity instance, when it completed.
        /// </summary>
        public ActivityInstance ActivityInstance { get; set; }

        public bool CanContinue => Feedback == WfNodeMediatedFeedback.ForwardToNextSequenceTask;
    }
}
