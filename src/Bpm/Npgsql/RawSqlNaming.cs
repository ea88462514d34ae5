/*
 * Holds PostgreSQL identifiers already wrapped in double quotes, so raw SQL text can splice them
 * in as they are. PostgreSQL folds unquoted identifiers to lower case, so an unquoted name would
 * not match these mixed-case table and column names.
 */
namespace Bpm.Npgsql
{
    /// <summary>
    /// Quoted table and column names for raw SQL on PostgreSQL.
    /// </summary>
    public static class RawSqlNaming
    {
        public static class Table
        {
            /// <summary>
            /// Matches the Table attribute on DynamicEntity.
            /// </summary>
            public const string DynamicEntity = "\"DynamicEntity\"";
        }

        /// <summary>
        /// Column names of DynamicEntity, including those its audit base class adds.
        /// </summary>
        public static class Property
        {
            public const string Id = "\"Id\"";
            public const string TenantId = "\"TenantId\"";
            public const string DynamicEntityDefinitionId = "\"DynamicEntityDefinitionId\"";
            public const string Document = "\"Document\"";
            public const string CreationTime = "\"CreationTime\"";
            public const string CreatorUserId = "\"CreatorUserId\"";
            public const string LastModificationTime = "\"LastModificationTime\"";
            public const string LastModifierUserId = "\"LastModifierUserId\"";
            public const string IsDeleted = "\"IsDeleted\"";
            public const string DeletionTime = "\"DeletionTime\"";
            public const string DeleterUserId = "\"DeleterUserId\"";
            public const string IsCommon = "\"IsCommon\"";
        }
    }
}
