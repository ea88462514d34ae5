/*
 * Wraps a NodePassedType in a result object. Create is a plain factory over the constructor, and
 * CreateByApprovalStatus builds on Create to turn an approval status into a result: Agree gives
 * Waiting, Disagree gives NoAllow, and every other status gives NoOpeartion.
 */
using Bpm.Workflow.Models;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 节点通过时的结果对象
    /// </summary>
    public class NodePassedResult
    {
        /// <summary>
        /// 通过状态类型
        /// </summary>
        public NodePassedType NodePassedType { get; set; }

        /// <summary>
        /// 节点结果
        /// </summary>
        /// <param name="nodePassedType"></param>
        public NodePassedResult(NodePassedType nodePassedType)
        {
            NodePassedType = nodePassedType;
        }

        /// <summary>
        /// 结果实例化
        /// </summary>
        /// <returns></returns>
        public static NodePassedResult Create(NodePassedType nodePassedType)
        {
            NodePassedResult nodePassedResult = new NodePassedResult(nodePassedType);
            return nodePassedResult;
        }

        /// <summary>
        /// 根据审核状态返回节点状态结果
        /// </summary>
        /// <param name="approvalStatus"></param>
        /// <returns></returns>
        public static NodePassedResult CreateByApprovalStatus(ApprovalStatus approvalStatus)
        {
            // NoOpeartion is the default, so any status other than Agree or Disagree returns it
            // unchanged.
            var passedResult = Create(NodePassedType.NoOpeartion);
            if (approvalStatus == ApprovalStatus.Agree)
            {
                // An agreement yields Waiting, not a finished pass.
                passedResult = Create(NodePassedType.Waiting);
            }
            else if (approvalStatus == ApprovalStatus.Disagree)
            {
                passedResult = Create(NodePassedType.NoAllow);
            }

            return passedResult;
        }
    }
}
