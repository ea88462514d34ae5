using Bpm.Workflow.Models;
using System.Collections.Generic;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 前一步骤信息
    /// </summary>
    public class PreviousStepInfo
    {
        /// <summary>
        /// 前一节点角色或用户树
        /// </summary>
        public IList<NodeView> PreviousActivityRoleUserTree { get; set; }

        /// <summary>
        /// 是否经过网关
        /// </summary>
        public bool HasGatewayPassed { get; set; } = false;
    }
}
