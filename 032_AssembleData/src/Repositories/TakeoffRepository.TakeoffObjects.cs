using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;
using Microsoft.Extensions.Logging;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        /// <summary>
        /// Retrieves the appropriate takeoff based on the associated <see cref="Query"/> object.
        /// </summary>
        /// <param name="query">Query defining the takeoff</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against</param>
        /// <param name="useScopedMetadata">Flag indicator to enforce getting the metadata first in its own query.  Should be false when called from GetComplete</param>
        /// <returns>Takeoff object</returns>
        public ITakeoff GetTakeoffObject(Query query, ModelVersion modelVersion, bool useScopedMetadata = true)
        {
            // Only modelVersion is checked here, and every branch below reads query.QueryType.
            if (modelVersion == null) throw new ArgumentNullException("modelVersion");

            TakeoffBase takeoff = null;

            if (query.QueryType == QueryType.Item)
            {
                takeoff = GetTakeoffItem(query, modelVersion, useScopedMetadata);
            }
            else if (query.QueryType == QueryType.Instances)
            {
                takeoff = GetTakeoffInstance(query, modelVersion, useScopedMetadata);
            }
            else
            {
                // Any type other than Item or Instances, including Amounts and Quantities, is read
                // as a group.
                takeoff = GetTakeoffGroup(query, modelVersion, useScopedMetadata);
            }


            return takeoff;
        }

        /// <summary>
        /// Retrieves the appropriate takeoff based on the associated <see cref="EditQuery"/> object.
        /// </summary>
        /// <param name="query"><see cref="EditQuery"/> object defining the takeoff</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against</param>
        /// <param name="useScopedMetadata">Flag indicator to enforce getting the metadata first in its own query.  Should be false when called from GetComplete</param>
        /// <returns>Takeoff object</returns>
        public ITakeoff GetTakeoffObject(EditQuery query, ModelVersion modelVersion, bool useScopedMetadata = true)
        {
            // The clone receives the cached scoped metadata and the temporary QueryType swap, so
            // the caller's EditQuery is not changed while the catalog is built.
            Query newQuery = (Query)query.Clone();
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(newQuery, modelVersion, useScopedMetadata);
            var quantityMetadata = columnCatalog.QuantityMetadata;

            string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            {
                cmd.CommandTimeout = CommandTimeout;
                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first object the reader yields is returned; with no rows the result
                    // is null.
                    return AssembleObjectReader.Read(reader, quantityMetadata).FirstOrDefault();
                }
            }
        }

        public IEnumerable<PropertyMetadata> GetScopedMetadata(Query query, ModelVersion modelVersion)
        {


            // The metadata list is stored on the query itself, so any later call with the same
            // query object returns that list without going back to the database.
            if(query.ScopedMetadata != null)
            {
                return query.ScopedMetadata;
            }

            var query_type = query.QueryType;

            // The caller's QueryType is swapped for a scoped-metadata variant so the visitor
            // writes a metadata query, and it is put back once the metadata is read. Amounts and
            // Quantities map to the instance variant, IsElectrical and IsMechanicalHvac to the
            // type variant, and everything else to the item variant.
            query.QueryType = QueryType.ItemScopedMetadata;
            if (query_type == QueryType.Amounts || query_type == QueryType.Quantities)
                query.QueryType = QueryType.InstancesScopedMetadata;
            else if(query_type == QueryType.IsElectrical || query_type == QueryType.IsMechanicalHvac)
                query.QueryType = QueryType.IsTypeScopedMetadata;



            var returnList = GetPropertyMetadata(modelVersion, query).ToList();

            query.QueryType = query_type;
            // This stores the list for the shortcut at the top, so GetColumnCatalog and later
            // takeoff reads on this query reuse one metadata fetch.
            query.ScopedMetadata = returnList;
            return returnList;
        }

        protected virtual TakeoffItem GetTakeoffItem(Query query, ModelVersion modelVersion, bool useScopedMetadata = true)
        {
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(query, modelVersion, useScopedMetadata);

            var quantityMetadata = columnCatalog.QuantityMetadata;

            string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            using (SqlDataReader sqlReader = cmd.ExecuteReader())
                return TakeoffItemReader.Read(sqlReader, quantityMetadata).FirstOrDefault();
        }

        protected virtual TakeoffGroup GetTakeoffGroup(Query query, ModelVersion modelVersion, bool useScopedMetadata = true)
        {
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(query, modelVersion, useScopedMetadata);

            var quantityMetadata = columnCatalog.QuantityMetadata;

            string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            using (SqlDataReader sqlReader = cmd.ExecuteReader())
                return TakeoffGroupReader.Read(sqlReader, quantityMetadata).FirstOrDefault();
        }

        protected IModelVersionColumnCatalog GetColumnCatalog(Query query, ModelVersion modelVersion, bool useScopedMetadata)
        {
            IModelVersionColumnCatalog columnCatalog;

            if (useScopedMetadata)
            {
                IEnumerable<PropertyMetadata> scopedMetadata = GetScopedMetadata(query, modelVersion);
                // The scoped catalog gets a full, unscoped catalog for the same version as its
                // second argument.
                columnCatalog = new ModelVersionColumnCatalog(Connection, modelVersion, scopedMetadata, new ModelVersionColumnCatalog(Connection, modelVersion), _cacheService);
            }
            else
            {
                // Without scoped metadata, the catalog covers the whole model version.
                columnCatalog = GetColumnCatalog(modelVersion);
            }

            return columnCatalog;
        }

        protected virtual TakeoffInstance GetTakeoffInstance(Query query, ModelVersion modelVersion, bool useScopedMetadata)
        {
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(query, modelVersion, useScopedMetadata);

            var quantityMetadata = columnCatalog.QuantityMetadata;

            string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            {
                // Instance reads set the command timeout. Item and group reads keep the command's
                // default.
                cmd.CommandTimeout = CommandTimeout;
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    return TakeoffInstanceReader.Read(sqlReader, quantityMetadata, modelVersion).FirstOrDefault();
            }
        }

        /// <summary>
        /// Determines if type qty is split across multiple levels.
        /// </summary>
        /// <param name="query">Query object.</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against.</param>
        /// <returns>True if split; false otherwise.</returns>
        public bool IsTypeSplit(Query query, ModelVersion modelVersion)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (modelVersion == null) throw new ArgumentNullException("modelVersion");

            bool retVal;

            // lets not hurt the original query object
            QueryType orgQType = query.QueryType;
            // The query is switched to SplitTypeId only to write the count query. The caller's
            // type is restored before returning.
            query.QueryType = QueryType.SplitTypeId;

            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);

            string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            {
                cmd.CommandTimeout = CommandTimeout;
                // The scalar is cast straight to int, so the generated query must return a
                // non-null int count. Any count above zero means the type is split.
                retVal = (int)cmd.ExecuteScalar() > 0;
            }

            query.QueryType = orgQType;
            return retVal;
        }

        /// <summary>
        /// Gets the categories for the given query.
        /// </summary>
        /// <param name="query">Query object.</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against.</param>
        /// <returns>Returns the included categories</returns>
        public IEnumerable<string> GetIncludedCategories(Query query, ModelVersion modelVersion)
        {
            // get CategoryName via TakeoffItem
            if (query.QueryType == QueryType.Item)
            {
                IEnumerable<string> includedAddColumns = query.AdditionalColumns;

                // Only CategoryName is requested for the item read. The caller's additional
                // columns are put back right after.
                query.AdditionalColumns = new[] { "CategoryName" };

                // This uses the default scoped-metadata path, so it also caches ScopedMetadata on
                // the caller's query.
                TakeoffItem takeoff = GetTakeoffItem(query, modelVersion);

                query.AdditionalColumns = includedAddColumns;

                // An item query yields at most one category, taken from the first takeoff
                // row.
                return takeoff == null ? new string[0] : new[] { (string)takeoff["CategoryName"].Value };
            }
            // get CategoryName via TakeoffObjects
            else
            {
                // reader
                List<string> categories = new List<string>();

                // lets not hurt the original query object
                QueryType orgQType = query.QueryType;
                // For non-item queries, the Categories variant returns one category name per row
                // in column 0, and reader.GetString throws on a null name.
                query.QueryType = QueryType.Categories;

                IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);

                string query_sql = SqlQueryVisitor.Write(query, columnCatalog);

                using (SqlCommand cmd = Connection.CreateCommand(query_sql))
                {
                    cmd.CommandTimeout = CommandTimeout;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            categories.Add(reader.GetString(0));
                        }
                    }
                }

                // The original QueryType is restored before the list is returned.
                query.QueryType = orgQType;
                return categories;
            }
        }

        /// <summary>
        /// Derives the AssemblyCode MutableTakeoffProperty for AssemblyDescription if 
        /// the AssemblyDRG has changed through an attempted edit update.
        /// </summary>
        /// <param name="propValue">DrawingSet MutableTakeoffValue for the Instance being updated.</param>
        /// <param name="columnCatalog">Column catalog for the given model version.</param>
        private void DeriveAssemblyCode(MutableTakeoffValue propValue, IModelVersionColumnCatalog columnCatalog)
        {
            // The description is derived only when the version's catalog has an
            // AssemblyDescription column. Otherwise the edit is left as it is.
            if (columnCatalog.Metadata.Any(p => p.PropertyName == "AssemblyDescription"))
            {
                string assemblyCode = (string)propValue.Value;

                // The lookup matches the code exactly. If nothing matches, the description becomes
                // an empty string instead of keeping its old value.
                AssemblyCode result = _assemblyCodeRepository.FindAll(x => x.Code == assemblyCode)
                                                             .OrderBy(x => x.Code)
                                                             .ToList()
                                                             .LastOrDefault();

                MutableTakeoffProperty assemblyCodeDescProp = new MutableTakeoffProperty
                {
                    Name = "AssemblyDescription",
                    DataType = "nvarchar(255)",
                    Context = EditContext.Instance.ToString()
                };

                var assemblyDescriptionValue = result != null ? result.Description : string.Empty;

                // SingleOrDefault throws if the related values already hold more than one
                // AssemblyDescription entry.
                var existingPropValue = propValue.RelatedTableValues.SingleOrDefault
                    (mutableTakeoffValue => mutableTakeoffValue.Name == "AssemblyDescription");

                // An existing related value is overwritten in place, so repeated derivation never
                // adds a duplicate.
                if (existingPropValue != null)
                {
                    existingPropValue.Value = assemblyDescriptionValue;
                }
                else
                {
                    propValue.RelatedTableValues.Add(new MutableTakeoffValue(assemblyCodeDescProp)
                    {
                        Value = assemblyDescriptionValue
                    });
                }
            }
        }

        /// <summary>
        /// Derives paired MutableTakeoffValues for the Instance being updated.
        /// </summary>
        /// <param name="values">DrawingSet MutableTakeoffValues for the Instance being updated.</param>
        /// <param name="columnCatalog">Column catalog for the given model version.</param>
        private void DerivePairedValues(IEnumerable<MutableTakeoffValue> values, IModelVersionColumnCatalog columnCatalog)
        {
            foreach (var update in values)
            {
                // A derivation edits the update it is given in place, for example by adding
                // RelatedTableValues. So it must run before the SQL is written from
                // updatesToProcess. Names with no mapping pass through unchanged.
                if (_derivablePropertyMappings.ContainsKey(update.Name))
                {
                    var derivation = _derivablePropertyMappings[update.Name];

                    derivation(update, columnCatalog);
                }
            }

        }

        /// <summary>
        /// Updates the specified takeoff objects with the given value.
        /// </summary>
        /// <param name="query">Defines the takeoff to be updated</param>
        /// <param name="modelVersion">Version in which to perform the updates</param>
        /// <param name="updates">Updates to things</param>
        /// <returns>List of effected instance ids</returns>
        public List<long> UpdateTakeoffObjects(EditQuery query, ModelVersion modelVersion, IEnumerable<MutableTakeoffValue> updates)
        {
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);
            List<MutableTakeoffValue> updatesToProcess;

            // AssembleTotalCost is never written by an edit; it is dropped before derivation and
            // SQL generation.
            updatesToProcess = updates.Where(update => update.Name != "AssembleTotalCost")
                                      .ToList();

            // This runs on the filtered copy, so values derived here appear in the generated
            // UPDATE.
            DerivePairedValues(updatesToProcess, columnCatalog);

            // This overwrites the caller's QueryType and does not restore it.
            query.QueryType = QueryType.EditUpdate;

            string sql = SqlQueryVisitor.Write(query, updatesToProcess, columnCatalog);

            DynamicParameters parameters = new DynamicParameters();
            // The instance list is sent as a table-valued parameter of SQL type dbo.Instances,
            // under the name the query supplies. That type must exist in the database.
            parameters.Add(query.SourceIdTableParameter, query.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));

            try
            {
                return Connection.Query<long>(sql, parameters, commandTimeout: CommandTimeout)
                                 .ToList();
            }
            catch (Exception ex)
            {
                string msg = "SQL exception encountered.  SQL query: " + sql;
                Logger.LogError(ex.ToString());
                Logger.LogError(msg);
                // The exception is rethrown wrapped with the full SQL text, after the inner
                // exception and the SQL are logged separately.
                throw new Exception(msg, ex);
            }
        }

        public async Task<List<long>> UpdateTakeoffObjectsAsync(EditQuery query, ModelVersion modelVersion, IEnumerable<MutableTakeoffValue> updates, CancellationToken cancellationToken = default)
        {
            IModelVersionColumnCatalog columnCatalog = await GetColumnCatalogAsync(modelVersion, true, cancellationToken).ConfigureAwait(false);
            List<MutableTakeoffValue> updatesToProcess;

            // AssembleTotalCost is dropped here too, matching the synchronous path.
            updatesToProcess = updates.Where(update => update.Name != "AssembleTotalCost")
                                      .ToList();

            DerivePairedValues(updatesToProcess, columnCatalog);

            query.QueryType = QueryType.EditUpdate;

            string sql = SqlQueryVisitor.Write(query, updatesToProcess, columnCatalog);

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add(query.SourceIdTableParameter, query.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));

            try
            {
                // NoCache keeps Dapper from caching per-command state for SQL text that is built
                // anew for each edit.
                var result = await Connection.QueryAsync<long>(new CommandDefinition(sql, parameters, commandTimeout: CommandTimeout, flags: CommandFlags.NoCache, cancellationToken: cancellationToken)).ConfigureAwait(false);
                return result.ToList();
            }
            catch (Exception ex)
            {
                string msg = "SQL exception encountered.  SQL query: " + sql;
                Logger.LogError(ex.ToString());
                Logger.LogError(msg);
                throw new Exception(msg, ex);
            }


        }

        /// <summary>
        /// Gets the SQL for obtaining effected instance ids.
        /// </summary>
        /// <param name="query">If a PK count is parsed from this call it's bigint equivalent is returned as teh
        /// Pk column name.</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against.</param>
        /// <returns>The appropriate SQL for obtaining effected instance ids.</returns>
        public string GetEffectedInstanceIdSql(EditQuery query, ModelVersion modelVersion)
        {
            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);

            // where clause
            string whereClause = SqlQueryVisitor.GetWhereClauseForEdit(query, columnCatalog);

            // Merged versions select PKs, and others select SourceIds. Format slot 0 is the
            // schema, slot 1 the edit where clause, and slot 2 the assembly-code pivot join.
            return string.Format(modelVersion.IsMerged ? SelectPksSql : SelectSourceIdsSql,
                                 modelVersion.SchemaName, whereClause, GetAssemblyCodePivotJoinSql(query, modelVersion));
        }

        /// <summary>
        /// Gets the list of effected instance ids.
        /// Why return a list of long, when the column catalog is aware of the pk and category column names?
        /// Because not all versions of ADR have proper model version column catalogs configured, including the
        /// sourceid category column.  This means once we figure out how we easily can determine which column
        /// catalog is associated with a given edit query, we should change this to a true generic redo for all
        /// model versions
        /// </summary>
        /// <param name="query">Instance ids.</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against.</param>
        /// <returns>List of instance ids.</returns>
        public List<long> GetEffectedInstanceIds(EditQuery query, ModelVersion modelVersion)
        {
            // The returned SQL reads the instance table parameter, so the same parameter must be
            // added here.
            string sql = GetEffectedInstanceIdSql(query, modelVersion);

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add(query.SourceIdTableParameter, query.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));

            try
            {
                return Connection.Query<long>(sql, parameters, commandTimeout: CommandTimeout)
                                 .ToList();
            }
            catch (Exception ex)
            {
                string msg = "SQL exception encountered.  SQL query: " + sql;
                Logger.LogError(ex.ToString());
                Logger.LogError(msg);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Gets the single color override for the given modelVersion if the color overrides for the query
        /// return the same color.  If color overrides return more than one color then MultipleValuesSignifierValue
        /// is returned.  If no color overrides are found null is returned.
        /// </summary>
        /// <param name="query">EditQuery object.</param>
        /// <param name="modelVersion">Model version for which to perform the takeoff against.</param>
        /// <returns>Comma delimited RGBA color for shared color overrides.  Null if no overrides are present.
        /// Multiple values signifier if more than one color is present.</returns>
        public string GetColorOverrideForEdit(EditQuery query, ModelVersion modelVersion)
        {
            bool isMerged = modelVersion.IsMerged;

            IModelVersionColumnCatalog columnCatalog = GetColumnCatalog(modelVersion);

            // where clause
            string whereClause = SqlQueryVisitor.GetWhereClauseForEdit(query, columnCatalog);

            // A right outer join keeps every selected instance, so an instance with no colour row
            // gives a row of four nulls. Distinct then collapses equal colours. For example, two
            // instances overridden to 255,0,0,255 plus one with no override give two rows, which
            // returns MultipleValuesSignifierValue. If no instance has an override, the result is
            // a single all-null row, which returns null.
            string sql = string.Format(@"
            select distinct Red, Green, Blue, Alpha from 
            [{0}].InstanceColors i right outer join  
            ( 
                {1}
            ) d on i.{2} = d.{3}",
            modelVersion.SchemaName,
            string.Format(isMerged ? SelectPksSql : SelectSourceIdsSql,
                            modelVersion.SchemaName, whereClause, GetAssemblyCodePivotJoinSql(query, modelVersion)),
            isMerged ? modelVersion.UniqueIdProvider.InstanceColorsForeignKey : "SourceId",
            isMerged ? "PK" : "SourceId");

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add(query.SourceIdTableParameter, query.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));

            try
            {
                List<Tuple<byte?, byte?, byte?, byte?>> colors = Connection.Query<Tuple<byte?, byte?, byte?, byte?>>(sql, parameters, commandTimeout: CommandTimeout)
                                                            .ToList();

                if (colors.Count == 1)
                {
                    var color = colors.First();

                    // A single row counts as an override only if at least one channel is set,
                    // because the all-null row from the outer join means no colour.
                    if (color.Item1 != null || color.Item2 != null || color.Item3 != null || color.Item4 != null)
                    {
                        // This produces "255,0,0,255", for example. A null channel beside set ones
                        // becomes an empty field, such as "255,,0,255".
                        return string.Format("{0},{1},{2},{3}", color.Item1, color.Item2, color.Item3, color.Item4);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (colors.Count > 1)
                {
                    return MultipleValuesSignifierValue;
                }

                // No rows at all also means no override.
                return null;

            }
            catch (Exception ex)
            {
                string msg = "SQL exception encountered.  SQL query: " + sql;
                Logger.LogError(ex.ToString());
                Logger.LogError(msg);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Takes two versions of the same model and compares their instances by their unique instance 
        /// identifier and aligns the assemble properties between the two model versions.
        /// </summary>
        /// <param name="fromVersion">Model version to take assemble properties from.</param>
        /// <param name="toVersion">Model version to align assemble properties to.</param>
        public void AlignAssemblePropertyValues(ModelVersion fromVersion, ModelVersion toVersion)
        {            
            // Both versions must pass CheckColumnCatalog before their ColumnCatalog is used to
            // build the comparison SQL.
            CheckColumnCatalog(fromVersion);
            IModelVersionColumnCatalog fromColumnCatalog = fromVersion.ColumnCatalog;

            CheckColumnCatalog(toVersion);
            IModelVersionColumnCatalog toColumnCatalog = toVersion.ColumnCatalog;

            Query query = new Query
            {
                IsComparison = true,
                QueryType = QueryType.VersionRevision,
                AssemblyCodeMaxLevel = AssemblyCodeDepth(fromVersion),
                AssemblyCodeProjectId = fromVersion.ProjectId,
                TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false)
            };

            // The comparison SQL is written from both catalogs, source first and target second.
            string query_sql = SqlQueryVisitor.Write(query, fromColumnCatalog, toColumnCatalog);

            using (SqlCommand cmd = Connection.CreateCommand(query_sql))
            {
                cmd.CommandTimeout = CommandTimeout;
                // The alignment is done entirely by the generated SQL; no rows are read back.
                cmd.ExecuteNonQuery();
            }
        }
    }
}
