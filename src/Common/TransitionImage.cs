namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 转移快照
    /// </summary>
    public class TransitionImage
    {
        /// <summary>
        /// 转移Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 转移快照guid
        /// </summary>
        public string TransitionGuid { get; set; }
    }
}
