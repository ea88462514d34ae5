/*
 * Plain data carriers with no behaviour of their own: one stored process version with its XML, a
 * batch of such versions, the inputs for entrusting and replacing a task, and a lookup of
 * transition instances by app instance and process guid.
 */
namespace Bpm.Workflow.Engine.Entity
{
    /// <summary>
    /// The XML definition of one process version.
    /// </summary>
    public class ProcessFile
    {
        public string ProcessGuid { get; set; }

        public string Version { get; set; }

        public string ProcessName { get; set; }

        public string ProcessCode { get; set; }

        public string XmlContent { get; set; }
    }

    /// <summary>
    /// Several process files saved together.
    /// </summary>
    public class ProcessFilePool
    {
        /// <summary>
        /// Starts as an empty list, so a new pool can be filled at once without a null check.
        /// </summary>
        public IList<ProcessFile> ProcessFileList { get; set; } = new List<ProcessFile>();
    }

    public class TaskEntrustedEntity
    {
        public long TaskId { get; set; }

        public long RunnerId { get; set; }

        public string RunnerName { get; set; }

        public long EntrustToUserId { get; set; }

        public string EntrustToUserName { get; set; }
    }

    public class TaskReplacedEntity
    {
        public long ReplacedByUserId { get; set; }

        public string ReplacedByUserName { get; set; }
    }

    public class TransitionInstanceQuery
    {
        public long AppInstanceId { get; set; }

        public string ProcessGuid { get; set; }
    }
}
