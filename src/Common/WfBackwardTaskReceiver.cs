namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// Holds who receives a task that is sent back and the name of the node it returns to. The user
    /// id is kept as a string.
    /// </summary>
    public class WfBackwardTaskReceiver
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 回退至任务节点名称
        /// </summary>
        public string ActivityName { get; set; }

        /// <summary>
        /// 上一步骤处理人实例化
        /// </summary>
        /// <param name="backwardToActivityName"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public static WfBackwardTaskReceiver Instance(string backwardToActivityName, string userId, string userName)
        {
            // No argument is checked. Null or empty values are stored as given.
            return new WfBackwardTaskReceiver
            {
                ActivityName = backwardToActivityName,
                UserId = userId,
                UserName = userName
            };
        }
    }
}
