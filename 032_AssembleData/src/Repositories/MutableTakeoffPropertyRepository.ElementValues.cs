/*
 * Collects the element values stored for one model version into a map from each column name to the
 * names found under it, read through Dapper on the repository's connection. The query text comes
 * from a template formatted with a name built from the version id, and each returned row adds its
 * Name to the list for its ColumnName. The file also declares private row shapes and a helper that
 * turns a project Assemble property into a per-version row.
 */
using Assemble.Common.Data.Core;
using Dapper;
using Assemble.Common.Dto;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Public;
using Assemble.Public.Logging;
using MicroOrm.Dapper.Repositories;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// One property column tied to a model version, with flags for numeric or date values and
        /// the source the property came from.
        /// </summary>
        private class PropertyVersionRow
        {
            public string ColumnName { get; set; }
            public int ModelVersionId { get; set; }

            public bool IsNumeric { get; set; }
            public bool IsDate { get; set; }
            public PropertySource Source { get; set; }
        }

        /// <summary>
        /// A project Assemble property data object that also carries the model version id it
        /// belongs to.
        /// </summary>
        private class VersionProjectAssemblePropertyDataObject : ProjectAssemblePropertyDataObject
        {
            public int ModelVersionId { get; set; }
        }

        /// <summary>
        /// The row a project Assemble property adds to a version: numeric for the numeric and
        /// currency kinds, date for the date kind.
        /// </summary>
        private static PropertyVersionRow GetPropertyVersionRowFromAssembleProperty(ProjectAssemblePropertyDataObject property, int modelVersionId) =>
            string.IsNullOrEmpty(property?.ColumnName) ? null : new PropertyVersionRow
            {
                ColumnName = property.ColumnName,
                ModelVersionId = modelVersionId,
                IsNumeric = property.Type == "numeric" || property.Type == "currency",
                IsDate = property.Type == "date",
                Source = property.Source
            };

        private class ConfigFilter
        {
            public String Id { get; set; }
            public String Name { get; set; }
            public String DimensionDescription { get; set; }
            public String Type { get; set; }
        }

        public async Task<IDictionary<string, IList<string>>> GetElementValueDictionaryAsync(int modelVersionId)
        {
            var returnValue = new Dictionary<string, IList<string>>();

            // For version 42 the formatter receives "ModelVersion42", so each version is queried
            // under its own name.
            var sql = GetElementDictionarySql.Formatter("ModelVersion" + modelVersionId);

            var results = await Connection.QueryAsync(sql);

            foreach (var row in results)
            {
                // The first row seen for a column creates its list and later rows append to it, so
                // names keep query order and repeats are kept.
                if (!returnValue.ContainsKey((string)row.ColumnName))
                {
                    returnValue[(string)row.ColumnName] = new List<string>();
                }

                returnValue[(string)row.ColumnName].Add((string)row.Name);
            }

            // With no rows the result is an empty dictionary, not null.
            return returnValue;
        }
    }
}
