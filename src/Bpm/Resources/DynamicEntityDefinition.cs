using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Bpm.Resources
{
    /// <summary>
    /// The definition of a resource: its key and, as JSON, its fields and their types.
    /// </summary>
    [Table("DynamicEntityDefinitions")]
    public class DynamicEntityDefinition : Entity<int>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Key { get; set; }

        public string JsonDefinition { get; set; }

        public bool IsCommon { get; set; }
    }
}
