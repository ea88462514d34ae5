namespace Bpm.Flow.Web.Api
{
    /// <summary>
    /// Scope of a process variable.
    /// </summary>
    public enum ProcessVariableType
    {
        Process = 1,
        Activity = 2
    }
}
