/*
 * Holds only a UserManager, received by constructor injection as a transient dependency; it
 * declares no other members.
 */
using Abp.Dependency;
using Quartz.Impl.Triggers;
using Abp.UI;
using Bpm.Authorization.Users;

namespace Bpm.Workflow.Engine.Common
{
    /// <summary>
    /// 通知接收人
    /// </summary>
    public class NotificationReceiverBuilder : ITransientDependency
    {
        private readonly UserManager _userManager;

        public NotificationReceiverBuilder(UserManager userManager)
        {
            _userManager = userManager;
        }
    }
}
