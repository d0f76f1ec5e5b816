/*
 * Carries imported property values and import rows. ImportPropertyValue derives a column name from
 * its display label. ImportStagingResult counts the changes and errors found while staging an
 * import.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects
{
    public class ImportPropertyValue
    {
        /// <summary>
        /// Cuts the label at its first parenthesis and removes spaces, then appends "_custom" when
        /// the label contains "(Custom)". For example, "Fire Rating (Custom)" becomes
        /// "FireRating_custom" and "Fire Rating" becomes "FireRating".
        /// </summary>
        public string ComputedColumnName
        {
            get
            {
                var parensIndex = Label.IndexOf("(");
                var columnName = (parensIndex > -1 ? Label.Substring(0, parensIndex) : Label).Replace(" ", string.Empty).Trim();

                if (Label.IndexOf("(Custom)") > -1)
                {
                    columnName += "_custom";
                }

                return columnName;
            }
        }

        public string Label { get; set; }

        public string Value { get; set; }

        public bool ImportReadOnly { get; set; }
    }


    /// <summary>
    /// Concrete rows supply their own property values and column names, and are identified by model
    /// version and MergedKey.
    /// </summary>
    public abstract class ImportRow
    {
        public int ModelVersionId { get; set; }
        public MergedKey MergedKey { get; set; }
        public abstract IEnumerable<ImportPropertyValue> PropertyValues { get; }
        public abstract IEnumerable<string> ColumnNames { get; }
    }

    public class ImportStagingResult
    {
        public string ModelName { get; set; }

        public int ModelVersionId { get; set; }

        public string ImportTicket { get; set; }

        public int TypeRowChangeCount { get; set; }

        public int InstanceRowChangeCount { get; set; }

        public int TypePropertyChangeCount { get; set; }

        public int InstancePropertyChangeCount { get; set; }

        public int ExtraRowErrorCount { get; set; }

        public int TypeRowErrorCount { get; set; }

        public int InstanceRowErrorCount { get; set; }

        public int TypePropertyErrorCount { get; set; }

        public int InstancePropertyErrorCount { get; set; }

        /// <summary>
        /// Only the five error counters are summed; NotImportableColumnCount and MessageCount are
        /// not included. For example, 1 extra-row, 2 type-row and 3 type-property errors give 6.
        /// </summary>
        public int TotalErrorCount => ExtraRowErrorCount + TypeRowErrorCount + InstanceRowErrorCount +
                                      TypePropertyErrorCount + InstancePropertyErrorCount;

        public int NotImportableColumnCount { get; set; }

        public int MessageCount { get; set; }
    }
}
