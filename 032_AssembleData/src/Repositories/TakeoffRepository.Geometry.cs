/*
 * Reads and maintains per-version flag columns in a SQL Server data table. The query methods
 * return category, source id and any layer, level and material columns that the version's column
 * catalog lists, for rows whose has-geometry flag is set, optionally narrowed to one property
 * value. The write path works in two steps inside one transaction on the given connection: it adds
 * a bit column named from a display name, registering it in the version's ColumnCatalog table when
 * the column is absent, and then sets it to 1 on matching rows. AddUpdateHasGeometry reads the
 * catalog to decide whether rows must also match on source document id before it delegates. Small
 * static helpers look up column metadata and sort properties into quantity and non-quantity.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using MicroOrm.Dapper.Repositories;
using System.Collections;
using System.ComponentModel;
using NHibernate.Hql.Ast.ANTLR;
using Microsoft.AspNetCore.Http;
using NewRelic.Api.Agent;
using Assemble.Common.Data.Core;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private static readonly int CommandTimeout = AssembleSqlConnection.LongRunningCommandTimeout;
        /// <summary>
        /// Column names treated as shared identity columns, which IsNonQuantityProperty excludes
        /// even when they are not quantities.
        /// </summary>
        private static string[] CommonPropertyColumnNames = new string[] { "SourceId", "IsType", "TypeId" };
        private static readonly string[] RequiredColumnsForInsertObject = new string[] { "SourceId", "SourceDocumentId" };

        #region Query results
        /// <summary>
        /// The property name is matched against catalog metadata; when nothing matches, no filter
        /// is added and every flagged row is returned rather than none.
        /// </summary>
        public IEnumerable<dynamic> GetGeometryInfo(ModelVersion version, Tuple<string, string> propNameValue = null)
        {
            var columnCatalog = GetColumnCatalog(version);
            var filterExpression = string.Empty;
            if (propNameValue != null)
            {
                // Each entry is tested on Display or PropertyName, ignoring case, and the first
                // matching entry supplies the column.
                var geometryProp = columnCatalog.Metadata.FirstOrDefault(m => m.Display.Equals(propNameValue.Item1, StringComparison.InvariantCultureIgnoreCase) || m.PropertyName.Equals(propNameValue.Item1, StringComparison.InvariantCultureIgnoreCase));
                if (geometryProp is not null)
                {
                    // A null or "(blank)" value becomes IS NULL, because an equality test against
                    // a NULL parameter never matches in SQL; for example ("Level", "(blank)")
                    // appends " and d.<Level's ColumnName> is NULL".
                    if (propNameValue.Item2 is null || propNameValue.Item2.Equals("(blank)", StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterExpression = $" and d." + geometryProp.ColumnName + " is NULL";
                    }
                    else
                    {
                        filterExpression = $" and d.{geometryProp.ColumnName} = @propertyValue ";
                    }
                }
            }
            // When the version has no SourceDocumentId column, a constant 0 keeps that member
            // present in every result row.
            var sourceDocumentIdSelect = columnCatalog.MetadataDictionary.ContainsKey("SourceDocumentId") ? ", d.SourceDocumentId" : ", 0 as SourceDocumentId" ;
            // Layer, Level and Material appear only when the catalog lists them, so callers must
            // not assume these members exist on the dynamic rows.
            var layerSelect = columnCatalog.MetadataDictionary.ContainsKey("Layer") ? ", d.Layer" : string.Empty;
            var levelSelect = columnCatalog.MetadataDictionary.ContainsKey("Level") ? ", d.Level" : string.Empty;
            var materialSelect = columnCatalog.MetadataDictionary.ContainsKey("Material") ? ", d.Material" : string.Empty;
            // Each version has its own schema; version 42 reads [ModelVersion42].Data. The inner
            // join drops rows whose CategoryId has no Category row.
            var sql = $"Select c.Name as Category, d.SourceId{sourceDocumentIdSelect}{layerSelect}{levelSelect}{materialSelect} from " +
                $"[ModelVersion{version.Id}].Data d  \n" +
                $@"
inner join  [dbo].Category as c on C.Id = d.CategoryId 

where d.AssembleHasGeometry = 1 {filterExpression}";

            // The value is always bound as @propertyValue, but the SQL only references it in the
            // equality branch.
            return Connection.Query(sql, new { propertyValue = propNameValue?.Item2 });
        }
        /// <summary>
        /// Async counterpart of GetGeometryInfo that builds the same SQL from the catalog loaded
        /// asynchronously.
        /// </summary>
        public async Task<IEnumerable<dynamic>> GetGeometryInfoAsync(ModelVersion version, Tuple<string, string> propNameValue = null)
        {
            var columnCatalog = await GetColumnCatalogAsync(version).ConfigureAwait(false);
            var filterExpression = string.Empty;
            if (propNameValue != null)
            {
                var geometryProp = columnCatalog.Metadata.FirstOrDefault(m => m.Display.Equals(propNameValue.Item1, StringComparison.InvariantCultureIgnoreCase) || m.PropertyName.Equals(propNameValue.Item1, StringComparison.InvariantCultureIgnoreCase));
                if (geometryProp is not null)
                {
                    if (propNameValue.Item2 is null || propNameValue.Item2.Equals("(blank)", StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterExpression = $" and d." + geometryProp.ColumnName + " is NULL";
                    }
                    else
                    {
                        filterExpression = $" and d.{geometryProp.ColumnName} = @propertyValue ";
                    }
                }
            }
            var sourceDocumentIdSelect = columnCatalog.MetadataDictionary.ContainsKey("SourceDocumentId") ? ", d.SourceDocumentId" : ", 0 as SourceDocumentId";
            var layerSelect = columnCatalog.MetadataDictionary.ContainsKey("Layer") ? ", d.Layer" : string.Empty;
            var levelSelect = columnCatalog.MetadataDictionary.ContainsKey("Level") ? ", d.Level" : string.Empty;
            var materialSelect = columnCatalog.MetadataDictionary.ContainsKey("Material") ? ", d.Material" : string.Empty;
            var sql = $"Select c.Name as Category, d.SourceId{sourceDocumentIdSelect}{layerSelect}{levelSelect}{materialSelect} from " +
                $"[ModelVersion{version.Id}].Data d  \n" +
                $@"
inner join  [dbo].Category as c on C.Id = d.CategoryId 

where d.AssembleHasGeometry = 1 {filterExpression}";

            return await Connection.QueryAsync(sql, new { propertyValue = propNameValue?.Item2 });
        }
        #endregion Query results

        #region Column Catalog 
        /// <summary>
        /// Sets the has-geometry flag on the data rows that match the given instances
        /// </summary>
        public void AddHasGeometryProperty(ModelVersion version, IEnumerable<Instance> instances, bool hasSourceDocumentId) => AddHasGeometryProperty(version, instances, hasSourceDocumentId, this.Connection.Underlying);
        /// <summary>
        /// "Has Geometry" becomes the column AssembleHasGeometry, the flag that GetGeometryInfo
        /// filters on. Instances are enumerated inside the action, so only after the schema step
        /// has run within the transaction.
        /// </summary>
        public static void AddHasGeometryProperty(ModelVersion version, IEnumerable<Instance> instances, bool hasSourceDocumentId, SqlConnection connection)
        {
            var updateColumnName = "Has Geometry";
            var columnName = "Assemble" + updateColumnName.Replace(" ", "");
            var versionId = version.Id;
            var updateAction = new Action<SqlCommand>(command =>
            {
                var sql = $"Update d Set d.[{columnName}] = 1 from  [ModelVersion{versionId}].Data d " +
                    $"\ninner join @instances i on d.SourceId = i.SourceId";
                // When true, a row matches only if both SourceId and SourceDocumentId agree;
                // otherwise any document's row with the same SourceId is flagged.
                if (hasSourceDocumentId)
                {
                    sql += $"\nand i.SourceDocumentId = d.SourceDocumentId";
                }
                command.CommandText = sql;
                // Both columns are filled for every instance, even when the join ignores
                // SourceDocumentId, so the table keeps one shape for the dbo.Instances type.
                DataTable instanceDt = new DataTable();
                instanceDt.Columns.Add("SourceId", typeof(Int64));
                instanceDt.Columns.Add("SourceDocumentId", typeof(Int64));
                foreach(var instance in instances)
                {
                    instanceDt.Rows.Add(instance.SourceId, instance.SourceDocumentId);
                }
                // SqlClient sends a DataTable as a table-valued parameter only when the parameter
                // is Structured and names the server table type.
                var p = command.Parameters.AddWithValue("@instances", instanceDt);
                p.SqlDbType = SqlDbType.Structured;
                p.TypeName = "dbo.Instances";

                command.ExecuteNonQuery();
            });
            AddBitProperty(version, hasSourceDocumentId, updateColumnName, connection, updateAction);
        }

        /// <summary>
        /// Sets AssembleHasChildren to 1 on each row whose SourceId appears as another row's
        /// HostSourceId in the same version table. Rows with no children keep whatever value they
        /// had; a newly added column leaves them NULL, not 0.
        /// </summary>
        public static void AddHasChildrenProperty(ModelVersion version, bool hasSourceDocumentId, SqlConnection connection)
        {
            var updateColumnName = "Has Children";
            var columnName = "Assemble" + updateColumnName.Replace(" ", "");
            var versionId = version.Id;
            var updateSql = $"\nUpdate d Set d.[{columnName}] = 1 from  [ModelVersion{versionId}].Data d " +
                $"\ninner join  [ModelVersion{versionId}].Data c on c.HostSourceId = d.SourceId";
            if (hasSourceDocumentId)
            {
                updateSql += $"\nand c.SourceDocumentId = d.SourceDocumentId";
            }
            var updateAction = new Action<SqlCommand>(command =>
            {
                command.CommandText = updateSql;

                command.ExecuteNonQuery();
            });
            AddBitProperty(version, hasSourceDocumentId, updateColumnName, connection, updateAction);
        }
        /// <summary>
        /// Runs the schema step, then the caller's update, on one command and transaction, and
        /// commits only if both succeed; an exception leaves the using block before Commit, so
        /// disposing the transaction rolls both back. COL_LENGTH is NULL only when the column is
        /// missing, so the catalog insert and ALTER run together once and are skipped on later
        /// calls. For "Has Children" the column is AssembleHasChildren, with display and property
        /// name "Has Children" in group "Identity Data"; existing rows start NULL.
        /// </summary>
        public static void AddBitProperty(ModelVersion version, bool hasSourceDocumentId, string propertyName, SqlConnection connection, Action<SqlCommand> updateAction)
        {
            var dataType = "bit";
            var columnName = "Assemble" + propertyName.Replace(" ", "");
            var sourceGroup = "Identity Data";
            var versionId = version.Id;

            var schemaSql = $"IF COL_LENGTH('ModelVersion{versionId}.Data','{columnName}') IS NULL" +
                $"\nBEGIN" +
                $"\n\tINSERT INTO [ModelVersion{versionId}].ColumnCatalog (ColumnName, TableName, DataType, Display, IsAssemble, PropertyName, SourceParameterGroup)\nVALUES ('{columnName}', 'Data', '{dataType}', '{propertyName}', 1,'{propertyName}','{sourceGroup}')" +
                $"\n\tALTER TABLE [ModelVersion{versionId}].Data ADD [{columnName}] {dataType} sparse null" +
                $"\nEND";
            // BeginTransaction requires the connection to be open already.
            using (var tran = connection.BeginTransaction())
            {
                var command = connection.CreateCommand();
                command.Transaction = tran;

                // Check catalog and alter table as necessary
                command.CommandText = schemaSql;
                command.ExecuteNonQuery();

                // The action reuses the same command, replacing its text and adding any parameters
                // it needs, so it runs inside the same transaction.
                updateAction(command);

                tran.Commit();
            }
        }

        /// <summary>
        /// Source document ids take part in matching only when the model is merged and the catalog
        /// also has a SourceDocumentId column; ToList enumerates the instances once before the
        /// write.
        /// </summary>
        public void AddUpdateHasGeometry(ModelVersion version, IEnumerable<Instance> instances)
        {
            var columnCatalog = GetColumnCatalog(version);
            var hasSourceDocumentId = columnCatalog.IsMergedModel && columnCatalog.MetadataDictionary.ContainsKey("SourceDocumentId");
            AddHasGeometryProperty(version, instances.ToList(), hasSourceDocumentId);
        }

        /// <summary>
        /// Only the catalog load is asynchronous; the schema change and update then run
        /// synchronously on the underlying connection.
        /// </summary>
        public async Task AddUpdateHasGeometryAsync(ModelVersion version, IEnumerable<Instance> instances)
        {
            var columnCatalog = await GetColumnCatalogAsync(version);
            var hasSourceDocumentId = columnCatalog.IsMergedModel && columnCatalog.MetadataDictionary.ContainsKey("SourceDocumentId");
            AddHasGeometryProperty(version, instances.ToList(), hasSourceDocumentId);
        }
        /// <summary>
        /// True when the name is a key of the version's catalog metadata dictionary.
        /// </summary>
        public bool HasProperty(ModelVersion version, string propertyName)
        {
            var cc = GetColumnCatalog(version);
            return cc.MetadataDictionary.ContainsKey(propertyName);
        }
        #endregion Column Catalog

        /// <summary>
        /// Throws ArgumentException carrying paramName, so the caller sees which argument held the
        /// unknown column name.
        /// </summary>
        internal static LightweightPropertyMetadata GetColumnMetadata(Dictionary<string, LightweightPropertyMetadata> map, string name, string paramName)
        {
            if (!map.TryGetValue(name, out var metadata))
            {
                throw new ArgumentException("Column " + name + " was not found.", paramName);
            }
            return metadata;
        }

        /// <summary>
        /// A property is non-quantity when it is not flagged as a quantity and its column is not
        /// SourceId, IsType or TypeId; a Layer column would qualify, while TypeId would not.
        /// </summary>
        internal static bool IsNonQuantityProperty(LightweightPropertyMetadata p)
        {
            return !p.IsQuantity && Array.IndexOf(CommonPropertyColumnNames, p.ColumnName) < 0;
        }

        /// <summary>
        /// This is not the complement of IsNonQuantityProperty: a common identity column with
        /// IsQuantity false satisfies neither predicate.
        /// </summary>
        internal static bool IsQuantityProperty(LightweightPropertyMetadata p)
        {
            return p.IsQuantity;
        }
    }
}
