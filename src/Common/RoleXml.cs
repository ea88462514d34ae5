/*
 * A plain holder that pairs an integer role id with a name.
 */
namespace Bpm.Workflow.Engine.Common
{
    public class RoleXml
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
