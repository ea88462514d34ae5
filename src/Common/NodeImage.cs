namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 节点快照
    /// </summary>
    public class NodeImage
    {
        /// <summary>
        /// 节点Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string ActivityName { get; set; }
    }
}
