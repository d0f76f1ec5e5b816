/*
 * Builds a data table for a tree grid: six bookkeeping columns prefixed tree_ come first, then one
 * column per distinct property name from the supplied metadata. The column-list properties split
 * these columns into those outside a fixed persistent set, and those outside both the persistent
 * and the comparison sets. Each list is computed on first read and kept after that.
 */
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace FenleNo
{
    [Serializable]
    public sealed class TreeGridDataTable : DataTable
    {
        private List<string> _additionalColumnNames;
        private List<string> _additionalComparisonColumnNames;
        private List<DataColumn> _additionalComparisonColumns;
        private List<DataColumn> _additionalColumns;

        #region Constructor

        public TreeGridDataTable(IEnumerable<IPropertyMetadata> columns)
        {
            CreateColumns(columns);

            // Makes string comparisons done by the table, such as in Select, sorting and
            // filtering, case sensitive.
            CaseSensitive = true;
        }

        #endregion

        #region Columns

        public IEnumerable<string> AdditionalColumnNames
        {
            get
            {
                // Cached on first read from AdditionalColumns, so a column added to the table
                // later is not reflected here.
                return _additionalColumnNames ?? (_additionalColumnNames = AdditionalColumns.Select(x => x.ColumnName).ToList());
            }
        }

        public IEnumerable<string> AdditionalComparisonColumnNames
        {
            get
            {
                return _additionalComparisonColumnNames ?? (_additionalComparisonColumnNames = AdditionalComparisonColumns.Select(x => x.ColumnName).ToList());
            }
        }

        public IEnumerable<DataColumn> AdditionalComparisonColumns
        {
            get
            {
                return _additionalComparisonColumns ?? (_additionalComparisonColumns = GetAdditionalComparisonColumns());
            }
        }

        public IEnumerable<DataColumn> AdditionalColumns
        {
            get
            {
                return _additionalColumns ?? (_additionalColumns = GetAdditionalColumns());
            }
        }

        #endregion

        #region Methods

        private List<DataColumn> GetAdditionalColumns()
        {
            // Name matching against the persistent list and the tree_ prefix is case sensitive, so
            // a column differing only in case counts as additional.
            return Columns.Cast<DataColumn>()
                          .Where(x => !PersistentColumns.Contains(x.ColumnName) && 
                                      !x.ColumnName.StartsWith("tree_"))
                          .ToList();
        }

        private List<DataColumn> GetAdditionalComparisonColumns()
        {
            return Columns.Cast<DataColumn>()
                          .Where(x => !PersistentColumns.Contains(x.ColumnName) &&
                                      !ComparisonColumns.Contains(x.ColumnName) &&
                                      !x.ColumnName.StartsWith("tree_"))
                          .ToList();
        }

        /// <summary>
        /// Column names left out of both additional lists; the name entry comes from a shared
        /// domain constant.
        /// </summary>
        private readonly static string[] PersistentColumns =
        {
            "Id",
            Assemble.Domain.Constants.NamePropertyName,
            "RowType",
            "IsActiveTakeoffQuantity",
            "TakeoffQuantity",
            "TakeoffUnitAbbreviation",
            "InstanceCount",
            "TypeProperties",
            "QuantityProperty",
            "ChildSourceIds",
            "ModelVersionId"
        };

        /// <summary>
        /// Names left out only of the comparison list, so they still appear among AdditionalColumns
        /// when present.
        /// </summary>
        private readonly static string[] ComparisonColumns =
        {
            "SecondaryTakeoffQuantityValue",
            "SecondaryTakeoffUnitAbbreviation",
            "Variance",
            "InstanceDifference"
        };

        private void CreateColumns(IEnumerable<IPropertyMetadata> columns)
        {
            Columns.Add("tree_expanded", typeof(bool));
            Columns.Add("tree_level", typeof(int));
            Columns.Add("tree_leaf", typeof(bool));
            Columns.Add("tree_parent", typeof(string));
            Columns.Add("tree_loaded", typeof(bool));
            Columns.Add("tree_icon", typeof(string));

            // Metadata entries are deduplicated by property name, keeping the first of each, and a
            // null Type gives a string column. A property named like one of the tree_ columns
            // would make Columns.Add throw a DuplicateNameException.
            foreach (var column in columns.Distinct(new DynamicComparer<IPropertyMetadata>((x, y) => x.PropertyName == y.PropertyName, x => x.PropertyName.GetHashCode())))
            {
                Columns.Add(column.PropertyName, column.Type ?? typeof(string));
            }
        }
        #endregion
    }
}
