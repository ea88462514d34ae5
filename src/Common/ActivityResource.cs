namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// What a delegate gets of the run that raised its event.
    /// </summary>
    public class ActivityResource
    {
        public long? RunnerUserId { get; set; }

        public string RunnerUserName { get; set; }

        public IDictionary<string, string> Conditions { get; set; }
    }

    /// <summary>
    /// Control settings that a message run carries along.
    /// </summary>
    public class ControlParameterSheet
    {
    }
}
