/*
 * Holds types for message-driven workflow runs: a view bundling a process, an activity and the
 * message runner, and an exception for message delegation failures that can wrap an inner
 * exception.
 */
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;
using Newtonsoft.Json.Linq;

namespace Bpm.Workflow.Engine.Essential.Message
{
    public class MessageRunnerView
    {
        public Process ProcessEntity { get; set; }
        public ActivityEntity ActivityEntity { get; set; }
        public MessageWfAppRunner WfAppRunner { get; set; }
    }

    public class WfMessageDelegationException : ApplicationException
    {
        public WfMessageDelegationException(string message) : base(message)
        {
        }

        public WfMessageDelegationException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
