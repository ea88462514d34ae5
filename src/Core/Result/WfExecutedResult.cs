using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow.Engine.Core.Result
{
    /// <summary>
    /// The outcome of a start, run or backward operation.
    /// </summary>
    public class WfExecutedResult
    {
        public WfExecutedStatus Status { get; set; }

        public string Message { get; set; }

        public string ExceptionType { get; set; }

        public long ProcessInstanceIDStarted { get; set; }

        public static WfExecutedResult Default()
        {
            return new WfExecutedResult { Status = WfExecutedStatus.Default };
        }
    }
}
