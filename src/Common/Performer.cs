/*
 * Describes one assignee by user id and name, with an optional tenant, full name and title. The
 * constructors chain, so the five-argument one sets the id and name through the two-argument one.
 * PerformerList is a plain list of them, one entry per assignee.
 */
namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// A user who is to perform a task.
    /// </summary>
    public class Performer
    {
        public Performer()
        {
        }

        public Performer(long userId, string userName)
        {
            UserId = userId;
            UserName = userName;
        }

        public Performer(int? tenantId, long userId, string userName, string fullName, string title)
            : this(userId, userName)
        {
            TenantId = tenantId;
            FullName = fullName;
            Title = title;
        }

        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public string UserName { get; set; }

        public string FullName { get; set; }

        public string Title { get; set; }
    }

    public class PerformerList : List<Performer>
    {
    }
}
