/*
 * Defines users and their memberships of roles and organization units, each optionally
 * tenant-scoped through a nullable TenantId. The membership rows only pair a UserId with a RoleId
 * or an OrganizationUnitId, and a new user starts active.
 */
using Abp.Domain.Entities;

namespace Bpm.Authorization.Users
{
    public class User : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string UserName { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string Title { get; set; }

        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// A user's membership of a role.
    /// </summary>
    public class UserRole : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public int RoleId { get; set; }
    }

    /// <summary>
    /// A user's membership of an organization unit.
    /// </summary>
    public class UserOrganizationUnit : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public long OrganizationUnitId { get; set; }
    }
}
