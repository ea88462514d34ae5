/*
 * Plain copy of a DynamicEntityDefinition's fields, filled by the object mapper in
 * ResourceDefinitionManager.GetByKey.
 */
namespace Bpm.Resources.Cache
{
    public class ResourceDefinitionCacheItem
    {
        public int Id { get; set; }

        public int? TenantId { get; set; }

        public string Name { get; set; }

        public string Key { get; set; }

        public string JsonDefinition { get; set; }

        public bool IsCommon { get; set; }
    }
}
