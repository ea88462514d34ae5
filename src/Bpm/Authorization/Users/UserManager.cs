/*
 * Looks up users and turns role, organization-unit and user-id selections into performer lists for
 * tasks. Each selection first builds a query of member user ids; that query is not run on its own
 * but is composed into the users query, so EF Core sends one statement with a subquery when ToList
 * runs. Only active users are kept, ordered by id. GetUser and GetTenantsFirstUserSync switch the
 * unit of work to the given tenant; the other lookups run under the current tenant filter.
 */
using Abp;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Xpdl.Entity;

namespace Bpm.Authorization.Users
{
    /// <summary>
    /// Finds users, and the users linked to roles and organization units, as task performers.
    /// </summary>
    public class UserManager : DomainService
    {
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;

        public UserManager(
            IRepository<User, long> userRepository,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository)
        {
            _userRepository = userRepository;
            _userRoleRepository = userRoleRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
        }

        public User GetUser(UserIdentifier userIdentifier)
        {
            // SetTenantId points the tenant filter at the identifier's tenant for this lookup
            // only, and disposing restores the previous tenant. Yields null when no user has that
            // id.
            using (CurrentUnitOfWork.SetTenantId(userIdentifier.TenantId))
            {
                return _userRepository.FirstOrDefault(userIdentifier.UserId);
            }
        }

        public User GetTenantsFirstUserSync(int? tenantId)
        {
            // The active user with the lowest id in that tenant, or null when the tenant has none.
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                return _userRepository.GetAll().Where(u => u.IsActive).OrderBy(u => u.Id).FirstOrDefault();
            }
        }

        public PerformerList CreatePerformersByOrganizationUnits(long[] organizationUnitIds)
        {
            // userIds stays an unexecuted query, so a user who belongs to several of the units is
            // still listed once.
            var userIds = _userOrganizationUnitRepository.GetAll()
                .Where(uo => organizationUnitIds.Contains(uo.OrganizationUnitId))
                .Select(uo => uo.UserId);
            return CreatePerformers(_userRepository.GetAll().Where(u => userIds.Contains(u.Id)));
        }

        public PerformerList CreatePerformersByRoles(int[] roleIds)
        {
            // Works like the unit lookup but through role memberships; an empty roleIds array
            // gives an empty list.
            var userIds = _userRoleRepository.GetAll().Where(ur => roleIds.Contains(ur.RoleId)).Select(ur => ur.UserId);
            return CreatePerformers(_userRepository.GetAll().Where(u => userIds.Contains(u.Id)));
        }

        public PerformerList CreatePerformersByUsers(long[] userIds)
        {
            return CreatePerformers(_userRepository.GetAll().Where(u => userIds.Contains(u.Id)));
        }

        /// <summary>
        /// The users of the given roles; with SameOrganizationUnit only those who share an
        /// organization unit with the current user.
        /// </summary>
        public IList<User> GetUserListByReceiverType(long[] roleIds, long currentUserId, ReceiverType receiverType)
        {
            // UserRole.RoleId is an int, so each long id is narrowed with a plain cast before the
            // comparison.
            var intRoleIds = roleIds.Select(id => (int)id).ToArray();
            var userIds = _userRoleRepository.GetAll().Where(ur => intRoleIds.Contains(ur.RoleId)).Select(ur => ur.UserId);
            var users = _userRepository.GetAll().Where(u => u.IsActive && userIds.Contains(u.Id));
            // A user is kept only when they share at least one organization unit with
            // currentUserId. If the current user is in no unit, the result is empty. The current
            // user stays in the list when they hold one of the roles. Any other receiver type
            // keeps every active user of the roles.
            if (receiverType == ReceiverType.SameOrganizationUnit)
            {
                var units = _userOrganizationUnitRepository.GetAll().Where(uo => uo.UserId == currentUserId).Select(uo => uo.OrganizationUnitId);
                var colleagues = _userOrganizationUnitRepository.GetAll().Where(uo => units.Contains(uo.OrganizationUnitId)).Select(uo => uo.UserId);
                users = users.Where(u => colleagues.Contains(u.Id));
            }
            return users.OrderBy(u => u.Id).ToList();
        }

        private static PerformerList CreatePerformers(IQueryable<User> users)
        {
            var performers = new PerformerList();
            // Each active user becomes one Performer, in id order, carrying tenant, id, user name,
            // full name and title.
            foreach (var user in users.Where(u => u.IsActive).OrderBy(u => u.Id).ToList())
            {
                performers.Add(new Performer(user.TenantId, user.Id, user.UserName, user.FullName, user.Title));
            }
            return performers;
        }
    }
}
