/*
 * A plain holder that pairs a long user id with a name.
 */
namespace Bpm.Workflow.Engine.Common
{
    public class UserXml
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
