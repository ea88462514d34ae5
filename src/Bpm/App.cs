using Abp.Domain.Entities;

namespace Bpm
{
    /// <summary>
    /// An application bound to one version of a process; each start creates an AppInstance of it.
    /// </summary>
    public class App : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public string ProcessGuid { get; set; }

        public string ProcessVersion { get; set; }
    }
}
