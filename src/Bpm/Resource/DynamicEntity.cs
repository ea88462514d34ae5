/*
 * Stores one resource record as JSON in a jsonb column, linked to its definition by id. A record
 * belongs to a tenant or is marked common. Full auditing adds creation, modification and
 * soft-delete fields.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Bpm.Resource
{
    /// <summary>
    /// One JSON document of a resource.
    /// </summary>
    [Table("DynamicEntity")]
    public class DynamicEntity : FullAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int DynamicEntityDefinitionId { get; set; }

        [Column(TypeName = "jsonb")]
        public string Document { get; set; }

        public bool IsCommon { get; set; }
    }
}
