/*
 * Flattens a tree of takeoff objects (groups, items, instances and details) into DataRow lists for
 * a tree-grid table. Each row records its level, its parent row id and its expansion state, and
 * child rows follow directly after their parent. The ITakeoff overload sorts the sequence first,
 * then checks the runtime type of the first element and hands the whole sequence to the matching
 * overload. Row ids are built with every piece passed through CleanForHtml, which swaps
 * punctuation for word tokens. Reconstruct reverses that, and UpdateQueryFromItemParentId uses it
 * to split a parent id back into group values, a category and a type id.
 */
using Assemble.Data;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Comparison;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace FenleNo
{
    /// <summary>
    /// Extension methods shared by the tree-grid row builders and by the code that turns a row id
    /// back into query filters.
    /// </summary>
    public static class ExtensionsCore
    {
        /// <summary>
        /// Ordered symbol-to-word pairs. CleanForHtml and Reconstruct both walk this list in this
        /// order, so the order of entries decides the result. For example, "A.B" becomes
        /// "APERIODTOKENB". Because '_' is replaced and every token word is made only of capital
        /// letters, a cleaned piece never contains '_', so UpdateQueryFromItemParentId can split
        /// ids on it.
        /// </summary>
        public static readonly List<Tuple<string, string>> Tokens = new List<Tuple<string, string>>
        {
            new Tuple<string,string>(" ", "SPACETOKEN" ),
            new Tuple<string,string>("|", "PIPETOKEN" ),
            new Tuple<string,string>("[", "OPENBRACKETTOKEN" ),
            new Tuple<string,string>("]", "CLOSEBRACKETTOKEN" ),
            new Tuple<string,string>("{", "OPENCURLYTOKEN" ),
            new Tuple<string,string>("}", "CLOSECURLYTOKEN" ),
            new Tuple<string,string>("/", "FORWARDSLASHTOKEN" ),
            new Tuple<string,string>(@"\", "BACKSLASHTOKEN" ),
            new Tuple<string,string>("&", "AMPERSANDTOKEN" ),
            new Tuple<string,string>(".", "PERIODTOKEN" ),
            new Tuple<string,string>("-", "HYPHENTOKEN" ),
            new Tuple<string,string>(",", "COMMATOKEN" ),
            new Tuple<string,string>("(", "LEFTPARENTOKEN" ),
            new Tuple<string,string>(")", "RIGHTPARENTOKEN" ),
            new Tuple<string,string>("_", "UNDERSCORETOKEN" ),
            new Tuple<string,string>("#", "HASHTOKEN" ),
            new Tuple<string,string>("!", "EXCLAMATIONTOKEN" ),
            new Tuple<string,string>("$", "DOLLARTOKEN" ),
            new Tuple<string,string>("@", "ATSYMBOLTOKEN" ),
            new Tuple<string,string>("%", "PERCENTTOKEN" ),
            new Tuple<string,string>("*", "STARTOKEN" ),
            new Tuple<string,string>("^", "CARETTOKEN" ),
            new Tuple<string,string>("+", "PLUSTOKEN" ),
            new Tuple<string,string>("\"", "DOUBLEQUOTETOKEN" ),
            new Tuple<string,string>("'", "SINGLEQUOTETOKEN" ),
            new Tuple<string,string>(":", "COLONTOKEN" ),
            new Tuple<string,string>(";", "SEMICOLTOKEN" ),
            new Tuple<string,string>(">", "GREATERTOKEN" ),
            new Tuple<string,string>("<", "LESSERTOKEN" ),
            new Tuple<string,string>("°", "DEGREETOKEN" ),
            new Tuple<string,string>("=", "EQUALSTOKEN" ),
            new Tuple<string, string>(Environment.NewLine, "NEWLINETOKEN"),
        };

        /// <summary>
        /// Builds the rows for each group in input order and appends each group's whole subtree to
        /// one eager list. Nothing is re-sorted here, because the ITakeoff overload has already
        /// ordered the groups.
        /// </summary>
        public static IEnumerable<DataRow> ToDataRows(this IEnumerable<TakeoffGroup> enumerable, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection, int? expandLevel = null)
        {
            List<DataRow> rows = new List<DataRow>();
            foreach (var item in enumerable)
            {
                rows.AddRange(item.ToDataRows(table, level, parentId, sortColumn, sortDirection, expandLevel));
            }

            return rows;
        }

        /// <summary>
        /// Builds the row for one group, followed by the rows of all its children. Group rows are
        /// never leaves and always have an empty icon.
        /// </summary>
        private static IEnumerable<DataRow> ToDataRows(this TakeoffGroup item, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection, int? expandLevel = null)
        {
            var dataRow = table.NewRow();
            dataRow["tree_expanded"] = false;
            dataRow["tree_level"] = level;
            dataRow["tree_parent"] = parentId ?? (object)DBNull.Value;
            dataRow["tree_icon"] = string.Empty;
            dataRow["tree_leaf"] = false;
            dataRow["RowType"] = item.TakeoffType.ToString().ToLowerInvariant();

            // This id is also passed down as parentId, so each child's tree_parent equals this
            // row's Id.
            var rowId = RowId(item, parentId);

            dataRow["Id"] = rowId;
            dataRow[Constants.NamePropertyName] = item.AssembleName ?? (object)DBNull.Value;
            dataRow["TakeoffUnitAbbreviation"] = item.TakeoffUnitAbbreviation ?? (object)DBNull.Value;
            // SafeAssign skips the write when the table has no column of this name, so one builder
            // can serve table layouts with and without a quantity column.
            dataRow.SafeAssign("TakeoffQuantity", item.TakeoffQuantity ?? (object)DBNull.Value);
            dataRow["QuantityProperty"] = item.TakeoffProperty ?? (object)DBNull.Value;
            dataRow["IsActiveTakeoffQuantity"] = false;
            dataRow["TypeProperties"] = Constants.NamePropertyName;
            dataRow["ChildSourceIds"] = DBNull.Value;
            dataRow["ModelVersionId"] = DBNull.Value;

            // Comparison groups fill the secondary-quantity and variance columns plus the
            // comparison extras. Plain groups instead fill InstanceCount and the ordinary extra
            // columns.
            if (item is ComparisonTakeoffGroup comparisonTakeoff)
            {
                dataRow.SafeAssign("SecondaryTakeoffQuantityValue", comparisonTakeoff.SecondaryTakeoffQuantityValue ?? (object)DBNull.Value);
                dataRow.SafeAssign("SecondaryTakeoffUnitAbbreviation", comparisonTakeoff.SecondaryTakeoffUnitAbbreviation ?? (object)DBNull.Value);
                dataRow["Variance"] = comparisonTakeoff["Variance"].Value ?? (object)DBNull.Value;
                dataRow["InstanceDifference"] = comparisonTakeoff["InstanceDifference"].Value ?? (object)DBNull.Value;

                foreach (var name in table.AdditionalComparisonColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }
            else
            {
                // A missing Count is shown as 1 rather than as an empty cell.
                dataRow["InstanceCount"] = item["Count"].Value ?? 1;

                foreach (var name in table.AdditionalColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }

            // Child rows are built for every group that has children, whatever its expansion
            // state. Only the tree_expanded flag depends on expandLevel.
            if (item.HasChildren)
            {
                var childRows = item.Children.ToDataRows(table, 
                                                        level + 1, 
                                                        rowId, 
                                                        sortColumn, 
                                                        sortDirection, 
                                                        expandLevel);
                // With no expandLevel the row is expanded; otherwise it is expanded when
                // expandLevel is above this level, and falls back to IsExpanded when it is not.
                // For example, with expandLevel 2, a level-1 group is expanded, and a level-2
                // group uses IsExpanded.
                dataRow["tree_expanded"] = expandLevel == null || (expandLevel ?? 1) > level? true: item.IsExpanded;
                dataRow["tree_loaded"] = true;

                // The parent row comes first, followed by its children, so the flat list reads in
                // depth-first tree order.
                return new List<DataRow> { dataRow }
                    .Concat(childRows);
            }
            else
            {
                return new List<DataRow> { dataRow };
            }
        }

        /// <summary>
        /// Same pattern as the group overload: each item's row and any child rows are appended in
        /// input order.
        /// </summary>
        public static IEnumerable<DataRow> ToDataRows(this IEnumerable<TakeoffItem> enumerable, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection, int? expandLevel)
        {
            var rows = new List<DataRow>();
            foreach (var item in enumerable)
            {
                rows.AddRange(item.ToDataRows(table, level, parentId, sortColumn, sortDirection, expandLevel));
            }

            return rows;
        }

        /// <summary>
        /// Builds the row for one item. Unlike a group, an item's instance rows are added only when
        /// the item is open or lies above expandLevel.
        /// </summary>
        private static IEnumerable<DataRow> ToDataRows(this TakeoffItem item, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection, int? expandLevel)
        {
            var dataRow = table.NewRow();
            dataRow["tree_expanded"] = false;
            dataRow["tree_level"] = level;
            dataRow["tree_parent"] = parentId ?? (object)DBNull.Value;
            dataRow["tree_leaf"] = false;
            dataRow["RowType"] = item.TakeoffType.ToString().ToLowerInvariant();

            var rowId = RowId(item, parentId);

            dataRow["Id"] = rowId;
            dataRow[Constants.NamePropertyName] = item.AssembleName ?? (object)DBNull.Value;
            dataRow["TakeoffUnitAbbreviation"] = item.TakeoffUnitAbbreviation ?? (object)DBNull.Value;
            dataRow.SafeAssign("TakeoffQuantity", item.TakeoffQuantity ?? (object)DBNull.Value);
            dataRow["QuantityProperty"] = item.TakeoffProperty ?? (object)DBNull.Value;
            dataRow["IsActiveTakeoffQuantity"] = false;
            // A comma-separated list that starts with the name column and is followed by the
            // item's type-property names. For example, the name constant, then ",Width" if Width
            // is a type property.
            dataRow["TypeProperties"] = string.Join(",", new[]
                {
                        Constants.NamePropertyName
                    }.Concat(item.Properties.Where(x => x.IsTypeProperty).Select(x => x.Name)).ToArray());
            // Only item rows carry ChildSourceIds; group, instance and detail rows set it to null.
            dataRow["ChildSourceIds"] = item.ChildSourceIds ?? (object)DBNull.Value;
            dataRow["ModelVersionId"] = item["ModelVersionId"].Value ?? (object)DBNull.Value;

            if (item is ComparisonTakeoffItem comparisonTakeoff)
            {
                dataRow.SafeAssign("SecondaryTakeoffQuantityValue", comparisonTakeoff.SecondaryTakeoffQuantityValue ?? (object)DBNull.Value);
                dataRow.SafeAssign("SecondaryTakeoffUnitAbbreviation", comparisonTakeoff.SecondaryTakeoffUnitAbbreviation ?? (object)DBNull.Value);
                dataRow["Variance"] = comparisonTakeoff["Variance"].Value ?? (object)DBNull.Value;
                dataRow["InstanceDifference"] = comparisonTakeoff["InstanceDifference"].Value ?? (object)DBNull.Value;

                foreach (var name in table.AdditionalComparisonColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }
            else
            {
                dataRow["InstanceCount"] = item["Count"].Value ?? 1;

                foreach (var name in table.AdditionalColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }

            // Children are emitted only when the item is expanded, or when expandLevel exceeds
            // this level. For example, with expandLevel 3 a level-2 item shows its instances,
            // while with no expandLevel and IsExpanded false it shows none, and tree_loaded stays
            // unset.
            if (item.HasChildren && (item.IsExpanded || (expandLevel != null && expandLevel > level)))
            {
                // Cast throws InvalidCastException if any child is not a TakeoffInstance. No
                // expandLevel is passed down, because the instance overload takes none.
                var childRows = item.Children.Cast<TakeoffInstance>()
                                            .ToDataRows(table, 
                                                        level + 1, 
                                                        rowId, 
                                                        sortColumn, 
                                                        sortDirection);
                dataRow["tree_expanded"] = true;
                dataRow["tree_loaded"] = true;

                return new List<DataRow> { dataRow }
                    .Concat(childRows);
            }
            else
            {
                return new List<DataRow> { dataRow };
            }
        }

        /// <summary>
        /// Instance rows are built flat, with no recursion, then ordered through Sort and
        /// materialised.
        /// </summary>
        public static IEnumerable<DataRow> ToDataRows(this IEnumerable<TakeoffInstance> enumerable, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection)
        {
            return enumerable.Select(item => item.ToDataRow(table, level, parentId))
                             .Sort(table, sortColumn, sortDirection)
                             .ToList();
        }

        /// <summary>
        /// Detail rows are built flat, ordered through Sort and materialised, just like instances.
        /// </summary>
        public static IEnumerable<DataRow> ToDataRows(this IEnumerable<TakeoffDetail> enumerable, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection)
        {
            return enumerable.Select(item => item.ToDataRow(table, level, parentId))
                             .Sort(table, sortColumn, sortDirection)
                             .ToList();
        }

        /// <summary>
        /// Builds a leaf row for one detail. The name comes from DisplayName, and the quantity
        /// comes from the detail's quantity property instead of a stored total.
        /// </summary>
        private static DataRow ToDataRow(this TakeoffDetail item, TreeGridDataTable table, int level, string parentId)
        {
            var dataRow = table.NewRow();
            dataRow["tree_expanded"] = false;
            dataRow["tree_level"] = level;
            dataRow["tree_parent"] = parentId ?? (object)DBNull.Value;
            dataRow["tree_leaf"] = true;
            dataRow["RowType"] = "detail";
            var rowId = RowId(item, parentId);

            dataRow["Id"] = rowId;
            dataRow[Constants.NamePropertyName] = item.DisplayName ?? (object)DBNull.Value;
            dataRow["TakeoffUnitAbbreviation"] = item.TakeoffUnitAbbreviation ?? (object)DBNull.Value;
            // When there is no quantity property, the cell is set to DBNull.
            dataRow.SafeAssign("TakeoffQuantity", item.TakeoffQuantityProperty != null ? item.TakeoffQuantityProperty.Value : (object)DBNull.Value);
            dataRow["IsActiveTakeoffQuantity"] = item.IsActiveTakeoffQuantity;
            dataRow["QuantityProperty"] = DBNull.Value;
            dataRow["ChildSourceIds"] = DBNull.Value;
            dataRow["ModelVersionId"] = item["ModelVersionId"].Value ?? (object)DBNull.Value;

            if (item is ComparisonTakeoffDetail comparisonTakeoff)
            {
                // TypeProperties here names grid columns rather than property names. The primary
                // pair is listed when the primary quantity is a type property, and the secondary
                // pair when the secondary quantity is one.
                var typeProperties = new List<string>();    
                if (item.TakeoffQuantityProperty != null && item.TakeoffQuantityProperty.IsTypeProperty)
                    typeProperties.AddRange(new string[] { "TakeoffQuantity", "TakeoffUnitAbbreviation" });

                if (comparisonTakeoff.SecondaryTakeoffQuantity != null && comparisonTakeoff.SecondaryTakeoffQuantity.IsTypeProperty)
                    typeProperties.AddRange(new string[] { "SecondaryTakeoffQuantityValue", "SecondaryTakeoffUnitAbbreviation" });

                dataRow["TypeProperties"] = string.Join(",", typeProperties);
                // The secondary quantity becomes DBNull both when the property is absent and when
                // it is present but holds no value.
                dataRow.SafeAssign("SecondaryTakeoffQuantityValue", comparisonTakeoff.SecondaryTakeoffQuantity == null || !comparisonTakeoff.SecondaryTakeoffQuantity.Value.HasValue ? (object)DBNull.Value : comparisonTakeoff.SecondaryTakeoffQuantity.Value);
                dataRow.SafeAssign("SecondaryTakeoffUnitAbbreviation", comparisonTakeoff.SecondaryTakeoffUnitAbbreviation ?? (object)DBNull.Value);
                dataRow["Variance"] = comparisonTakeoff.Variance ?? (object)DBNull.Value;
                // Details have no instance difference, so the cell is always null for them.
                dataRow["InstanceDifference"] = DBNull.Value;

                foreach (var name in table.AdditionalComparisonColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }
            else
            {
                // Non-comparison details flag the primary quantity columns only when the quantity
                // property is a type property; otherwise the list is empty.
                dataRow["TypeProperties"] = item.TakeoffQuantityProperty != null && item.TakeoffQuantityProperty.IsTypeProperty ? "TakeoffQuantity,TakeoffUnitAbbreviation" : string.Empty;
                dataRow["InstanceCount"] = item["Count"].Value ?? 1;

                foreach (var name in table.AdditionalColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }

            return dataRow;
        }

        /// <summary>
        /// Builds the row for one instance. Its TypeProperties lists only the type-property names,
        /// without the leading name column that item rows add.
        /// </summary>
        private static DataRow ToDataRow(this TakeoffInstance item, TreeGridDataTable table, int level, string parentId)
        {
            var dataRow = table.NewRow();
            dataRow["tree_expanded"] = false;
            dataRow["tree_level"] = level;
            dataRow["tree_parent"] = parentId ?? (object)DBNull.Value;
            dataRow["tree_leaf"] = false;
            dataRow["RowType"] = item.TakeoffType.ToString().ToLowerInvariant();
            var rowId = RowId(item, parentId);

            dataRow["Id"] = rowId; 
            dataRow[Constants.NamePropertyName] = item.AssembleName;
            dataRow["TakeoffUnitAbbreviation"] = item.TakeoffUnitAbbreviation ?? (object)DBNull.Value;
            // Uses the nullable's HasValue, so an instance without a quantity gets DBNull.
            dataRow.SafeAssign("TakeoffQuantity", item.TakeoffQuantity.HasValue ? item.TakeoffQuantity.Value : (object)DBNull.Value);
            dataRow["IsActiveTakeoffQuantity"] = false;
            dataRow["QuantityProperty"] = item.TakeoffProperty ?? (object)DBNull.Value;
            dataRow["TypeProperties"] = string.Join(",", item.Properties.Where(x => x.IsTypeProperty).Select(x => x.Name));
            dataRow["ChildSourceIds"] = DBNull.Value;
            dataRow["ModelVersionId"] = item["ModelVersionId"].Value ?? (object)DBNull.Value;

            if (item is ComparisonTakeoffInstance comparisonTakeoff)
            {
                dataRow.SafeAssign("SecondaryTakeoffQuantityValue", comparisonTakeoff.SecondaryTakeoffQuantityValue ?? (object)DBNull.Value);
                dataRow.SafeAssign("SecondaryTakeoffUnitAbbreviation", comparisonTakeoff.SecondaryTakeoffUnitAbbreviation ?? (object)DBNull.Value);
                dataRow["Variance"] = comparisonTakeoff["Variance"].Value ?? (object)DBNull.Value;
                dataRow["InstanceDifference"] = comparisonTakeoff["InstanceDifference"].Value ?? (object)DBNull.Value;

                foreach (var name in table.AdditionalComparisonColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }
            else
            {
                dataRow["InstanceCount"] = item["Count"].Value ?? 1;

                foreach (var name in table.AdditionalColumnNames)
                {
                    dataRow[name] = item[name].Value ?? (object)DBNull.Value;
                }
            }

            return dataRow;
        }

        /// <summary>
        /// Entry point for a mixed ITakeoff sequence. It orders the sequence by the sort column,
        /// then picks an overload from the runtime type of the first element.
        /// </summary>
        public static IEnumerable<DataRow> ToDataRows(this IEnumerable<ITakeoff> takeoffs, TreeGridDataTable table, int level, string parentId, string sortColumn, SortDirection sortDirection, int? expandLevel = null)
        {
            // A blank sortColumn skips this reordering. The name column is matched
            // case-insensitively and compared with NullValueStringComparer; any other column is
            // ordered by the takeoff indexer's value.
            if (!string.IsNullOrWhiteSpace(sortColumn))
            {
                var sortingByName = sortColumn.ToLowerInvariant() == Constants.NamePropertyName.ToLowerInvariant();

                // Only Asc and Desc reorder the sequence; any other SortDirection leaves the input
                // order as it is.
                switch (sortDirection)
                {
                    case SortDirection.Asc:
                        takeoffs = sortingByName ? takeoffs.OrderBy(x => x.AssembleName, new NullValueStringComparer()) : takeoffs.OrderBy(x => x[sortColumn].Value);
                        break;
                    case SortDirection.Desc:
                        takeoffs = sortingByName ? takeoffs.OrderByDescending(x => x.AssembleName, new NullValueStringComparer()) : takeoffs.OrderByDescending(x => x[sortColumn].Value);
                        break;
                }
            }

            // An empty sequence returns null, not an empty list, so callers have to handle null.
            var first = takeoffs.FirstOrDefault();
            if (first == null)
                return null;

            // The first element decides the type for the whole sequence. A mix of types fails at
            // Cast with InvalidCastException.
            if (first is TakeoffGroup takeoffGroup)
            {
                return takeoffs.Cast<TakeoffGroup>()
                               .ToDataRows(table, level, parentId, sortColumn, sortDirection, expandLevel);
            }
            else if (first is TakeoffItem takeoffItem)
            {
                return takeoffs.Cast<TakeoffItem>()
                               .ToDataRows(table, level, parentId, sortColumn, sortDirection, expandLevel);
            }
            else if (first is TakeoffDetail takeoffDetail)
            {
                // Details and instances are sorted a second time inside their overloads by Sort,
                // which orders them on the built row values.
                return takeoffs.Cast<TakeoffDetail>()
                               .ToDataRows(table, level, parentId, sortColumn, sortDirection);
            }
            if (first is TakeoffInstance takeoffInstance)
            {
                return takeoffs.Cast<TakeoffInstance>()
                               .ToDataRows(table, level, parentId, sortColumn, sortDirection);
            }

            // A first element of any other type produces an empty list.
            return new List<DataRow>();
        }


        /// <summary>
        /// Writes only when the table defines the column, and otherwise does nothing without
        /// raising an error.
        /// </summary>
        public static void SafeAssign(this DataRow dataRow, string columnName, object value)
        {
            if (dataRow.Table.Columns.Contains(columnName))
                dataRow[columnName] = value;
        }

        /// <summary>
        /// Reorders rows by one column only when sortColumn is not blank and the table defines that
        /// column; otherwise the rows come back unchanged.
        /// </summary>
        public static IEnumerable<DataRow> Sort(this IEnumerable<DataRow> results, TreeGridDataTable table, string sortColumn, SortDirection sortDirection)
        {   
            if (!string.IsNullOrWhiteSpace(sortColumn) && table.Columns[sortColumn] != null)
            {         
                // The rows are copied into a new DataTable so that DataTable.Select can sort them.
                // The rows returned belong to that copy, not to the table that was passed in.
                using (var sourceTable = System.Data.DataTableExtensions.CopyToDataTable(results))
                {
                    // The empty filter keeps every row, and the sort text is the column name
                    // followed by the direction, for example "TakeoffQuantity Desc".
                    return sourceTable.Select("", $"{sortColumn} {sortDirection}");
                }
            }
            else
            {
                return results;
            }
        }

        /// <summary>
        /// Replaces each symbol with its token word, in Tokens order. An empty string becomes
        /// "EMPTYTOKEN", so every id piece stays non-empty. For example, "A/B" becomes
        /// "AFORWARDSLASHTOKENB".
        /// </summary>
        public static string CleanForHtml(this string noTokens)
        {
            return noTokens == "" ? "EMPTYTOKEN" : Tokens.Aggregate(noTokens, (current, rep) => current.Replace(rep.Item1, rep.Item2));
        }

        /// <summary>
        /// Inverse of CleanForHtml: "EMPTYTOKEN" maps back to the empty string, and every other
        /// token word is turned back into its symbol, in Tokens order.
        /// </summary>
        public static string Reconstruct(this string withTokens)
        {
            return withTokens == "EMPTYTOKEN" ? "" : Tokens.Aggregate(withTokens, (current, rep) => current.Replace(rep.Item2, rep.Item1));
        }

        /// <summary>
        /// Parses a row id into filters on the query: the trailing part gives the type id and/or
        /// category, and the leading parts give one group value per groupByFields entry. For
        /// example, with fields ["Level"] and level 2, "Level1_Walls_123" gives typeId 123,
        /// category "Walls", and the group (Level, "Level1") at Level 1.
        /// </summary>
        public static void UpdateQueryFromItemParentId(this Query query, string parentId, int level = 0, IList<string> groupByFields = null)
        {
            // A blank id cannot be parsed, so it throws instead of clearing the query filters.
            if (string.IsNullOrWhiteSpace(parentId))
                throw new InvalidOperationException("Id must have a value when used as a row parent Id.");

            GroupSpecification groupSpecification = null;
            var levelsDeep = groupByFields?.Count ?? 0;
            var parts = parentId.Split('_').ToList();
            var lastPart = parts.Last();
            var category = string.Empty;
            long? typeId = null;
            // Split always yields at least one part, so in practice this checks whether the last
            // part is blank. An id ending in '_' leaves the category empty and typeId null.
            if (parts.Count > 0 && !string.IsNullOrWhiteSpace(lastPart))
            {
                // A numeric last part is taken as the type id, and the part before it holds the
                // category. For example, "Walls_123" gives typeId 123 and category "Walls".
                if (long.TryParse(lastPart, out var currentTypeId))
                {
                    typeId = currentTypeId;
                    category = parts[parts.Count - 2].Reconstruct();
                }
                else
                {
                    // A non-numeric last part is the category itself, for example "Level1_Walls"
                    // gives category "Walls".
                    category = lastPart.Reconstruct();
                }
            }

            // Only the last part is dropped, so the group values are read from the front of the
            // remaining parts, one per grouping field.
            parts.RemoveAt(parts.Count - 1);

            if (levelsDeep > 0)
            {
                // The group specification sits one level above the row being expanded, so its
                // Level is level - 1.
                groupSpecification = new GroupSpecification { Level = level - 1 };
                for (var i = 0; i < levelsDeep; i++)
                {
                    groupSpecification.GroupByFieldsAndValues.Add(new Tuple<string, string>(groupByFields[i], parts[i].Reconstruct()));
                }
            }
            query.TypeId = typeId;
            query.CategoryName = category;
            query.GroupSpecification = groupSpecification;
        }

        /// <summary>
        /// Builds a row id from the takeoff and its parent id through TreeNodeId, with every piece
        /// cleaned by CleanForHtml so that UpdateQueryFromItemParentId can later split and
        /// Reconstruct it.
        /// </summary>
        public static string RowId(this ITakeoff takeoff, string parentId)
        {
            return TreeNodeId.GetNodeId(takeoff, parentId, nonTokenString => nonTokenString.CleanForHtml(), true);
        }
    }

}
