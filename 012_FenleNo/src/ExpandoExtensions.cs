/*
 * Flattens a tree of takeoff groups, items and instances into one list of ExpandoObject rows for a
 * tree grid, where each row's tree_level and tree_parent link it to the row above it. The
 * IEnumerable<TakeoffBase> overload sorts a sibling list, then picks a typed overload from the
 * first element's TakeoffType. Group and item rows are followed by their children's rows, which
 * are built with level + 1 and the parent row's Id, giving a depth-first order. Each row gets
 * shared fields from InitializeExpandoObject, then type-specific fields, then one entry per
 * additional column from SetAdditionalColumnValue.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts.Core.Takeoffs;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using static Assemble.Domain.Constants;

namespace FenleNo
{
    public static class ExpandoExtensions
    {
        /// <summary>
        /// Adds each group's depth-first rows in the order the sequence yields them; this overload
        /// does no sorting of its own.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this IEnumerable<TakeoffGroup> enumerable, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, int? expandLevel = default, TakeoffColors takeoffColors = null)
        {
            List<ExpandoObject> returnList = new ();

            foreach (var group in enumerable)
            {
                returnList.AddRange(group.ToExpando(additionalColumns, level, parentId, sortFederatedColumnId, sortDirection,
                    columnTypeFunc, expandLevel, takeoffColors));
            }

            return returnList;
        }

        /// <summary>
        /// Entry point for a mixed-type sibling list: it sorts by the requested column, then
        /// converts using the overload that matches the element type.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this IEnumerable<TakeoffBase> takeoffs, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, int? expandLevel = default, TakeoffColors takeoffColors = null)
        {
            // A null column list becomes empty, so the foreach loops in the row builders never see
            // null.
            additionalColumns ??= new List<FederatedColumn>();

            if (!string.IsNullOrWhiteSpace(sortFederatedColumnId))
            {
                // The name column is matched case-insensitively and sorts on AssembleName with
                // NullValueStringComparer; any other column sorts on that indexed property's Value
                // with the default comparer.
                var isSortByName = sortFederatedColumnId.ToLowerInvariant() == NamePropertyName.ToLowerInvariant();

                // A direction other than Asc or Desc leaves the input order unchanged.
                switch (sortDirection)
                {
                    case SortDirection.Asc:
                        takeoffs = isSortByName
                            ? takeoffs.OrderBy(x => x.AssembleName, new NullValueStringComparer())
                            : takeoffs.OrderBy(x => x[sortFederatedColumnId].Value);
                        break;
                    case SortDirection.Desc:
                        takeoffs = isSortByName
                            ? takeoffs.OrderByDescending(x => x.AssembleName, new NullValueStringComparer())
                            : takeoffs.OrderByDescending(x => x[sortFederatedColumnId].Value);
                        break;
                }
            }

            // Materializes the ordered query once, so FirstOrDefault and the later Cast do not run
            // the sort again.
            var takeoffBases = takeoffs as TakeoffBase[] ?? takeoffs.ToArray();

            var first = takeoffBases.FirstOrDefault();

            // An empty list yields null, not an empty sequence.
            if (first == null)
            {
                return null;
            }

            // Only the first element picks the overload; a later element of another type makes
            // Cast throw InvalidCastException when the rows are built.
            switch (first.TakeoffType)
            {
                case TakeoffType.Group:
                    return takeoffBases.Cast<TakeoffGroup>().ToExpando(additionalColumns, level, parentId, sortFederatedColumnId, sortDirection, columnTypeFunc, expandLevel, takeoffColors);
                case TakeoffType.Item:
                    return takeoffBases.Cast<TakeoffItem>().ToExpando(additionalColumns, level, parentId, sortFederatedColumnId, sortDirection, columnTypeFunc, expandLevel, takeoffColors);
                case TakeoffType.Instance:
                    // Instance lists take no expandLevel, because instances are leaves here.
                    return takeoffBases.Cast<TakeoffInstance>().ToExpando(additionalColumns, level, parentId, sortFederatedColumnId, sortDirection, columnTypeFunc, takeoffColors);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds the fields shared by every tree row. Defaults are a collapsed, non-leaf row with
        /// no icon; callers overwrite TypeProperties, ChildSourceIds, ModelVersionId and
        /// tree_expanded when they apply.
        /// </summary>
        private static ExpandoObject InitializeExpandoObject(ITakeoff item, int level, string parentId, TakeoffColors takeoffColors = null)
        {
            dynamic expando = new ExpandoObject();
            var dict = (IDictionary<string, object>)expando;

            expando.tree_expanded = false;
            expando.tree_level = level;
            expando.tree_parent = parentId;
            expando.tree_icon = string.Empty;
            expando.tree_leaf = false;
            expando.RowType = item.TakeoffType.ToString().ToLowerInvariant();

            // The row Id depends on parentId, and each child row stores this Id as its
            // tree_parent.
            var rowId = item.RowId(parentId);
            expando.Id = rowId;

            // Names that come from constants or contain no valid identifier are set through the
            // dictionary view instead of dynamic members.
            dict[NamePropertyName] = item.AssembleName;
            dict[AssembleModelNameProperty] = item[AssembleModelNameProperty].Value;
            dict["ModelVersionDataSource"] = item["ModelVersionDataSource"].Value;

            expando.TakeoffUnitAbbreviation = item.TakeoffUnitAbbreviation;
            expando.TakeoffQuantity = item.TakeoffQuantity;
            expando.QuantityProperty = item.TakeoffProperty;

            expando.IsActiveTakeoffQuantity = false;
            expando.TypeProperties = NamePropertyName;
            expando.ChildSourceIds = null;
            expando.ModelVersionId = null;

            expando.ColorOverrides = item["ColorOverrides"].Value;

            // Colors are added only when takeoffColors is supplied; the tooltip reads
            // "<ProjectNameDisplay> : <value>", with the multiple-values marker swapped for
            // readable text.
            if (takeoffColors != null)
            {
                var color = takeoffColors.GetColor(rowId);
                expando.Colors = color.Color;
                expando.ColorsTooltip = takeoffColors.ProjectNameDisplay + " : " + color.Value.Replace("<MultipleValues>", "Muliple Values");
            }

            return expando;
        }

        /// <summary>
        /// Returns the group row followed by all its descendants' rows.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this TakeoffGroup item, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, int? expandLevel = default, TakeoffColors takeoffColors = null)
        {
            dynamic expando = InitializeExpandoObject(item, level, parentId, takeoffColors);

            IDictionary<string, object> dict = expando;

            // Comparison groups carry secondary quantity, variance and instance difference in
            // place of InstanceCount; other groups use Count, or 1 when Count is null.
            switch (item)
            {
                case ComparisonTakeoffGroup comparison:
                    expando.SecondaryTakeoffQuantityValue = comparison.SecondaryTakeoffQuantityValue;
                    expando.SecondaryTakeoffUnitAbbreviation = comparison.SecondaryTakeoffUnitAbbreviation;
                    expando.Variance = comparison["Variance"].Value;
                    expando.InstanceDifference = comparison["InstanceDifference"].Value;
                    break;
                default:
                    expando.InstanceCount = item["Count"].Value ?? 1;
                    break;
            }

            foreach (var column in additionalColumns)
            {
                SetAdditionalColumnValue(item, dict, column, columnTypeFunc);
            }

            // A group's children are always converted, whether or not it is shown expanded.
            if (item.HasChildren)
            {
                var children = item.Children.ToExpando(additionalColumns, level + 1, expando.Id as string, sortFederatedColumnId, sortDirection, columnTypeFunc, expandLevel, takeoffColors);

                // With expandLevel 2, rows at levels 0 and 1 start expanded and level 2 does not;
                // without expandLevel every group starts collapsed.
                expando.tree_expanded = expandLevel.HasValue && expandLevel.Value > level;
                expando.tree_loaded = true;

                var returnList = new List<ExpandoObject>();
                returnList.Add(expando);
                // The parent row comes before its children, so the flat list stays in tree
                // pre-order.
                return returnList.Concat(children);
            }
            else
            {
                var returnList = new List<ExpandoObject>();
                returnList.Add(expando);
                return returnList;
            }
        }

        /// <summary>
        /// Same as the group list overload, but for items: rows are appended in input order and
        /// nothing is sorted here.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this IEnumerable<TakeoffItem> enumerable, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, int? expandLevel, TakeoffColors takeoffColors = null)
        {
            List<ExpandoObject> returnList = new();

            foreach (var item in enumerable)
            {
                returnList.AddRange(item.ToExpando(additionalColumns, level, parentId, sortFederatedColumnId, sortDirection, columnTypeFunc, expandLevel, takeoffColors));
            }

            return returnList;
        }

        /// <summary>
        /// Builds an item row, plus its instance rows when the item counts as expanded.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this TakeoffItem item, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, int? expandLevel, TakeoffColors takeoffColors = null)
        {
            dynamic expando = InitializeExpandoObject(item, level, parentId, takeoffColors);

            IDictionary<string, object> dict = expando;

            // Lists the name column first, then the names of type properties. For example, type
            // properties Width and Height give "<name>,Width,Height", where <name> is
            // NamePropertyName.
            expando.TypeProperties = string.Join(",", new List<string> { NamePropertyName }.Concat(item.Properties.Where(x => x.IsTypeProperty).Select(x => x.Name)));
            expando.ChildSourceIds = item.ChildSourceIds;
            expando.ModelVersionId = item["ModelVersionId"].Value;

            // Same split as for groups: comparison items get secondary and variance fields, others
            // get InstanceCount with a fallback of 1.
            switch (item)
            {
                case ComparisonTakeoffItem comparison:
                    expando.SecondaryTakeoffQuantityValue = comparison.SecondaryTakeoffQuantityValue;
                    expando.SecondaryTakeoffUnitAbbreviation = comparison.SecondaryTakeoffUnitAbbreviation;
                    expando.Variance = comparison["Variance"].Value;
                    expando.InstanceDifference = comparison["InstanceDifference"].Value;
                    break;
                default:
                    expando.InstanceCount = item["Count"].Value ?? 1;
                    break;
            }

            foreach (var column in additionalColumns)
            {
                SetAdditionalColumnValue(item, dict, column, columnTypeFunc);
            }

            // Unlike groups, children are emitted only when the item is flagged IsExpanded or
            // expandLevel is above its level. Otherwise the row goes out alone, with tree_expanded
            // false and no tree_loaded.
            if (item.HasChildren && (item.IsExpanded || (expandLevel.HasValue && expandLevel.Value > level)))
            {
                // Each child is cast to TakeoffInstance; a child of any other type makes the cast
                // throw.
                var children = item.Children.Cast<TakeoffInstance>().ToExpando(additionalColumns, level + 1, expando.Id as string, sortFederatedColumnId, sortDirection, columnTypeFunc, expandLevel, takeoffColors);

                expando.tree_expanded = true;
                expando.tree_loaded = true;

                var returnList = new List<ExpandoObject>();
                returnList.Add(expando);
                return returnList.Concat(children);
            }

            var returnList_ = new List<ExpandoObject>();
            returnList_.Add(expando);
            return returnList_;
        }

        /// <summary>
        /// Builds a standalone instance row with no tree fields or colors; its Id is the raw
        /// item.Id, not a parent-dependent row Id.
        /// </summary>
        public static ExpandoObject ToExpando(this TakeoffInstance item, IEnumerable<FederatedColumn> additionalColumns, Func<string, IEnumerable<string>> columnTypeFunc)
        {
            dynamic expando = new ExpandoObject();
            var dict = (IDictionary<string, object>)expando;

            expando.Id = item.Id;
            expando.TakeoffUnitAbbreviation = item.TakeoffUnitAbbreviation;
            expando.TakeoffQuantity = item.TakeoffQuantity;
            expando.QuantityProperty = item.TakeoffProperty;
            expando.TypeProperties = NamePropertyName;
            expando.ColorOverrides = item["ColorOverrides"].Value;

            dict[NamePropertyName] = item.AssembleName;
            dict[AssembleModelNameProperty] = item[AssembleModelNameProperty].Value;
            dict["ModelVersionDataSource"] = item["ModelVersionDataSource"].Value;

            return UpdateInstanceExpandoObject(item, additionalColumns, columnTypeFunc, expando);
        }

        /// <summary>
        /// Tree variant of the instance row: InitializeExpandoObject supplies level, parent, row Id
        /// and colors, and the shared instance fields follow.
        /// </summary>
        public static ExpandoObject ToExpando(this TakeoffInstance item, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, Func<string, IEnumerable<string>> columnTypeFunc, TakeoffColors takeoffColors = null)
        {
            dynamic expando = InitializeExpandoObject(item, level, parentId, takeoffColors);

            return UpdateInstanceExpandoObject(item, additionalColumns, columnTypeFunc, expando);
        }

        /// <summary>
        /// Adds the fields both instance-row builders share to an expando they have already
        /// started.
        /// </summary>
        private static ExpandoObject UpdateInstanceExpandoObject(TakeoffInstance item, IEnumerable<FederatedColumn> additionalColumns, Func<string, IEnumerable<string>> columnTypeFunc, dynamic expando)
        {
            IDictionary<string, object> dict = expando;

            // Overwrites TypeProperties. Unlike item rows, the list holds only type property
            // names, without the name column.
            expando.TypeProperties = string.Join(",", item.Properties.Where(x => x.IsTypeProperty).Select(x => x.Name));
            expando.ModelVersionId = item["ModelVersionId"].Value;

            // Comparison instances get no InstanceDifference, unlike comparison groups and items.
            switch (item)
            {
                case ComparisonTakeoffInstance comparison:
                    expando.SecondaryTakeoffQuantityValue = comparison.SecondaryTakeoffQuantityValue;
                    expando.SecondaryTakeoffUnitAbbreviation = comparison.SecondaryTakeoffUnitAbbreviation;
                    expando.Variance = comparison["Variance"].Value;
                    break;
                default:
                    expando.InstanceCount = item["Count"].Value ?? 1;
                    break;
            }
            
            foreach (var column in additionalColumns)
            {
                SetAdditionalColumnValue(item, dict, column, columnTypeFunc);
            }

            return expando;
        }

        /// <summary>
        /// Writes one additional column into a row, always keyed by column.ToString().
        /// </summary>
        private static void SetAdditionalColumnValue(TakeoffBase item, IDictionary<string, object> dict, FederatedColumn column, Func<string, IEnumerable<string>> columnTypeFunc)
        {
            // When columnTypeFunc returns more than one entry for the column Id, the item is read
            // by column.ToString(); otherwise it is read by column.Id. Count() runs the returned
            // sequence to get this number.
            var propertyName = columnTypeFunc(column.Id).Count() > 1 ? column.ToString() : column.Id;
            var propertyValue = item[propertyName].Value;

            dict[column.ToString()] = propertyValue;

            // A Unit value is replaced by its Abbreviation, so the row holds a string instead of
            // the object.
            if (propertyValue is Unit)
            {
                dict[column.ToString()] = (propertyValue as Unit).Abbreviation;
            }
        }

        /// <summary>
        /// Converts lazily, then sorts the finished rows by the value stored under
        /// sortFederatedColumnId. Sort turns the result into a List, so every row is built at that
        /// point.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this IEnumerable<TakeoffInstance> enumerable, IEnumerable<FederatedColumn> additionalColumns, int level, string parentId, string sortFederatedColumnId, SortDirection sortDirection, Func<string, IEnumerable<string>> columnTypeFunc, TakeoffColors takeoffColors = null)
        {
            var returnList = enumerable.Select(item => item.ToExpando(additionalColumns, level, parentId, columnTypeFunc, takeoffColors));

            return Sort(returnList, sortFederatedColumnId, sortDirection);
        }

        /// <summary>
        /// Standalone rows with no sorting; the query is lazy and builds rows only when enumerated.
        /// </summary>
        public static IEnumerable<ExpandoObject> ToExpando(this IEnumerable<TakeoffInstance> enumerable, IEnumerable<FederatedColumn> additionalColumns, Func<string, IEnumerable<string>> columnTypeFunc)
        {
            return enumerable.Select(item => item.ToExpando(additionalColumns, columnTypeFunc));
        }

        /// <summary>
        /// Any direction other than Asc sorts descending. Keys are compared as object with the
        /// default comparer, so the row values under that key have to be comparable with each
        /// other.
        /// </summary>
        public static IEnumerable<ExpandoObject> Sort(this IEnumerable<ExpandoObject> enumerable, string sortFederatedColumnId, SortDirection sortDirection)
        {
            return sortDirection != SortDirection.Asc ? enumerable.OrderByDescending(x => x.GetValue(sortFederatedColumnId)).ToList() : enumerable.OrderBy(x => x.GetValue(sortFederatedColumnId)).ToList();
        }

        /// <summary>
        /// A row without the property gives null rather than throwing. The default comparer puts
        /// null before other values, so such rows come first in an ascending sort.
        /// </summary>
        public static object GetValue(this ExpandoObject expando, string propertyName)
        {
            IDictionary<string, object> dict = expando;
            if (dict.TryGetValue(propertyName, out var outValue))
            {
                return outValue;
            }

            return null;
        }
    }
}
