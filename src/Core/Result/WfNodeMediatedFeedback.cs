namespace Bpm.Workflow.Engine.Core.Result {
    public enum WfNodeMediatedFeedback {
        ForwardToNextSequenceTask = 1,
        WaitingForCompletedMore = 2,
        NotEnoughApprovalBranchesCount = 3,
        /// <summary>
        /// Values are explicit and skip from 3 to 13; changing one changes the integer a stored or
        /// serialized value maps to.
        /// </summary>
        NeedOtherGatewayBranchesToJoin = 13,
        OrJoinOneBranchHasBeenFinishedWaittingOthers = 14,
        IntermediateEventFailed = 15,//中间消息事件执行失败！

        OtherUnknownReasonToDebug = 16, // other unknown reason to watch
        UnknownNodeTypeToWatch = 17, //other not supported node types to watch
    }
}
