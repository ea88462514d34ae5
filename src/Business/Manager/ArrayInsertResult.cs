using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Business.Manager
{
    /// <summary>
    /// The rows an array insert wrote, each with its new id.
    /// </summary>
    public class ArrayInsertResult
    {
        public string ArrayName { get; set; }

        public JArray Rows { get; set; }
    }
}
