/*
 * Abstract base for Quartz jobs; subclasses supply only Execute.
 */
using Quartz;

namespace Bpm.Quartz
{
    public abstract class JobBase : IJob
    {
        public abstract Task Execute(IJobExecutionContext context);
    }
}
