/*
 * Enumerations of node kinds, jump targets, how next performers are chosen, and an operation's
 * outcome; the ActivityType values are fixed numbers that skip 3, 6 and 7.
 */
namespace Bpm.Workflow.Engine.Common
{
    public enum ActivityType
    {
        Unknown = 0,
        StartNode = 1,
        EndNode = 2,
        Task = 4,
        SubProcess = 5,
        GatewayNode = 8,
        ServiceNode = 9
    }

    public enum JumpOption
    {
        Normal = 0,
        Begin = 1,
        End = 2
    }

    public enum NextPerformerIntType
    {
        Specific = 0,
        BackwardPrevious = 1
    }

    public enum WfExecutedStatus
    {
        Default = 0,
        Success = 1,
        PerformerIsNull = 2,
        Exception = 3
    }
}
