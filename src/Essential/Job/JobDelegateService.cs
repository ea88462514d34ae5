/*
 * Declares an empty job delegate service class with no members.
 */
namespace Bpm.Workflow.Engine.Essential.Job
{
    public class JobDelegateService
    {
    }

}
