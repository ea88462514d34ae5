/*
 * Creates, reads, updates and soft-deletes rows of the "DynamicEntity" PostgreSQL table, each
 * holding a jsonb document tied to a resource definition found through args.service.ResourceKey.
 * Each operation first resolves that definition, from the "AppResourceDefinitionCache" cache when
 * a cache manager is given or else straight from "DynamicEntityDefinitions". It then hands
 * SetValues, the where expression and ConditionKeyPairValue to JsonCrudParser to build the jsonb
 * document or the SQL filter. Each method runs its body through _unitOfWorkManager.WithUnitOfWork.
 * It either opens its own connection from TenantDatabaseConnectionString or, in the transactional
 * variants, reuses the connection of the DbTransaction passed in. Where expressions of the form
 * id=@key take a direct by-id path, and any other expression is translated into a filter scoped by
 * tenant and definition id.
 */
using Abp.Domain.Uow;
using Bpm.Resource;
using Bpm.Workflow.Engine.Scheduler;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using Bpm.Npgsql;
using Newtonsoft.Json.Linq;
using Bpm.Common;
using NpgsqlTypes;
using Abp.Timing;
using Bpm.Resources.Cache;
using Abp.Runtime.Caching;

namespace Bpm.Workflow.Engine.Core.Pattern
{


    /// <summary>
    /// Holds no fields; every call gets its tenant, user, connection string, definition key, values
    /// and cache through ManageResourceJobArgs.
    /// </summary>
    public static class ManageResources
    {
        

        public static long InsertResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager, ILogger logger=null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                if (args.service.SetValues.Contains("[]"))
                {
                    return ArrayInsertResource(args, _unitOfWorkManager);
                }
                return SingleInsertResource(args, _unitOfWorkManager, logger);
            });
        }
        /// <summary>
        /// Same split as InsertResource, but both paths receive dbTransaction so their inserts run
        /// on the caller's connection and the caller decides when they are committed.
        /// </summary>
        public static long InsertResourceTransactional(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager, 
            System.Data.Common.DbTransaction dbTransaction,ILogger logger = null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                if (args.service.SetValues.Contains("[]"))
                {
                    return ArrayInsertResource(args, _unitOfWorkManager, dbTransaction);
                }
                return SingleInsertResourceTransactional(args, _unitOfWorkManager,dbTransaction, logger);
            });
        }


        /// <summary>
        /// Inserts one DynamicEntity row per element of the JSON array named in SetValues.
        /// GetArrayName gives the key, and the value under that key in ConditionKeyPairValue must
        /// be JSON text of an array, which JArray.FromObject then turns into the elements iterated
        /// below.
        /// </summary>
        private static long ArrayInsertResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager,
            System.Data.Common.DbTransaction dbTransaction = null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                var arrayName = GetArrayName(args.service.SetValues);
                var json = JsonConvert.DeserializeObject(args.ConditionKeyPairValue[arrayName]);
                JArray array = JArray.FromObject(json);
                // With a transaction, the rows are inserted on its connection, inside it.
                using (var ownConnection = dbTransaction == null ? new NpgsqlConnection(args.TenantDatabaseConnectionString) : null)
                {
                    // The cast requires the transaction to belong to an Npgsql connection.
                    var conn = ownConnection ?? (NpgsqlConnection)dbTransaction.Connection;
                    if (ownConnection != null)
                    {
                        conn.Open();
                    }
                    // The definition is resolved once, before the loop, and reused for every
                    // element.
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, 
                        args.service.ResourceKey, args.CacheManager, _unitOfWorkManager);
                    // Overwritten by each insert, so the method returns the last row's id, or 0
                    // for an empty array.
                    long id = 0;
                    foreach (JToken token in array)
                    {
                        var copyConditions = args.ConditionKeyPairValue;
                        // Turns the current array element into key/value pairs; JsonBulkInsertion
                        // combines these with SetValues, the shared conditions and the
                        // definition's JsonDefinition into one jsonb document per element.
                        var childDictionary = token.JTokenToDictionary();
                        var parsedJsonDocument = JsonCrudParser.JsonbBulkInsertion(args.service.SetValues,
                            copyConditions, childDictionary, resourceDefinitionItem.JsonDefinition);
                        // Only the document is sent as a parameter; definition id, creation time
                        // from Clock.Normalize(Clock.Now), creator user id and tenant id are
                        // written into the SQL text, with a null TenantId written as SQL NULL.
                        // RETURNING "Id" makes ExecuteScalar hand back the new key.
                        var rawSql = "INSERT INTO \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"Document\", " +
                                        "\"CreationTime\",\"IsDeleted\"," +
                                        "\"CreatorUserId\",\"TenantId\") " +
                                        $"VALUES ({resourceDefinitionItem.Id}, @document_param, '{Clock.Normalize(Clock.Now)}', false, {args.UserId}, {args.TenantId?.ToString() ?? "NULL"}) RETURNING  \"Id\"";
                        using (var cmd = new NpgsqlCommand(rawSql, conn))
                        {
                            NpgsqlParameter pDocument = new NpgsqlParameter
                            {
                                ParameterName = "document_param",
                                NpgsqlDbType = NpgsqlDbType.Jsonb,
                                Value = parsedJsonDocument
                            };
                            cmd.Parameters.Add(pDocument);
                            var result = cmd.ExecuteScalar();
                            // Flushes the current unit of work after each row; this relies on the
                            // enclosing WithUnitOfWork having set _unitOfWorkManager.Current.
                            _unitOfWorkManager.Current.SaveChanges();
                            // If the returned value does not parse, TryParse sets id to 0.
                            if (result != null)
                                long.TryParse(result.ToString(), out id);
                        }
                    }
                    // Only a connection opened in this method is closed; a transaction's
                    // connection stays open for its owner.
                    if (ownConnection != null && conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    return id;
                }
            });
        }

        /// <summary>
        /// Inserts one row on a connection of its own, with no transaction passed in, and returns
        /// its id or 0 when the scalar is null or unparsable.
        /// </summary>
        private static long SingleInsertResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager, ILogger logger =null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                var conditions = args.ConditionKeyPairValue;
                var connectionString = args.TenantDatabaseConnectionString;
                using (var conn = new NpgsqlConnection(connectionString))
                {
                    conn.Open();
                    // Resolved through the open connection, because a cache miss loads the
                    // definition over conn.
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, 
                        args.service.ResourceKey, args.CacheManager,_unitOfWorkManager);
                    // JsonbInsertion builds the whole jsonb document from SetValues and the
                    // condition values, using the definition's JsonDefinition.
                    var parsedJsonDocument = JsonCrudParser.JsonbInsertion(args.service.SetValues, conditions, 
                        resourceDefinitionItem.JsonDefinition);
                    var rawSql = "INSERT INTO \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"Document\", " +
                                    "\"CreationTime\",\"IsDeleted\"," +
                                    "\"CreatorUserId\",\"TenantId\") " +
                                    $"VALUES ({resourceDefinitionItem.Id}, @document_param, '{Clock.Normalize(Clock.Now)}', false, {args.UserId}, {args.TenantId?.ToString() ?? "NULL"}) RETURNING  \"Id\"";

                    using (var cmd = new NpgsqlCommand(rawSql, conn))
                    {
                        // Document, SQL and command text are logged at Info level only when a
                        // logger is given.
                        logger?.Info("parsedJsonDocument:"+parsedJsonDocument);
                        logger?.Info("rawSql:" + rawSql);
                        NpgsqlParameter pDocument = new NpgsqlParameter
                        {
                            ParameterName = "document_param",
                            NpgsqlDbType = NpgsqlDbType.Jsonb,
                            Value = parsedJsonDocument
                        };
                        cmd.Parameters.Add(pDocument);
                        logger?.Info("CommandText:" + cmd.CommandText);
                        var result = cmd.ExecuteScalar();
                        long id = 0;
                        if (result != null)
                            long.TryParse(result.ToString(), out id);
                        // Closed explicitly before returning; disposing the using-scoped
                        // connection would close it as well.
                        if (conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                        return id;
                    }
                }
            });
        }

        /// <summary>
        /// Inserts one row like SingleInsertResource, but the command is enlisted in dbTransaction,
        /// so the row becomes part of the caller's transaction and is committed or rolled back with
        /// it.
        /// </summary>
        private static long SingleInsertResourceTransactional(ManageResourceJobArgs args,
            IUnitOfWorkManager _unitOfWorkManager, System.Data.Common.DbTransaction dbTransaction, ILogger logger = null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                var conditions = args.ConditionKeyPairValue;
                var connectionString = args.TenantDatabaseConnectionString;
                // With a transaction, the row is inserted on its connection, inside it.
                using (var ownConnection = dbTransaction == null ? new NpgsqlConnection(connectionString) : null)
                {
                    var conn = ownConnection ?? (NpgsqlConnection)dbTransaction.Connection;
                    if (ownConnection != null)
                    {
                        conn.Open();
                    }
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, args.service.ResourceKey,
                        args.CacheManager, _unitOfWorkManager);
                    var parsedJsonDocument = JsonCrudParser.JsonbInsertion(args.service.SetValues, conditions, 
                        resourceDefinitionItem.JsonDefinition);
                    var rawSql = "INSERT INTO \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"Document\", " +
                                    "\"CreationTime\",\"IsDeleted\"," +
                                    "\"CreatorUserId\",\"TenantId\") " +
                                    $"VALUES ({resourceDefinitionItem.Id}, @document_param, '{Clock.Normalize(Clock.Now)}', false, {args.UserId}, {args.TenantId?.ToString() ?? "NULL"}) RETURNING  \"Id\"";

                    using (var cmd = new NpgsqlCommand(rawSql, conn))
                    {
                        logger?.Info("parsedJsonDocument:" + parsedJsonDocument);
                        logger?.Info("rawSql:" + rawSql);
                        NpgsqlParameter pDocument = new NpgsqlParameter
                        {
                            ParameterName = "document_param",
                            NpgsqlDbType = NpgsqlDbType.Jsonb,
                            Value = parsedJsonDocument
                        };

                        
                        // Logs which connection and isolation level the insert runs under.
                        logger?.Info("Current dbTransaction:" + dbTransaction.Connection.ToString());
                        logger?.Info("Current dbTransaction:" + dbTransaction.IsolationLevel.ToString());
                        
                        // The as-cast yields null for a transaction that is not an
                        // NpgsqlTransaction, leaving the command with no explicit transaction.
                        cmd.Transaction = dbTransaction as NpgsqlTransaction;
                        cmd.Parameters.Add(pDocument);
                        logger?.Info("CommandText:" + cmd.CommandText);
                        var result = cmd.ExecuteScalar();
                        long id = 0;
                        if (result != null)
                            long.TryParse(result.ToString(), out id);
                        // As in the array path, a connection borrowed from the transaction is left
                        // open.
                        if (ownConnection != null && conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                        return id;
                    }
                }
            });
        }

        private static string GetArrayName(string str)
        {
            var replacedStringSetValues = str.Replace("\n", ",").Replace("\r", ",");
            // replace \r\n to ','
            string[] keyValuesString = replacedStringSetValues.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string keyValueString in keyValuesString)
            {
                // setValues: assignee="someone";emails=@mailList[];
                if (keyValueString.Contains("[]"))
                {
                    // With no '@' in the piece IndexOf returns -1, so the name starts at index 0:
                    // list[] gives Substring(0, 4), which is list.
                    return keyValueString.Substring(keyValueString.IndexOf('@') + 1, keyValueString.IndexOf('[') - (keyValueString.IndexOf('@') + 1));
                }
            }
            return null;
        }

        /// <summary>
        /// Rewrites the document of every row matched by args.service.Where and returns the id of
        /// the last row updated, or 0 when nothing matched. A null, empty or all-space where throws
        /// before any database work. With a transaction given, the updates run on its connection
        /// and are enlisted in it.
        /// </summary>
        internal static long UpdateResourceTransactional(ManageResourceJobArgs args,
            IUnitOfWorkManager _unitOfWorkManager,
            System.Data.Common.DbTransaction DbTransaction,
            ILogger logger = null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                long updatedId = 0;
                var where = args.service.Where;
                var whereExp = where?.Replace(" ", string.Empty);
                if (string.IsNullOrEmpty(whereExp))
                {
                    throw new Exception("You must set where expression in update resource.");
                }
                //update resource by id => where = 'id=@id'
                if (whereExp.StartsWith("id=@"))
                {
                    // Spaces are removed first, so where = "id = @resId" becomes id=@resId and the
                    // key is resId, taken from index 4 to the end. The prefix test and Equals are
                    // both case-sensitive, so Id=@x goes through the filter path instead. The
                    // first matching condition updates that single row and returns its parsed id;
                    // with no match, 0 is returned without touching the database.
                    var idKey = whereExp.Substring(4, whereExp.Length - 4);
                    foreach (var condition in args.ConditionKeyPairValue)
                    {
                        if (condition.Key.Equals(idKey))
                        {
                            var id = condition.Value.ToString();
                            UpdateResourceById(id, args, _unitOfWorkManager, DbTransaction);
                            long.TryParse(id, out updatedId);
                            return updatedId;
                        }
                    }
                    return updatedId;
                }
                // With a transaction, the rows are read and updated on its connection, inside it.
                using NpgsqlConnection ownConnection = DbTransaction == null ? new NpgsqlConnection(args.TenantDatabaseConnectionString) : null;
                // The cast requires an Npgsql connection behind the transaction.
                var conn = ownConnection ?? (NpgsqlConnection)DbTransaction.Connection;
                if (ownConnection != null)
                {
                    conn.Open();
                }
                var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, args.service.ResourceKey,
                    args.CacheManager, _unitOfWorkManager);
                // IS NOT DISTINCT FROM lets a null TenantId match rows whose TenantId is NULL,
                // which = would not. The user filter is wrapped in parentheses so an OR inside it
                // stays under the tenant and definition conditions.
                var whereClause = $"\"TenantId\" IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} " +
                    $"AND \"DynamicEntityDefinitionId\" = {resourceDefinitionItem.Id}";
                whereClause += " AND (";
                // ConvertFilterExpression turns the raw where expression, the definition and the
                // condition values into SQL text that is appended inside the parentheses.
                var filter = JsonCrudParser.ConvertFilterExpression(where, resourceDefinitionItem.JsonDefinition, args.ConditionKeyPairValue, logger);
                whereClause += filter;
                whereClause += ")";
                logger?.Info("JsonCrudParser.ConvertFilterExpression: where:" + whereClause);
                using (var cmd =
                    new NpgsqlCommand("SELECT * FROM \"DynamicEntity\" WHERE " + whereClause, conn))
                using (var dr = cmd.ExecuteReader())
                {
                    // All matches are read into a list and the reader closed before any UPDATE
                    // runs, because an Npgsql connection cannot execute another command while a
                    // reader is open on it.
                    List<DynamicEntity> resources = new List<DynamicEntity>();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            long? creatorUserId = null;
                            // A NULL column comes back as DBNull, whose ToString is empty, so
                            // creatorUserId stays null.
                            var creatorUserIdString = dr["CreatorUserId"].ToString();
                            if (!string.IsNullOrEmpty(creatorUserIdString))
                            {
                                long.TryParse(creatorUserIdString, out var parsedCreatorUserid);
                                creatorUserId = parsedCreatorUserid;
                            }
                            // TenantId is taken from args rather than the row; the filter has
                            // already limited rows to that tenant.
                            resources.Add(new DynamicEntity
                            {
                                Id = (long)dr["Id"],
                                CreationTime = (DateTime)dr["CreationTime"],
                                TenantId = args.TenantId,
                                CreatorUserId = creatorUserId,
                                Document = (string)dr["Document"]
                            });
                        }
                    }
                    dr.Close();
                    foreach (var r in resources)
                    {
                        //execute update query...
                        var newJsonDocument = JsonCrudParser.JsonbUpdating(args.service.SetValues, r.Document,
                            args.ConditionKeyPairValue, resourceDefinitionItem.JsonDefinition);
                        // Each row gets its own new document from JsonbUpdating, built from
                        // SetValues and that row's current document; only the Document column
                        // changes, and the row id is written into the SQL text.
                        var sql = "UPDATE \"DynamicEntity\" SET \"Document\" = @document " +
                            $" WHERE \"Id\" = {r.Id}";

                        using var updateCommand = new NpgsqlCommand(sql, conn);
                        NpgsqlParameter pDocument = new NpgsqlParameter
                        {
                            ParameterName = "document",
                            NpgsqlDbType = NpgsqlDbType.Jsonb,
                            Value = newJsonDocument
                        };
                        // Enlists the update in the caller's transaction; when none was given the
                        // as-cast yields null and each UPDATE commits on its own.
                        updateCommand.Transaction = DbTransaction as NpgsqlTransaction;
                        updateCommand.Parameters.Add(pDocument);
                        updateCommand.ExecuteNonQuery();
                        // Overwritten per row, so the id of the last row updated is returned.
                        updatedId = r.Id;
                    }

                    // A connection borrowed from the transaction is left open for its owner.
                    if (ownConnection != null && conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    return updatedId;
                }
            });
        }
        /// <summary>
        /// 更新现有节点
        /// </summary>
        internal static long UpdateResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager, ILogger logger = null)
        {

            // Same flow as UpdateResourceTransactional, but it always opens a fresh connection and
            // passes no transaction, so each row's UPDATE commits separately and a failure
            // part-way leaves the earlier rows already updated.
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                long updatedId = 0;
                var where = args.service.Where;
                var whereExp = where?.Replace(" ", string.Empty);
                if (string.IsNullOrEmpty(whereExp))
                {
                    throw new Exception("You must set where expression in update resource.");
                }
                //update resource by id => where = 'id=@id'
                if (whereExp.StartsWith("id=@"))
                {
                    // Same id=@key handling as the transactional version: first matching key wins,
                    // and no match returns 0 with nothing updated.
                    var idKey = whereExp.Substring(4, whereExp.Length - 4);
                    foreach (var condition in args.ConditionKeyPairValue)
                    {
                        if (condition.Key.Equals(idKey))
                        {
                            var id = condition.Value.ToString();
                            UpdateResourceById(id, args, _unitOfWorkManager);
                            long.TryParse(id, out updatedId);
                            return updatedId;
                        }
                    }
                    return updatedId;
                }
                using NpgsqlConnection conn = new NpgsqlConnection(args.TenantDatabaseConnectionString);
                conn.Open();

                // Resolved before the filter is built, because both the definition id and its
                // JsonDefinition are needed below.
                var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, args.service.ResourceKey, args.CacheManager, _unitOfWorkManager);
                var whereClause = $"\"TenantId\" IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} " +
                    $"AND \"DynamicEntityDefinitionId\" = {resourceDefinitionItem.Id}";
                whereClause += " AND (";
                var filter = JsonCrudParser.ConvertFilterExpression(where, resourceDefinitionItem.JsonDefinition, args.ConditionKeyPairValue, logger);
                whereClause += filter;
                whereClause += ")";
                logger?.Info("JsonCrudParser.ConvertFilterExpression: where:" + whereClause);
                using (var cmd =
                    new NpgsqlCommand("SELECT * FROM \"DynamicEntity\" WHERE " + whereClause, conn))
                using (var dr = cmd.ExecuteReader())
                {
                    // Rows are collected and the reader closed first, so the UPDATE commands below
                    // can use the same connection.
                    List<DynamicEntity> resources = new List<DynamicEntity>();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            long? creatorUserId = null;
                            // DBNull turns into an empty string here, which keeps creatorUserId
                            // null.
                            var creatorUserIdString = dr["CreatorUserId"].ToString();
                            if (!string.IsNullOrEmpty(creatorUserIdString))
                            {
                                long.TryParse(creatorUserIdString, out var parsedCreatorUserid);
                                creatorUserId = parsedCreatorUserid;
                            }
                            resources.Add(new DynamicEntity
                            {
                                Id = (long)dr["Id"],
                                CreationTime = (DateTime)dr["CreationTime"],
                                TenantId = args.TenantId,
                                CreatorUserId = creatorUserId,
                                Document = (string)dr["Document"]
                            });
                        }
                    }
                    dr.Close();
                    foreach (var r in resources)
                    {
                        //execute update query...
                        var newJsonDocument = JsonCrudParser.JsonbUpdating(args.service.SetValues, r.Document, args.ConditionKeyPairValue, resourceDefinitionItem.JsonDefinition);
                        // The new document comes from JsonbUpdating with this row's current
                        // document; the id is written into the SQL text.
                        var sql = "UPDATE \"DynamicEntity\" SET \"Document\" = @document " +
                            $" WHERE \"Id\" = {r.Id}";

                        using var updateCommand = new NpgsqlCommand(sql, conn);
                        NpgsqlParameter pDocument = new NpgsqlParameter
                        {
                            ParameterName = "document",
                            NpgsqlDbType = NpgsqlDbType.Jsonb,
                            Value = newJsonDocument
                        };
                        updateCommand.Parameters.Add(pDocument);
                        updateCommand.ExecuteNonQuery();
                        // Last updated id wins; 0 remains when no row matched.
                        updatedId = r.Id;
                    }

                    if (conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    return updatedId;
                }
            });
            

        }

        internal static void DeleteResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager)
        {
            _unitOfWorkManager.WithUnitOfWork(() =>
            {
                // The trimmed expression is what ConvertFilterExpression receives; whereExp also
                // loses inner spaces and serves only for the emptiness and id=@ checks.
                var where = args.service.Where?.Trim();
                var whereExp = where?.Replace(" ", string.Empty);
                if (string.IsNullOrEmpty(whereExp))
                {
                    throw new Exception("You must set where expression in delete resource.");
                }

                //delete resource by id => where = 'id=@id'
                if (whereExp.StartsWith("id=@"))
                {
                    var idKey = whereExp.Substring(4, whereExp.Length - 4);
                    foreach (var condition in args.ConditionKeyPairValue)
                    {
                        if (condition.Key.Equals(idKey))
                        {
                            var id = condition.Value.ToString();
                            // The by-id path matches on Id alone, with no tenant or definition
                            // condition.
                            DeleteResourceById(id, args, _unitOfWorkManager);
                        }
                    }
                    return;
                }

                //delete by custom where expression
                using (var conn = new NpgsqlConnection(args.TenantDatabaseConnectionString))
                {
                    conn.Open();
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, 
                        args.service.ResourceKey, args.CacheManager, _unitOfWorkManager);
                    var whereClause = $"\"TenantId\" IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} " +
                        $"AND \"DynamicEntityDefinitionId\" = {resourceDefinitionItem.Id} AND (";
                    // No logger is passed to the filter conversion here.
                    var filter = JsonCrudParser.ConvertFilterExpression(where, resourceDefinitionItem.JsonDefinition, args.ConditionKeyPairValue, null);
                    whereClause += filter;
                    whereClause += ")";
                    // A single set-based UPDATE is enough, unlike the update paths that read rows
                    // first, because every matching row gets the same three values.
                    var rawSql = "UPDATE \"DynamicEntity\" SET \"IsDeleted\"=true," +
                        $"\"DeleterUserId\"={args.UserId},"+
                        $"\"DeletionTime\"='{Clock.Normalize(Clock.Now)}' WHERE {whereClause}";
                    using (var command = new NpgsqlCommand(rawSql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    if (conn.State != System.Data.ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            });
            
        }
        /// <summary>
        /// Returns each DynamicEntity of the tenant and definition, narrowed by args.service.Where
        /// when it is set, or an empty list when nothing matches. A null ResourceKey throws before
        /// any connection is opened. Unlike update and delete, a null where is allowed and reads
        /// every row of the definition; an empty string is not null, so it still goes through
        /// ConvertFilterExpression.
        /// </summary>
        public static List<DynamicEntity> ReadResource(ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager, ILogger logger = null)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                if (args.service.ResourceKey == null)
                {
                    throw new Exception("Read resource is null.");
                }
                using (var conn = new NpgsqlConnection(args.TenantDatabaseConnectionString))
                {
                    conn.Open();
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, args.service.ResourceKey, args.CacheManager, _unitOfWorkManager);
                    // Logs the resolved definition id, which identifies the rows being read.
                    logger?.Info("resourceDefinitionItem is:"+ resourceDefinitionItem.Id.ToString());
                    var whereClause = $"\"TenantId\" IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} AND \"DynamicEntityDefinitionId\" = {resourceDefinitionItem.Id}";

                    if (args.service.Where != null)
                    {
                        whereClause += " AND (";
                        var filter = JsonCrudParser.ConvertFilterExpression(args.service.Where, resourceDefinitionItem.JsonDefinition, args.ConditionKeyPairValue, null);
                        whereClause += filter;
                        whereClause += ")";
                    }

                    // The WHERE text carries the tenant and definition id as literals and the
                    // converted filter as SQL text; no parameters are bound.
                    using (var cmd = new NpgsqlCommand("SELECT * FROM \"DynamicEntity\" WHERE " + whereClause, conn))
                    {
                        logger?.Info("JsonCrudParser - whereClause in reading:" + whereClause);
                        logger?.Info("whereClause in readingCommandText:" + cmd.CommandText);
                        using (var dr = cmd.ExecuteReader())
                        {
                            List<DynamicEntity> resources = new List<DynamicEntity>();
                            if (dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    long? creatorUserId = null;
                                    // DBNull gives an empty string, so creatorUserId stays null
                                    // for rows with no creator.
                                    var creatorUserIdString = dr["CreatorUserId"].ToString();
                                    if(!string.IsNullOrEmpty(creatorUserIdString))
                                    {
                                        long.TryParse(creatorUserIdString, out var parsedCreatorUserid);
                                        creatorUserId = parsedCreatorUserid;
                                    }
                                    resources.Add(new DynamicEntity
                                    {
                                        Id = (long)dr["Id"],
                                        CreationTime = (DateTime)dr["CreationTime"],
                                        TenantId = args.TenantId,
                                        CreatorUserId = creatorUserId,
                                        Document = (string)dr["Document"]
                                    }); 
                                }
                            }
                            dr.Close();
                            // The list is fully built before the connection closes, so the
                            // returned entities do not depend on it.
                            if (conn.State != System.Data.ConnectionState.Closed)
                            {
                                conn.Close();
                            }
                            return resources;
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Reloads one row by Id, rebuilds its document with JsonbUpdating and writes it back. Id
        /// goes through TryParse, so text that is not a number becomes 0. When no row has that id
        /// it throws ApplicationException. Both statements bind the id as a bigint parameter, and
        /// with dbTransaction given they run on its connection.
        /// </summary>
        private static void UpdateResourceById(string Id, ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager,
            System.Data.Common.DbTransaction dbTransaction = null)
        {
            _unitOfWorkManager.WithUnitOfWork(() =>
            {
                // With a transaction, the row is read and updated on its connection, inside it.
                using (var ownConnection = dbTransaction == null ? new NpgsqlConnection(args.TenantDatabaseConnectionString) : null)
                {
                    var conn = ownConnection ?? (NpgsqlConnection)dbTransaction.Connection;
                    if (ownConnection != null)
                    {
                        conn.Open();
                    }
                    // The row lookup needs only the id, but the definition's JsonDefinition is
                    // needed to rebuild the document.
                    var resourceDefinitionItem = GetJsonDefinitionByResourceKey(conn, args.TenantId, 
                        args.service.ResourceKey, args.CacheManager, _unitOfWorkManager);

                    long.TryParse(Id, out var idValue);
                    string sql = "SELECT * FROM \"DynamicEntity\" WHERE \"Id\"=@id";
                    using (var cmd = new NpgsqlCommand(sql, conn) { Parameters = { new NpgsqlParameter("id", NpgsqlDbType.Bigint) { Value = idValue } } })
                    using (var dr = cmd.ExecuteReader())
                    {
                        // If several rows came back, the last one read would be used.
                        DynamicEntity resource = null;
                        if (dr.HasRows)
                        {
                            while (dr.Read())
                            {
                                long? creatorUserId = null;
                                var creatorUserIdString = dr["CreatorUserId"].ToString();
                                if (!string.IsNullOrEmpty(creatorUserIdString))
                                {
                                    long.TryParse(creatorUserIdString, out var parsedCreatorUserid);
                                    creatorUserId = parsedCreatorUserid;
                                }
                                resource = new DynamicEntity
                                {
                                    Id = (long)dr["Id"],
                                    CreationTime = (DateTime)dr["CreationTime"],
                                    TenantId = args.TenantId,
                                    CreatorUserId = creatorUserId,
                                    Document = (string)dr["Document"],
                                };
                            }
                        }
                        // The reader is closed before the UPDATE, which runs on the same
                        // connection.
                        dr.Close();
                        if (resource == null)
                        {
                            throw new System.ApplicationException("Resource not found with id " + Id);
                        }
                        // The new document is built from SetValues and the stored document, so
                        // assignments not named in SetValues come from the current row.
                        var newJsonDocument = JsonCrudParser.JsonbUpdating(args.service.SetValues, resource.Document,
                            args.ConditionKeyPairValue, resourceDefinitionItem.JsonDefinition);

                        var updateSql = "UPDATE \"DynamicEntity\" SET \"Document\" = @document "
                            + " WHERE \"Id\" = @id";
                        using var updateCommand = new NpgsqlCommand(updateSql, conn);
                        NpgsqlParameter pDocument = new NpgsqlParameter
                        {
                            ParameterName = "document",
                            NpgsqlDbType = NpgsqlDbType.Jsonb,
                            Value = newJsonDocument
                        };
                        updateCommand.Parameters.Add(pDocument);
                        updateCommand.Parameters.Add(new NpgsqlParameter("id", NpgsqlDbType.Bigint) { Value = idValue });
                        updateCommand.ExecuteNonQuery();
                        // Only a connection opened here is closed.
                        if (ownConnection != null && conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Marks one row deleted by numeric id on its own connection. An id that does not parse
        /// becomes 0, and an id with no row updates nothing and raises no error.
        /// </summary>
        private static void DeleteResourceById(string Id, ManageResourceJobArgs args, IUnitOfWorkManager _unitOfWorkManager)
        {
            _unitOfWorkManager.WithUnitOfWork(() =>
            {
                using (var conn = new NpgsqlConnection(args.TenantDatabaseConnectionString))
                {
                    conn.Open();
                    long.TryParse(Id, out var idValue);
                    // The deleting user id and normalized current time go into the SQL text; only
                    // the id is a parameter.
                    var rawSql ="UPDATE \"DynamicEntity\" SET \"IsDeleted\"=true,"+
                        $"\"DeleterUserId\"={args.UserId},"+
                        $"\"DeletionTime\"='{Clock.Normalize(Clock.Now)}' "+
                        "WHERE \"Id\" = @id";
                    using (var cmd = new NpgsqlCommand(rawSql, conn))
                    {
                        cmd.Parameters.Add(new NpgsqlParameter("id", NpgsqlDbType.Bigint) { Value = idValue });
                        cmd.ExecuteNonQuery();
                        if (conn.State != System.Data.ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            });
        }


        /// <summary>
        /// Resolves a resource key to its definition (Id, Name, JsonDefinition). Without a cache
        /// manager every call queries the database; with one, the item is read from
        /// "AppResourceDefinitionCache" under GenerateCacheKey(tenantId, resourceKey) and loaded
        /// through conn only on a miss. The loader uses the caller's conn, so it must already be
        /// open, as every caller here ensures.
        /// </summary>
        private static ResourceDefinitionCacheItem GetJsonDefinitionByResourceKey(NpgsqlConnection conn, 
            int? tenantId,
            string resourceKey, 
            ICacheManager cacheManager, 
            IUnitOfWorkManager _unitOfWorkManager)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                if (cacheManager == null)
                {
                    return GetJsonDefinitionByResourceKeyFromDatabase(conn, tenantId, resourceKey,_unitOfWorkManager);
                }

                return cacheManager.GetCache("AppResourceDefinitionCache").AsTyped<string, ResourceDefinitionCacheItem>()
                    .Get(ResourceDefinitionCacheItem.GenerateCacheKey(tenantId, resourceKey)
                    , cacheKey => GetJsonDefinitionByResourceKeyFromDatabase(conn, tenantId, resourceKey, _unitOfWorkManager));
                
            }); 
        }

        /// <summary>
        /// Returns the first definition row for the tenant and key, or null when no row matches.
        /// The key is bound as a text parameter and the tenant written as a literal or NULL; IS NOT
        /// DISTINCT FROM lets a null tenant match rows whose TenantId is NULL.
        /// </summary>
        private static ResourceDefinitionCacheItem GetJsonDefinitionByResourceKeyFromDatabase(NpgsqlConnection conn, 
            int? tenantId,
            string resourceKey,
            IUnitOfWorkManager _unitOfWorkManager)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                var sql = $"SELECT \"Id\",\"Name\", \"JsonDefinition\" FROM \"DynamicEntityDefinitions\" WHERE \"TenantId\" IS NOT DISTINCT FROM {tenantId?.ToString() ?? "NULL"} AND \"Key\" = @resourceKey";
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    NpgsqlParameter keysParam = new NpgsqlParameter
                    {
                        ParameterName = "resourceKey",
                        NpgsqlDbType = NpgsqlDbType.Text,
                        Value = resourceKey
                    };
                    cmd.Parameters.Add(keysParam);
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Columns are read by position in the SELECT order Id, Name,
                            // JsonDefinition; the (int) cast needs Id to be a 32-bit integer
                            // column.
                            var resourceDefinitionItem = new ResourceDefinitionCacheItem()
                            {
                                Id = (int)dr[0],
                                TenantId = tenantId,
                                Name = dr[1].ToString(),
                                Key = resourceKey,
                                JsonDefinition = dr[2].ToString(),
                            };
                            // Returning from inside the loop means only the first matching row is
                            // used.
                            dr.Close();
                            return resourceDefinitionItem;
                        }
                        return null;
                    }
                }
            });
        }
    }
}
