/*
 * Carries an operation's result object itself, so a handler sees its current, changeable state.
 */
using Bpm.Workflow.Engine.Core.Result;

namespace Bpm.Workflow.Engine.Core.Event
{
    public class WfEventArgs : EventArgs
    {
        public WfEventArgs(WfExecutedResult result)
        {
            WfExecutedResult = result;
        }

        public WfExecutedResult WfExecutedResult { get; }
    }
}
