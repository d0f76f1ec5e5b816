using Assemble.Domain.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities
{
    public class ColumnPersistenceBase
    {
        public List<ColumnPersistenceInfo> Columns;
        public ColumnPersistenceBase()
        {
            Columns = new List<ColumnPersistenceInfo>();
        }
    }
    public class MaximizeRowSize
    {
        public MaximizeRowSize(bool value)
        {
            Value = value;
        }
        public Boolean Value { get; set; }
    }
    /// <summary>
    /// Container for column names to persist.  Supports grouping from prior iterations
    /// </summary>
    public class ColumnPersistence : ColumnPersistenceBase
    {
        //Normal ctor
        public ColumnPersistence()
        {
            // Repeats the base constructor, which has already set an empty list.
            Columns = new List<ColumnPersistenceInfo>();
        }

        public ColumnPersistence(List<ColumnPersistenceInfo> columns)
        {
            // Keeps the passed list by reference, so later changes to it show here.
            this.Columns = columns;
        }

        public ColumnPersistence(ColumnPersistenceBase columnPersistenceBase)
        {
            this.Columns = columnPersistenceBase.Columns;
        }

        /// <summary>
        /// Creates new ColumnPersistence by grouping prior ColumnPersistence instances into single instance
        /// Allows your to group dependent column metadata by underlying usage
        /// </summary>
        /// <example>
        /// 
        /// var segregationColumnsToKeep = GetSegregationColumns(newModel);
        /// var wasteColumnsToKeep = GetWasteColumns(newModel);
        /// var adjustedSegregationColumns = GetAdjustedColumns(oldModel);
        /// 
        /// var combinedPersistenceList = new ColumnPersistence(segregationColumnsToKeep, wasteColumnsToKeep, adjustedSegregationColumns);
        /// </example>
        public ColumnPersistence(params ColumnPersistence[] persistenceList)
        {
            // If any input is marked single-list, the combined set is too, so the all-or-nothing
            // rule survives grouping.
            if (persistenceList.Any(x => x.ProcessPropertiesAsSingleList == true))
                ProcessPropertiesAsSingleList = true;

            // Concatenates in argument order without removing duplicate column names.
            this.Columns = persistenceList.SelectMany(x => x.Columns).ToList();
        }

        // This List of modelVersion.Properties should be processed as a single list (the entire list will be deleted or persisted together).
        // This is used when publishing a new model version or updating an existing model version
        //    New ModelVersions: Either ALL Properties Metadata should be kept, or everything should be deleted
        //         - Otherwise, we will not have complete coverage of the new model version
        //    Existing Model Versions: We really don't know the manner in which meta data was persisted - and we do not want to 
        //        run a heuristic that wipes out any/all properties metadata based on what we think might be a hodgepodge of persisted properties
        public bool ProcessPropertiesAsSingleList { get; set; }

        [JsonIgnore]
        public List<ColumnPersistenceInfo> UnitColumns
        {
            get
            {
                // Excluded columns are left out even when they carry a unit.
                return Columns.Where(x => x.UnitId.HasValue && !x.IsExcluded).ToList();
            }
        }

        [JsonIgnore]
        public List<ColumnPersistenceInfo> ExcludedColumns
        {
            get { return this.Columns.Where(x => x.IsExcluded).ToList(); }
        }

        [JsonIgnore]
        public List<ColumnPersistenceInfo> ColumnNameOverrides
        {
            get
            {
                return Columns
                    .Where(x => x.IsColumnNameOverride)
                    .ToList();
            }
        }
    }

    public class ColumnPersistenceInfo
    {
        public string ColumnName { get; set; }
        public int? UnitId { get; set; }
        public bool IsExcluded { get; set; }
        public ColumnOverride ColumnNameOverride { get; set; }

        /// <summary>
        /// True whenever an override object is set, whatever its contents.
        /// </summary>
        public bool IsColumnNameOverride { get => ColumnNameOverride != null; }
    }

    public class ColumnOverride
    {
        [JsonRequired]
        public String PropertyName { get; set; }
        [JsonRequired]
        public String DataType { get; set; }

        public bool IsCustom { get; set; }
        public bool IsAssemble { get; set; }
        public bool IsQuantity { get; set; }

        /// <summary>
        /// All four fields must agree; the SQL type is normalised first.
        /// </summary>
        public bool IsMatch(string sqlDataType, bool isCustom, bool isAssemble, bool isQuantity)
        {
            var dataType = GetDataTypeFromSqlDataType(sqlDataType, isQuantity);
            if (DataType == dataType && IsCustom == isCustom && IsAssemble == isAssemble && IsQuantity == isQuantity)
            {
                return true;
            }

            return false;
        }

        private String GetDataTypeFromSqlDataType(string sqlDataType, bool isQuantity)
        {
            if (isQuantity)
            {
                return "quantity";
            }

            // Any varchar type, nvarchar included, maps to "string"; other types pass through
            // unchanged and are compared case-sensitively.
            return sqlDataType.ToLowerInvariant().Contains("varchar") ? "string" : sqlDataType;
        }
    }
}
