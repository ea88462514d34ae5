using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Workflow.Engine.Xpdl
{
    public interface IProcessModel
    {
        /// <summary>
        /// The start event of the process, or of the given sub-process.
        /// </summary>
        ActivityEntity GetStartActivity(string subProcessGuid = null);

        /// <summary>
        /// The first task after the start.
        /// </summary>
        ActivityEntity GetFirstActivity();

        ActivityEntity GetEndActivity();

        ActivityEntity GetActivity(string activityGuid);

        ActivityEntity GetNextActivity(string activityGuid);

        IList<ActivityEntity> GetTaskActivityList();

        IList<ActivityEntity> GetAllTaskActivityList();

        IList<TransitionEntity> GetForwardTransitionList(string activityGuid);

        IList<TransitionEntity> GetBackwardTransitionList(string activityGuid);

        /// <summary>
        /// The flows that leave the activity under the given conditions.
        /// </summary>
        IList<TransitionEntity> SelectTransitions(ActivityEntity activity, IDictionary<string, string> conditions);

        NextActivityTree GetNextActivityTree(string activityGuid, long? taskId, IDictionary<string, string> conditions);

        IList<PerformerXml> GetActivityPerformers(string activityGuid);

        IList<PerformerXml> GetPerformers();
    }

    public class NextActivityTree
    {
        public IList<NodeView> StepList { get; set; } = new List<NodeView>();
    }
}
