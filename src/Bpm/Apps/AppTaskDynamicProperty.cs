using Abp.Domain.Entities;

namespace Bpm.Apps
{
    /// <summary>
    /// Per-app settings of one task activity.
    /// </summary>
    public class AppTaskDynamicProperty : Entity<long>
    {
        public long AppId { get; set; }

        public string ActivityGuid { get; set; }

        public bool DisableNotification { get; set; }
    }
}
