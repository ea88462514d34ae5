using Bpm.Workflow.Engine.Common;

namespace Bpm.Workflow.Engine.Xpdl.Entity
{
    /// <summary>
    /// A node of the process definition: event, task, service task, gateway or sub-process.
    /// </summary>
    public class ActivityEntity
    {
        public string ActivityGuid { get; set; }

        public string ActivityName { get; set; }

        public string ActivityCode { get; set; }

        public ActivityType ActivityType { get; set; }

        public GatewayType GatewayType { get; set; }

        /// <summary>
        /// The sub-process that holds this node, or null at the top level.
        /// </summary>
        public string ParentGuid { get; set; }

        public IList<PerformerXml> Performers { get; set; } = new List<PerformerXml>();

        public ReceiverType ReceiverType { get; set; }

        public ServiceEntity ServiceEntity { get; set; }
    }

    /// <summary>
    /// A sequence flow, with its optional condition.
    /// </summary>
    public class TransitionEntity
    {
        public string TransitionGuid { get; set; }

        public string FromActivityGuid { get; set; }

        public string ToActivityGuid { get; set; }

        public string Condition { get; set; }
    }

    public enum GatewayType
    {
        None = 0,
        Exclusive = 1,
        Parallel = 2,
        Inclusive = 3
    }

    /// <summary>
    /// Which users of a node's roles receive its task.
    /// </summary>
    public enum ReceiverType
    {
        Default = 0,
        SameOrganizationUnit = 1
    }

    public enum CrudOperation
    {
        Select = 0,
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    /// <summary>
    /// What a service task does to a resource.
    /// </summary>
    public class ServiceEntity
    {
        public string ResourceKey { get; set; }

        public CrudOperation CrudOperation { get; set; }

        public string Where { get; set; }

        public string SetValues { get; set; }
    }

    public class ProcessValidateEntity
    {
        public string XmlContent { get; set; }
    }

    public class ProcessValidateResult
    {
        public IList<string> Errors { get; } = new List<string>();
    }
}
