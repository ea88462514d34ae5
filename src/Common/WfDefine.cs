/*
 * Fixed English failure texts, one for each kind of workflow operation: start, run, withdraw, send
 * back, reverse and jump. They are constants, so every caller shares the same wording.
 */
namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// Log messages of the workflow service.
    /// </summary>
    public static class WfDefine
    {
        public const string WfProcessStartError = "Process start failed";
        public const string WfProcessRunError = "Process run failed";
        public const string WfProcessWithdrawError = "Process withdraw failed";
        public const string WfProcessSendbackError = "Process send back failed";
        public const string WfProcessReverseError = "Process reverse failed";
        public const string WfProcessJumpError = "Process jump failed";
    }
}
