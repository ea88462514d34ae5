/*
 * Approval outcome and node-pass status values; zero is each enum's default.
 */
namespace Bpm.Workflow.Models
{
    public enum ApprovalStatus
    {
        None = 0,
        Agree = 1,
        Disagree = 2
    }

    public enum NodePassedType
    {
        NoOpeartion = 0,
        Waiting = 1,
        NoAllow = 2
    }
}
