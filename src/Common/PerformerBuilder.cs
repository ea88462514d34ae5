/*
 * Builds performer lists and flattens them into comma-separated strings.
 * CreatePerformerListByPerformerXmlList sorts the incoming entries by Type into organization-unit,
 * role and user ids. It asks the UserManager for the performers of each group and merges the three
 * results, dropping repeats of the same user and tenant. The static helpers need no instance:
 * CreatePerformerList wraps one user, and the two Generate methods join ids or names in list
 * order.
 */
using Abp.Dependency;
using Abp.EntityFrameworkCore.Repositories;
using Abp.Extensions;
using Abp.UI;
using Bpm.Authorization.Users;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 处理人构建器
    /// </summary>
    public class PerformerBuilder : ITransientDependency
    {
        /// <summary>
        /// 用户管理器
        /// </summary>
        private readonly UserManager _userManager;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="userManager"></param>
        public PerformerBuilder(UserManager userManager)
        {
            _userManager = userManager;
        }

        /// <summary>
        /// 创建默认处理人
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        internal static PerformerList CreatePerformerList(long userId, string userName)
        {
            // The result always holds exactly one performer; for example, userId 7 gives a
            // one-element list for user 7.
            var performerList = new PerformerList
            {
                new Performer(userId, userName)
            };
            return performerList;
        }

        /// <summary>
        /// 创建处理人列表 
        /// </summary>
        /// <param name="performers"></param>
        /// <returns></returns>
        internal PerformerList CreatePerformerListByPerformerXmlList(IList<PerformerXml> performers)
        {
            var orgUnitIds = new List<long>();
            var roleIds = new List<int>();
            var userIds = new List<long>();
            PerformerList performerList = new PerformerList();
            // Type matching is case-sensitive, and entries whose Type is not "orgUnit", "role" or
            // "user" are skipped without error.
            foreach (var p in performers)
            {
                switch (p.Type)
                {
                    case "orgUnit":
                        orgUnitIds.Add(p.Id);
                        break;
                    case "role":
                        // Role ids are ints, so the long Id is parsed from its string form; an Id
                        // above int.MaxValue makes int.Parse throw an OverflowException.
                        roleIds.Add(int.Parse(p.Id.ToString()));
                        break;
                    case "user":
                        userIds.Add(p.Id);
                        break;
                }
            }

            // All three lookups run even when a group is empty, each receiving an empty array in
            // that case.
            var orgUsers = _userManager.CreatePerformersByOrganizationUnits(orgUnitIds.ToArray());
            var roleUsers = _userManager.CreatePerformersByRoles(roleIds.ToArray());
            var users = _userManager.CreatePerformersByUsers(userIds.ToArray());

            // 合并用户 
            foreach (var orgUser in orgUsers)
            {
                // A performer is a duplicate when both UserId and TenantId match one already
                // added. Organization-unit users are merged first, then role users, then direct
                // users, so the earliest entry is kept. For example, a user found through both an
                // org unit and a role keeps the org-unit entry.
                var existPerformer = performerList.Any(x => x.UserId.Equals(orgUser.UserId) && x.TenantId.Equals(orgUser.TenantId));
                if (!existPerformer) performerList.Add(orgUser);
            }
            foreach (var roleUser in roleUsers)
            {
                var existPerformer = performerList.Any(x => x.UserId.Equals(roleUser.UserId) && x.TenantId.Equals(roleUser.TenantId));
                if (!existPerformer) performerList.Add(roleUser);
            }
            foreach (var user in users)
            {
                var existPerformer = performerList.Any(x => x.UserId.Equals(user.UserId) && x.TenantId.Equals(user.TenantId));
                if (!existPerformer) performerList.Add(user);
            }

            return performerList;
        }

        /// <summary>
        /// 生成任务处理人Id
        /// </summary>
        /// <param name="performerList"></param>
        /// <returns></returns>
        internal static string GenerateActivityAssignedUserIDs(PerformerList performerList)
        {
            var ids = new System.Text.StringBuilder();
            foreach (var performer in performerList)
            {
                // A comma is added before every id except the first, which is found by checking
                // whether the builder is still empty; ids 3 and 8 give "3,8".
                if (!ids.ToString().IsNullOrEmpty()) ids.Append(',');
                ids.Append(performer.UserId);
            }

            return ids.ToString();
        }

        /// <summary>
        /// 生成任务处理人名称
        /// </summary>
        /// <param name="performerList"></param>
        /// <returns></returns>
        internal static string GenerateActivityAssignedUserNames(PerformerList performerList)
        {
            var names = new System.Text.StringBuilder();
            foreach (var performer in performerList)
            {
                // Names are joined the same way as ids, and an empty list returns an empty string.
                if (!names.ToString().IsNullOrEmpty()) names.Append(',');
                names.Append(performer.UserName);
            }

            return names.ToString();
        }
    }
}
