using Bpm.Authorization.Users;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// A next or previous step: the activity, its performers and the users resolved from them.
    /// </summary>
    public class NodeView
    {
        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public string ActivityCode { get; set; }

        public ActivityType ActivityType { get; set; }

        public IList<PerformerXml> Performers { get; set; } = new List<PerformerXml>();

        public ReceiverType ReceiverType { get; set; }

        public IList<User> Users { get; set; } = new List<User>();
    }

    public class NextStepInfo
    {
        public IList<NodeView> NextActivityRoleUserTree { get; set; }
    }
}
