namespace Bpm.Workflow.Engine.Delegate
{
    /// <summary>
    /// The functions subscribed to a runner's events, in the order they were added.
    /// </summary>
    public class DelegateEventList : List<KeyValuePair<EventFireType, Func<DelegateContext, IDelegateService, bool>>>
    {
    }

    public enum EventFireType
    {
        ProcessStarting = 1,
        ProcessStarted = 2,
        TaskRunning = 3,
        TaskRunned = 4,
        ProcessWithdrawing = 5,
        ProcessWithdrawed = 6,
        ProcessSendbacking = 7,
        ProcessSendbacked = 8,
        ProcessReversing = 9,
        ProcessReversed = 10,
        ProcessJumping = 11,
        ProcessJumped = 12
    }
}
