/*
 * Runs create, read, update and soft-delete operations for workflow jobs against one PostgreSQL
 * table of JSON documents, where each row belongs to a resource definition and optionally to a
 * tenant. Each public method opens a unit of work, scopes it to the job's tenant and looks up the
 * resource definition by key. It then uses JsonCrudParser to turn the job's filter and set-value
 * expressions into SQL text or jsonb. Reads go through Entity Framework's FromSqlRaw, while writes
 * build NpgsqlCommand objects on the context's own connection and current transaction, so they
 * commit or roll back with the surrounding unit of work. Update and delete choose between an
 * id-based path, for filters of the form id=@name, and a filter-based path that selects matching
 * rows first and then changes each one by its Id. The SQL delete paths flag rows with IsDeleted,
 * DeletionTime and DeleterUserId rather than removing them.
 */
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.ObjectMapping;
using Abp.UI;
using Bpm.Common;
using Bpm.EntityFrameworkCore;
using Bpm.Npgsql;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Bpm.Workflow.Engine.Scheduler;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Bpm.Workflow.Engine.Business.Manager
{
  /// <summary>
  /// Jobs pass a ManageResourceJobArgs carrying the tenant, the user, the resource key, a Where
  /// expression, SetValues and the ConditionKeyPairValue map of process values. Several methods
  /// write back into that same object (UserId, Service.Where, ConditionKeyPairValue), so callers
  /// see those changes after the call.
  /// </summary>
  public class ResourceServiceManager : BpmDomainServiceBase, IResourceServiceManager
  {
    private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IResourceDefinitionManager _resourceDefinitionManager;
    private readonly IResourceManager _resourceManager;
    private readonly ILogger _logger;
    private readonly IObjectMapper _objectMapper;

    /// <summary>
    /// Resolved from the provider on every access, so it yields the context bound to whichever unit
    /// of work is current at that moment. The raw Npgsql commands below take their connection and
    /// transaction from it.
    /// </summary>
    private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

    public ResourceServiceManager(
      IUnitOfWorkManager unitOfWorkManager,
      IResourceDefinitionManager resourceDefinitionManager,
      IResourceManager resourceManager,
      IDbContextProvider<BpmDbContext> dbContextProvider,
      IObjectMapper objectMapper,
      ILogger logger)
    {

      _unitOfWorkManager = unitOfWorkManager;
      _resourceDefinitionManager = resourceDefinitionManager;
      _resourceManager = resourceManager;
      _dbContextProvider = dbContextProvider;
      _logger = logger;
      _objectMapper = objectMapper;

    }
    /// <summary>
    /// Returns every row of the resource for the job's tenant, narrowed by the optional Where
    /// expression. The tenant test uses IS NOT DISTINCT FROM, so a null TenantId, written as the
    /// literal NULL, matches rows whose tenant is NULL, which a plain = would not. Example: tenant
    /// 5 and definition 12 give a tenant test against 5 AND a definition test against 12, followed
    /// by AND (condition) when Where is set.
    /// </summary>
    public List<Bpm.Resource.DynamicEntity> ReadResource(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
          if (resourceDefinition == null)
          {
            // An unknown key stops the job with a user-facing error before any SQL is built.
            throw new UserFriendlyException("ResourceNotFound");
          }
          var where = $"{RawSqlNaming.Property.TenantId} IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";
          if (args.Service.Where != null)
          {
            where = where + " AND (";
            // The parser maps the Where expression to a SQL condition using the definition's JSON
            // schema and the process values. Wrapping the condition in parentheses keeps any OR
            // inside it from escaping the tenant and definition tests.
            var condition = JsonCrudParser.ConvertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue);
            where = where + condition + ")";
          }
          var rawSql = $"SELECT * FROM {RawSqlNaming.Table.DynamicEntity} WHERE {where}";
          // ToList runs the query at once, inside the current unit of work and its tenant scope.
          return DbContext.DynamicEntities.FromSqlRaw(rawSql).ToList();
        }

      });
    }
    /// <summary>
    /// Runs the same query as ReadResource but returns only the newest matching row by
    /// CreationTime, or null when nothing matches.
    /// </summary>
    public Bpm.Resource.DynamicEntity ReadResourceDescendingFirstOrDefault(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
          if (resourceDefinition == null)
          {
            throw new UserFriendlyException("ResourceNotFound");
          }
          var where = $"{RawSqlNaming.Property.TenantId} IS NOT DISTINCT FROM {args.TenantId?.ToString() ?? "NULL"} AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";

          if (args.Service.Where != null)
          {
            where = where + " AND (";
            var condition = JsonCrudParser.ConvertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue);
            where = where + condition + ")";
          }
          var rawSql = $"SELECT * FROM {RawSqlNaming.Table.DynamicEntity} WHERE {where}";

          // All matches are loaded first; the ordering and the pick of the first row happen in
          // memory after ToList, not in SQL.
          return DbContext.DynamicEntities.FromSqlRaw(rawSql).ToList().OrderByDescending(x => x.CreationTime).FirstOrDefault();
        }
      });
    }
    /// <summary>
    /// Inserts one document built from SetValues and returns its new Id, or 0 when the Where guard
    /// finds an existing match; see InsertSingleRecord.
    /// </summary>
    public long? InsertResource(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        return InsertSingleRecord(args);
      });
    }
    /// <summary>
    /// Inserts one row per element of an array process value and returns those elements together
    /// with their new ids. The array's name comes from the first SetValues entry containing []. Its
    /// JSON text is read from ConditionKeyPairValue under that name. The updated array is written
    /// back under the same name, so later steps see the ids.
    /// </summary>
    public ArrayInsertResult InsertResources(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          // Example: SetValues name=@rows[].name yields the array name rows; see GetArrayName for
          // the null case.
          var arrayName = GetArrayName(args.Service.SetValues);

          var details = new ArrayInsertResult()
          {
            ArrayName = arrayName,
            Rows = new JArray()
          };

          // Deserialising and then calling JArray.FromObject turns the stored JSON text into a
          // JArray; FromObject throws if the value is not an array.
          var valueToObject = JsonConvert.DeserializeObject(args.ConditionKeyPairValue[arrayName]);
          var convertedToJArray = JArray.FromObject(valueToObject);
          // Unlike the read paths, an unknown key here throws ApplicationException rather than a
          // user-friendly exception.
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey) ?? throw new ApplicationException("The resource you are trying to insert was not found. Please check the service task where you selected the resource.");
          var insertedRows = 0;
          foreach (var jsonValue in convertedToJArray)
          {
            var conditionKeyPairValue = args.ConditionKeyPairValue;
            string jsonbValueToInsert = string.Empty;
            // Object elements are mapped into the document field by field. Any other element, such
            // as a plain string or number, goes through the string variant.
            if (jsonValue.Type == JTokenType.Object)
            {
              var document = jsonValue.JTokenToDictionary();
              jsonbValueToInsert = JsonCrudParser.JsonbBulkInsertion(args.Service.SetValues, conditionKeyPairValue, document, resourceDefinition.JsonDefinition, _logger);
            }
            else
            {
              var str = jsonValue.Value<string>();
              jsonbValueToInsert = JsonCrudParser.JsonbBulkInsertionFromString(args.Service.SetValues, conditionKeyPairValue, str, resourceDefinition.JsonDefinition, _logger);

            }

            // inserting new record in DynamicEntity            

            string rawSql = string.Empty;
            // A missing user or tenant becomes the SQL literal NULL here, whereas
            // InsertSingleRecord defaults a missing user to 1.
            string strUserId = args.UserId.HasValue ? args.UserId.Value.ToString() : "NULL";
            string strTenantId = args.TenantId.HasValue ? args.TenantId.Value.ToString() : "NULL";
            string strIsCommon = resourceDefinition.IsCommon ? "true" : "false";
            // With a Where expression the insert becomes INSERT ... SELECT ... WHERE NOT EXISTS,
            // so an element that already matches a row of this tenant and definition is skipped.
            // The condition is built separately for each element from that element's JSON text.
            if (!string.IsNullOrEmpty(args.Service.Where))
            {
              var where = " WHERE NOT EXISTS ( SELECT 1 FROM " + RawSqlNaming.Table.DynamicEntity + " WHERE ";
              where += $"{RawSqlNaming.Property.TenantId} IS NOT DISTINCT FROM {strTenantId} AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";
              where += " AND (";
              var value = jsonValue.ToString();
              var condition = JsonCrudParser.ConvertBatchInsertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, value, args.ConditionKeyPairValue, _logger);
              where += condition;
              where += "))";
              // The SELECT form interpolates IsCommon as a C# bool, which prints True or False;
              // PostgreSQL accepts either spelling as a boolean literal.
              rawSql = $@"
                            INSERT INTO {RawSqlNaming.Table.DynamicEntity} 
                            (
                                {RawSqlNaming.Property.DynamicEntityDefinitionId}, 
                                {RawSqlNaming.Property.Document}, 
                                {RawSqlNaming.Property.CreationTime},
                                {RawSqlNaming.Property.IsDeleted},
                                {RawSqlNaming.Property.CreatorUserId},
                                {RawSqlNaming.Property.TenantId},
                                {RawSqlNaming.Property.IsCommon}
                            )
                            SELECT 
                                {resourceDefinition.Id}, 
                                @document_param, 
                                '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}', 
                                false,
                                {strUserId}, 
                                {strTenantId},
                                {resourceDefinition.IsCommon}
                                {where}                                
                            RETURNING ""Id""";
            }
            else
            {
              // Unguarded VALUES insert; RETURNING hands the new Id back to ExecuteScalar.
              rawSql = $@"
                                    INSERT INTO {RawSqlNaming.Table.DynamicEntity} 
                                    (
                                        {RawSqlNaming.Property.DynamicEntityDefinitionId}, 
                                        {RawSqlNaming.Property.Document}, 
                                        {RawSqlNaming.Property.CreationTime},
                                        {RawSqlNaming.Property.IsDeleted},
                                        {RawSqlNaming.Property.CreatorUserId},
                                        {RawSqlNaming.Property.TenantId},
                                        {RawSqlNaming.Property.IsCommon}
                                    )
                                    VALUES 
                                    (
                                        {resourceDefinition.Id}, 
                                        @document_param, 
                                        '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                                        false, 
                                        {strUserId}, 
                                        {strTenantId},
                                        {strIsCommon}
                                    ) 
                                    RETURNING ""Id"";";
            }

            // The document travels as a typed jsonb parameter rather than as spliced text, so its
            // quotes and braces reach the database unchanged.
            var documentParam = new NpgsqlParameter()
            {
              ParameterName = "document_param",
              NpgsqlDbType = NpgsqlDbType.Jsonb,
              Value = jsonbValueToInsert
            };
            // The command shares EF's connection and current transaction, so the rows commit or
            // roll back with the unit of work. The cast requires a transaction to be open on the
            // context.
            using (var command = new NpgsqlCommand(rawSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction()))
            {
              command.Parameters.Add(documentParam);
              var resultId = command.ExecuteScalar();
              _logger.Info("new Id:::" + resultId?.ToString());
              // When the NOT EXISTS guard skips an element, RETURNING yields no row and
              // ExecuteScalar returns null. TryParse then fails and newRowId stays 0.
              long.TryParse(resultId?.ToString(), out long newRowId);
              if (jsonValue.Type == JTokenType.Object)
              {
                // Only object elements can carry the id back; string elements keep no record of
                // their row.
                jsonValue["id"] = newRowId;
              }
              insertedRows++;
            }

          }
          // Writing the array back replaces the caller's value. For example, [{"name":"a"}]
          // becomes [{"name":"a","id":41}].
          args.ConditionKeyPairValue[arrayName] = convertedToJArray.ToString();
          details.Rows = convertedToJArray;
          return details;
        }

      });
    }
    /// <summary>
    /// Updates rows and returns how many were changed. Where is required and is stripped of spaces
    /// first. A filter starting with id=@ goes to the id-based path; any other filter goes to the
    /// filter-based path.
    /// </summary>
    public long UpdateResource(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {   

        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          // Mutates args.Service.Where in place, so the caller's Service object keeps the
          // space-free expression.
          args = ValidateAndCleanArgs(args);

          int updatedRowCount = 0;
          if (IsSpecialCase(args))
          {
            updatedRowCount = HandleSpecialCase(args);
          }
          else
          {
            updatedRowCount = UpdateEntities(args);
          }
          return updatedRowCount;
        }
      });
    }
    /// <summary>
    /// Soft-deletes matching rows, routed the same way as UpdateResource, and returns the number of
    /// rows flagged.
    /// </summary>
    public long DeleteResource(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {  

        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          args = ValidateAndCleanArgs(args);

          int updatedRowCount = 0;
          if (IsSpecialCase(args))
          {
            updatedRowCount = HandleSpecialCaseForDelete(args);
          }
          else
          {
            updatedRowCount = DeleteEntities(args);
          }
          return updatedRowCount;
        }
      });
    }

    #region Private methods
    // Helper functions
    private static ManageResourceJobArgs ValidateAndCleanArgs(ManageResourceJobArgs args)
    {
      // Null args, a null Service and a blank Where each throw ArgumentNullException. An update or
      // delete without a filter is refused rather than touching every row of the resource.
      if (args == null)
      {
        throw new ArgumentNullException(nameof(args), "The argument cannot be null.");
      }

      if (args.Service == null)
      {
        throw new ArgumentNullException(nameof(args.Service), "The Service property of the argument cannot be null.");
      }

      if (string.IsNullOrWhiteSpace(args.Service.Where))
      {
        throw new ArgumentNullException(nameof(args.Service.Where), "You must set a WHERE expression for updating the resource.");
      }

      // Every space is removed, including any inside literal values, so id = @formId becomes
      // id=@formId. IsSpecialCase and the Substring(4) calls depend on that form. Tabs and
      // newlines are left in place.
      args.Service.Where = args.Service.Where.Replace(" ", string.Empty);  // Cleaning whitespaces    

      return args;
    }
    private static bool IsSpecialCase(ManageResourceJobArgs args)
    {
      if (args.Service.Where.StartsWith("id=@"))
      {
        // formId, formId[], usertask, servicetask
        return true;
      }

      return false;
    }
    /// <summary>
    /// Resolves the id or ids named after id=@ and updates each row through UpdateResourceById. A
    /// name ending in [] is read from ConditionKeyPairValue as a JSON array. A plain name is read
    /// from ConditionKeyPairValue first and, if it is absent or not numeric, from args.Document.
    /// </summary>
    private int HandleSpecialCase(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        int updatedRowCount = 0;

        // Drops the four characters id=@. Example: id=@formIds[] leaves formIds[], and id=@formId
        // leaves formId.
        var fieldWillUpdated = args.Service.Where.Substring(4, args.Service.Where.Length - 4);
        if (fieldWillUpdated.Contains("[]"))
        {
          // Splitting formIds[] on [] gives formIds and an empty string; only the first part is
          // used as the value's name.
          var identifier = fieldWillUpdated.Split("[]");
          if (identifier.Length > 0)
          {
            var value = identifier[0];
            // A missing value skips the loop and returns 0 without an error.
            if (args.ConditionKeyPairValue.TryGetValue(value, out var itemValue))
            {
              try
              {
                var items = JToken.Parse(itemValue);
                // Example: the value ["5","7","x"] updates ids 5 and 7, skips x and returns 2. The
                // counter grows by one per call, whatever row count UpdateResourceById reports.
                foreach (JToken item in items)
                {
                  // Quotes are stripped so that both 5 and "5" parse; items that are not numeric
                  // are skipped without a log.
                  if (long.TryParse(item.ToString().Replace("\"", ""), out long id))
                  {
                    try
                    {
                      UpdateResourceById(id, args);
                      updatedRowCount++;
                    }
                    catch (Exception)
                    {
                      _logger.Error("Error occured while updating resource with id:" + id.ToString());
                      // The failure is logged with its id and rethrown, so the remaining ids are
                      // not processed.
                      throw;
                    }
                  }
                }
              }
              catch (JsonReaderException ex)
              {
                // Invalid JSON is only logged; parsing happens before the loop, so the method then
                // returns 0.
                _logger.Error("(UpdateResource): Error occured while parsing: " + ex.Message);
              }
            }

            return updatedRowCount;
          }
        }
        else
        {
          var value = fieldWillUpdated;
          // A numeric process value under the name takes precedence over the document. The result
          // is the number of rows UpdateResourceById changed, 0 or 1.
          if (args.ConditionKeyPairValue.TryGetValue(value, out var itemVal) && long.TryParse(itemVal.Replace("\"", ""), out long id))
          {
            return UpdateResourceById(id, args);
          }

          // Fallback: the id is read from the job's document. A missing key throws a user-facing
          // error naming the field.
          JObject jObject = args.Document;
          if (!jObject.ContainsKey(fieldWillUpdated))
          {
            throw new UserFriendlyException(fieldWillUpdated + " cannot be null. Please check your process");
          }
          JToken jValue = jObject[fieldWillUpdated];
          if (jValue != null)
          {
            // The token is flattened to unquoted text before parsing, so numbers and quoted
            // numbers are both accepted; anything else throws.
            jValue = jValue.ToString().Replace("\"", "");
            if (long.TryParse(jValue.ToString(), out long documentId))
            {
              return UpdateResourceById(documentId, args);
            }

            throw new UserFriendlyException($"Failed to parse {fieldWillUpdated} as a long.");
          }
          throw new UserFriendlyException($"Value for {fieldWillUpdated} is null.");

        }

        return 0;
      });


    }
    /// <summary>
    /// Resolves ids the same way as HandleSpecialCase, but soft-deletes each resolved id through
    /// DeleteResourceById.
    /// </summary>
    private int HandleSpecialCaseForDelete(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        int updatedRowCount = 0;

        var fieldWillUpdated = args.Service.Where.Substring(4, args.Service.Where.Length - 4);
        if (fieldWillUpdated.Contains("[]"))
        {
          var identifier = fieldWillUpdated.Split("[]");
          if (identifier.Length > 0)
          {
            var value = identifier[0];
            if (args.ConditionKeyPairValue.TryGetValue(value, out var itemValue))
            {
              try
              {
                var items = JToken.Parse(itemValue);
                foreach (JToken item in items)
                {
                  if (long.TryParse(item.ToString().Replace("\"", ""), out long id))
                  {
                    try
                    {
                      DeleteResourceById(id, args);
                      updatedRowCount++;
                    }
                    catch (Exception)
                    {
                      _logger.Error("Error occured while updating resource with id:" + id.ToString());
                      throw;
                    }
                  }
                }
              }
              catch (JsonReaderException ex)
              {
                // Unparseable JSON is logged and swallowed, so the result is 0.
                _logger.Error("(DeleteResource): Error occured while parsing: " + ex.Message);
              }

            }

            return updatedRowCount;
          }
        }
        else
        {
          var value = fieldWillUpdated;
          // A numeric process value is preferred over the document value, exactly as on the update
          // path.
          if (args.ConditionKeyPairValue.TryGetValue(value, out var itemVal) && long.TryParse(itemVal.Replace("\"", ""), out long id))
          {
            return DeleteResourceById(id, args);
          }

          JObject jObject = args.Document;
          if (!jObject.ContainsKey(fieldWillUpdated))
          {
            throw new UserFriendlyException(fieldWillUpdated + " cannot be null. Please check your process");
          }
          JToken jValue = jObject[fieldWillUpdated];
          if (jValue != null)
          {
            jValue = jValue.ToString().Replace("\"", "");
            if (long.TryParse(jValue.ToString(), out long documentId))
            {
              return DeleteResourceById(documentId, args);
            }

            throw new UserFriendlyException($"Failed to parse {fieldWillUpdated} as a long.");
          }
          throw new UserFriendlyException($"Value for {fieldWillUpdated} is null.");

        }

        return 0;
      });


    }
    /// <summary>
    /// General update path: selects all rows of this tenant and resource that match the translated
    /// Where. It rebuilds each row's document from SetValues and writes the rows back one at a
    /// time, returning the sum of affected rows.
    /// </summary>
    private int UpdateEntities(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {     
        int updatedRowCount = 0;
        var existsArrayFilter = JsonCrudParser.ContainsArrayFilter(args.Service.Where);
        var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
        // With a tenant the test is TenantId = 5. Without one, interpolating the null would leave
        // an empty right-hand side, so the test is replaced by IS NULL.
        var where = $"{RawSqlNaming.Property.TenantId} = {args.TenantId}";
        if (!args.TenantId.HasValue)
        {
          where = $"{RawSqlNaming.Property.TenantId} IS NULL ";
        }

        where += $" AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";
        where += " AND (";

        // The condition is parenthesised below so it cannot loosen the tenant and definition
        // tests.
        var condition = JsonCrudParser.ConvertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue, _logger);
        where += condition;

        where += ")";

        var rawSql = $"SELECT * FROM {RawSqlNaming.Table.DynamicEntity} WHERE {where}";

        // Rows are fetched once, before any update, so the loop works on a fixed list even if the
        // updates change what the filter would match.
        var filteredEntities = DbContext.DynamicEntities.FromSqlRaw(rawSql);

        List<Bpm.Resource.DynamicEntity> items = filteredEntities.ToList();

        foreach (var iteratedEntity in items)
        {
          // Each row's current document is passed in, so the new document is computed per row
          // rather than once for all rows.
          var updatedJson = JsonCrudParser.JsonbUpdating(args.Service.SetValues, iteratedEntity.Document, args.ConditionKeyPairValue, resourceDefinition.JsonDefinition, _logger);
          // A missing user defaults to 1, and the default is written back into args.
          args.UserId ??= 1;

          var tenantFilter = String.Empty;
          var whereTenantFilter = "\"TenantId\" is null AND ";
          if (args.TenantId.HasValue)
          {
            whereTenantFilter = $"{RawSqlNaming.Property.TenantId}={args.TenantId} AND ";
          }
          // Besides the Id, the WHERE repeats the tenant test, so a row is changed only under the
          // same tenant it was read for.
          var updateSql = $@"
                    UPDATE {RawSqlNaming.Table.DynamicEntity}
                    SET {RawSqlNaming.Property.LastModificationTime} = '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                        {RawSqlNaming.Property.LastModifierUserId} = {args.UserId},
                        {RawSqlNaming.Property.Document} = @document
                    WHERE {whereTenantFilter} {tenantFilter} {RawSqlNaming.Property.Id} = {iteratedEntity.Id}";
          var documentParam = new NpgsqlParameter()
          {
            ParameterName = "document",
            NpgsqlDbType = NpgsqlDbType.Jsonb,
            Value = updatedJson
          };
          using var updateCommand = new NpgsqlCommand(updateSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction());
          updateCommand.Parameters.Add(documentParam);
          var affectedRows = updateCommand.ExecuteNonQuery();
          // checked makes an int overflow throw OverflowException instead of wrapping round.
          updatedRowCount = checked(updatedRowCount + affectedRows);
        }

        return updatedRowCount;
      });


    }
    /// <summary>
    /// Filter-based soft delete: selects rows the same way as UpdateEntities. Each selected row
    /// then gets IsDeleted = true, a DeletionTime and a DeleterUserId, and the sum of affected rows
    /// is returned.
    /// </summary>
    private int DeleteEntities(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        int updatedRowCount = 0;
        var existsArrayFilter = JsonCrudParser.ContainsArrayFilter(args.Service.Where);
        var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
        var where = $"{RawSqlNaming.Property.TenantId} = {args.TenantId}";
        if (!args.TenantId.HasValue)
        {
          where = $"{RawSqlNaming.Property.TenantId} IS NULL ";
        }

        where += $" AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";
        where += " AND (";

        var condition = JsonCrudParser.ConvertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue, _logger);
        where += condition;

        where += ")";

        var rawSql = $"SELECT * FROM {RawSqlNaming.Table.DynamicEntity} WHERE {where}";

        var filteredEntities = DbContext.DynamicEntities.FromSqlRaw(rawSql);

        List<Bpm.Resource.DynamicEntity> items = filteredEntities.ToList();

        foreach (var iteratedEntity in items)
        {
          args.UserId ??= 1;

          var tenantFilter = String.Empty;
          var whereTenantFilter = "\"TenantId\" is null AND ";
          if (args.TenantId.HasValue)
          {
            whereTenantFilter = $"{RawSqlNaming.Property.TenantId}={args.TenantId} AND ";
          }
          // Only the deletion columns change; the document is left as it is.
          var updateSql = $@"
                    UPDATE {RawSqlNaming.Table.DynamicEntity}
                    SET {RawSqlNaming.Property.DeletionTime} = '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                        {RawSqlNaming.Property.DeleterUserId} = {args.UserId},
                        {RawSqlNaming.Property.IsDeleted} = true
                    WHERE {whereTenantFilter} {tenantFilter} {RawSqlNaming.Property.Id} = {iteratedEntity.Id}";
          using var updateCommand = new NpgsqlCommand(updateSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction());
          var affectedRows = updateCommand.ExecuteNonQuery();
          updatedRowCount = checked(updatedRowCount + affectedRows);
        }

        return updatedRowCount;
      });


    }
    public void DeleteResourceOld(ManageResourceJobArgs args)
    {
      _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          var where = args.Service.Where?.Trim();
          var clearWhere = where?.Replace(" ", string.Empty);

          if (string.IsNullOrEmpty(clearWhere))
          {
            // A blank filter throws a plain Exception here rather than ArgumentNullException.
            throw new Exception("You must set where expression in delete resource.");
          }

          if (clearWhere.StartsWith("id=@"))
          {
            var fieldWillUpdated = clearWhere.Substring(4, clearWhere.Length - 4);
            // Every pair whose key equals the name is acted on. A value that does not parse leaves
            // id at 0, which is still passed to Delete.
            foreach (var item in args.ConditionKeyPairValue)
            {
              if (item.Key.Equals(fieldWillUpdated))
              {
                var idText = item.Value.ToString();
                idText = idText.Replace("\"", "");
                long.TryParse(idText, out long id);

                try
                {
                  _resourceManager.Delete(id);
                }
                catch (Exception)
                {
                  // Any failure from Delete is logged and swallowed, so the method carries on.
                  Logger.Error("Item not found when deleting item with id:" + id.ToString());
                }

              }
            }
          }
          else
          {
            var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
            // DELETE operation
            var tenantFilter = string.Empty;
            var tenantNullChecker = "\"TenantId\" is null AND ";
            if (args.TenantId.HasValue)
            {
              tenantNullChecker = $"{RawSqlNaming.Property.TenantId}={args.TenantId} AND ";
            }

            // The text assembled here is only the WHERE body: the tenant test, the definition test
            // and the parenthesised condition, all placed after WHERE in deleteSql.
            var rawSql = $@"
                              {tenantNullChecker}
                              {tenantFilter}
                            {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id} AND (";
            // The trimmed Where, still containing its inner spaces, is what gets translated here.
            var condition = JsonCrudParser.ConvertFilterExpression(where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue);

            rawSql += condition;

            rawSql += ")";

            args.UserId ??= 1;
            var deleteSql = $@"
                            UPDATE {RawSqlNaming.Table.DynamicEntity}
                            SET {RawSqlNaming.Property.DeletionTime} = '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                                {RawSqlNaming.Property.IsDeleted} = true,
                                {RawSqlNaming.Property.DeleterUserId} = {args.UserId}
                            WHERE {rawSql}";
            using var command = new NpgsqlCommand(deleteSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction());
            var affectedRows = command.ExecuteNonQuery();
          }

        }
      });
    }
    /// <summary>
    /// Builds one jsonb document from SetValues and the process values, inserts it and returns the
    /// new Id. With a Where expression the insert is guarded by NOT EXISTS over rows of the same
    /// tenant and definition. An existing match means nothing is inserted and the result is 0.
    /// </summary>
    private long? InsertSingleRecord(ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {

          var conditionKeyPairValue = args.ConditionKeyPairValue;
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey) ?? throw new ApplicationException("The resource you are trying to insert was not found. Please check the service task where you selected the resource.");
          var jsonToInsert = JsonCrudParser.JsonbInsertion(args.Service.SetValues, conditionKeyPairValue, resourceDefinition.JsonDefinition, _logger);

          long? userId = args.UserId;
          // A missing user is recorded as user 1; a missing tenant becomes the SQL literal null.
          userId ??= 1;
          string strTenantId = "null";
          if (args.TenantId.HasValue)
          {
            strTenantId = args.TenantId.Value.ToString();
          }
          // inserting new record in DynamicEntity
          string rawSql = string.Empty;
          if (!string.IsNullOrWhiteSpace(args.Service.Where))
          {
            var where = " WHERE NOT EXISTS ( SELECT 1 FROM " + RawSqlNaming.Table.DynamicEntity + $" WHERE ";
            where += $"{RawSqlNaming.Property.TenantId} IS NOT DISTINCT FROM {strTenantId} AND {RawSqlNaming.Property.DynamicEntityDefinitionId} = {resourceDefinition.Id}";
            where += " AND (";
            // Unlike InsertResources, the guard's condition is built from the process values
            // alone, not from a per-element value.
            var condition = JsonCrudParser.ConvertFilterExpression(args.Service.Where, resourceDefinition.JsonDefinition, args.ConditionKeyPairValue);
            where += condition;
            where += "))";
            rawSql = $@"
                            INSERT INTO {RawSqlNaming.Table.DynamicEntity} 
                            (
                                {RawSqlNaming.Property.DynamicEntityDefinitionId}, 
                                {RawSqlNaming.Property.Document}, 
                                {RawSqlNaming.Property.CreationTime},
                                {RawSqlNaming.Property.IsDeleted},
                                {RawSqlNaming.Property.CreatorUserId},
                                {RawSqlNaming.Property.TenantId},
                                {RawSqlNaming.Property.IsCommon}
                            )
                            SELECT 
                                {resourceDefinition.Id}, 
                                @document, 
                                '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}', 
                                false, 
                                {userId}, 
                                {strTenantId},
                                {resourceDefinition.IsCommon}
                            {where} 
                            RETURNING ""Id""";
          }
          else
          {
            rawSql = $@"
                            INSERT INTO {RawSqlNaming.Table.DynamicEntity} 
                            (
                                {RawSqlNaming.Property.DynamicEntityDefinitionId}, 
                                {RawSqlNaming.Property.Document}, 
                                {RawSqlNaming.Property.CreationTime},
                                {RawSqlNaming.Property.IsDeleted},
                                {RawSqlNaming.Property.CreatorUserId},
                                {RawSqlNaming.Property.TenantId},
                                {RawSqlNaming.Property.IsCommon}
                            )
                            VALUES 
                            (
                                {resourceDefinition.Id}, 
                                @document, 
                                '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}', 
                                false, 
                                {userId}, 
                                {strTenantId},
                                {resourceDefinition.IsCommon}
                            )
                            RETURNING ""Id""";

          }
          // Logs the full statement text; the document travels as a parameter and does not appear
          // in the log.
          _logger.Info("inseting rawSql:" + rawSql);
          var documentParam = new NpgsqlParameter()
          {
            ParameterName = "document",
            NpgsqlDbType = NpgsqlDbType.Jsonb,
            Value = jsonToInsert
          };

          using (var command = new NpgsqlCommand(rawSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction()))
          {
            command.Parameters.Add(documentParam);
            var resultId = command.ExecuteScalar();
            // Flushes any changes tracked by the unit of work; the raw insert has already run in
            // its transaction.
            _unitOfWorkManager.Current.SaveChanges();
            // Null means RETURNING produced no row, which happens when the NOT EXISTS guard
            // skipped the insert.
            if (resultId == null)
            {
              return 0;
            }

            // Quotes are stripped before parsing; a result that is not numeric throws
            // InvalidOperationException.
            if (long.TryParse(resultId.ToString().Replace("\"", ""), out long newRowId))
            {
              return newRowId;
            }

            throw new InvalidOperationException($"Unable to parse the result '{resultId}' as a long for resource insertion.");

          }
        }
      });
    }
    /// <summary>
    /// Rebuilds one row's document from SetValues, writes it and returns the rows affected (0 or
    /// 1). The entity is first read under the tenant filter. If that finds nothing and the job has
    /// no tenant or tenant 1, it is read again with the MayHaveTenant filter disabled, and the
    /// definition is taken from the entity's own definition id rather than the job's key.
    /// </summary>
    private int UpdateResourceById(long id, ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
          var dynamicEntity = _resourceManager.Get(id);
          if (dynamicEntity == null && (!args.TenantId.HasValue || args.TenantId == 1))
          {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
              dynamicEntity = _resourceManager.GetById(id);
              resourceDefinition = _objectMapper.Map<ResourceDefinitionCacheItem>(_resourceDefinitionManager.GetById(dynamicEntity.DynamicEntityDefinitionId));
            }
          }

          // The new document starts from the row's current document.
          var updatedDocument = JsonCrudParser.JsonbUpdating(args.Service.SetValues, dynamicEntity.Document, args.ConditionKeyPairValue, resourceDefinition.JsonDefinition, _logger);

          var tenantFilter = string.Empty;
          var whereTenantFilter = string.Empty;
          // Without a tenant no tenant test is added, so the UPDATE matches on Id alone; with one,
          // TenantId must match as well.
          if (args.TenantId.HasValue)
          {
            whereTenantFilter = $"{RawSqlNaming.Property.TenantId}={args.TenantId} AND ";
          }

          args.UserId ??= 1;
          var updateSql = $@"
                        UPDATE {RawSqlNaming.Table.DynamicEntity}
                        SET {RawSqlNaming.Property.LastModificationTime} = '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                            {RawSqlNaming.Property.LastModifierUserId} = {args.UserId},
                            {RawSqlNaming.Property.Document} = @document
                        WHERE {whereTenantFilter} {tenantFilter} ""Id"" = {id}";
          var documentParam = new NpgsqlParameter()
          {
            ParameterName = "document",
            NpgsqlDbType = NpgsqlDbType.Jsonb,
            Value = updatedDocument
          };
          using var updateCommand = new NpgsqlCommand(updateSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction());
          updateCommand.Parameters.Add(documentParam);
          return updateCommand.ExecuteNonQuery();
        }
      });
    }
    /// <summary>
    /// Soft-deletes one row by Id and returns the rows affected (0 or 1), after the same
    /// tenant-scoped and then unfiltered lookup as UpdateResourceById.
    /// </summary>
    private int DeleteResourceById(long id, ManageResourceJobArgs args)
    {
      return _unitOfWorkManager.WithUnitOfWork(() =>
      {
        using (_unitOfWorkManager.Current.SetTenantId(args.TenantId))
        {
          var resourceDefinition = _resourceDefinitionManager.GetByKey(args.Service.ResourceKey);
          var dynamicEntity = _resourceManager.Get(id);
          if (dynamicEntity == null && (!args.TenantId.HasValue || args.TenantId == 1))
          {
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
              dynamicEntity = _resourceManager.GetById(id);
              resourceDefinition = _objectMapper.Map<ResourceDefinitionCacheItem>(_resourceDefinitionManager.GetById(dynamicEntity.DynamicEntityDefinitionId));
            }
          }

          var tenantFilter = string.Empty;
          // With no tenant the UPDATE matches on Id alone.
          var whereTenantFilter = string.Empty;
          if (args.TenantId.HasValue)
          {
            whereTenantFilter = $"{RawSqlNaming.Property.TenantId}={args.TenantId} AND ";
          }

          args.UserId ??= 1;
          var updateSql = $@"
                        UPDATE {RawSqlNaming.Table.DynamicEntity}
                        SET {RawSqlNaming.Property.DeletionTime} = '{Abp.Timing.Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz")}',
                            {RawSqlNaming.Property.DeleterUserId} = {args.UserId},
                            {RawSqlNaming.Property.IsDeleted} = true
                        WHERE {whereTenantFilter} {tenantFilter} ""Id"" = {id}";
          using var updateCommand = new NpgsqlCommand(updateSql, (NpgsqlConnection)DbContext.Database.GetDbConnection(), (NpgsqlTransaction)DbContext.Database.CurrentTransaction.GetDbTransaction());
          return updateCommand.ExecuteNonQuery();
        }
      });
    }
    private static string GetArrayName(string str)
    {
      var replacedText = str.Replace("\n", ",").Replace("\r", ",");
      var pairs = replacedText.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var pair in pairs)
      {
        if (pair.Contains("[]"))
        {
          var jsonPath = '@';
          var nameSeparator = '[';
          // With no @ in the entry IndexOf returns -1, so the name starts at index 0.
          var jsonPathIndex = pair.IndexOf(jsonPath) + 1;
          var nameSeparatorIndex = pair.IndexOf(nameSeparator);
          return pair.Substring(jsonPathIndex, nameSeparatorIndex - jsonPathIndex);
        }
      }

      return null;
    }
    #endregion
  }
}
