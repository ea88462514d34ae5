namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// What a delegate gets of the run that raised its event.
    /// </summary>
    public class ActivityResource
    {
    }

    /// <summary>
    /// Control settings that a message run carries along.
    /// </summary>
    public class ControlParameterSheet
    {
    }
}
