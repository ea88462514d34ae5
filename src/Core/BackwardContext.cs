namespace Bpm.Workflow.Engine.Core
{
    /// <summary>
    /// What a backward operation (withdraw, send back, reverse) works on.
    /// </summary>
    public class BackwardContext
    {
        public ProcessInstance ProcessInstance { get; set; }
    }
}
