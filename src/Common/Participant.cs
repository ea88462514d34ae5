using System;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// Id is a string so department, role and user ids can share one field. Type tells which kind
    /// the record is.
    /// </summary>
    public class Participant
    {
        /// <summary>
        /// 参与者Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 代理类型：部门/角色/用户
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 参与者名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 参与者编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 用户的对外公开ID
        /// </summary>
        public string OuterId { get; set; }
    }
}
