/*
 * Builds SQL select-list fragments, as plain strings, for a query over model instance rows.
 * GetScopedColumnAggregation turns one property's metadata into one or two grouped expressions:
 * the aggregated value, plus for most rules a "_TypeScope" flag that says whether the value came
 * from the type level. The three GetInstancesSelect methods build the comma-separated column list
 * of the inner instance query from fixed base columns, the query's group-by, additional and
 * where-clause columns, and the catalog's metadata. Every expression names its table by alias, so
 * the surrounding SQL must define the instance alias passed in and, where used, the D, Q, T, TD
 * and TQ aliases.
 */
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        #region Aggregations

        /// <summary>
        /// Returns "[prefix + column] = expression" strings for grouped instance rows under
        /// instanceTableAlias, chosen by pm.AggregationRule. Max returns one string; Sum,
        /// Exclusive, MaxInt, SumOrMax and Concatenate return two, the second being the
        /// "_TypeScope" flag. Whenever a type-match test appears, the type-level value is read from
        /// alias T for quantities and TD otherwise.
        /// </summary>
        static IEnumerable<string> GetScopedColumnAggregation(PropertyMetadata pm, IModelVersionColumnCatalog columnCatalog, string instanceTableAlias, string prefix, string typeSpecifier)
        {
            // typeSpecifier is appended to the output name only; the source column is always read
            // as pm.PropertyName. For example, Area with specifier "_X" and prefix "P" gives "[P"
            // + "Area_X]" while the SQL still reads the [Area] column.
            var columnName = $"{pm.PropertyName}{typeSpecifier ?? string.Empty}";

            switch (pm.AggregationRule)
            {
                // Nulls are compared as '', so a group that mixes null and "A" differs and yields
                // '<MultipleValues>'. A group where every value is "A" yields "A". No type-scope
                // column is produced for this rule.
                case AggregationRule.Max:
                    return new[]
                    {
                        $"[{prefix ?? string.Empty}{columnName}] = CASE WHEN Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) = Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) ELSE '<MultipleValues>' END"
                    };

                // Rows without a type id give NULL. Otherwise the plain sum is returned, and the
                // type-scope flag is the constant 0.
                case AggregationRule.Sum:
                    return new[]
                    {
                        $"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL ELSE Sum({instanceTableAlias}.[{pm.PropertyName}]) END",
                        $"[{prefix ?? string.Empty}{ columnName}{"_TypeScope"}] = 0"
                    };

                case AggregationRule.Exclusive:
                    var exclusiveColumns = new List<string>();
                    // Nulls count as 0 in the equality test, so values {3, 3} give 3, {3, null}
                    // give 3, and {3, 5} give int.MinValue (-2147483648) as the marker for
                    // differing values.
                    exclusiveColumns.Add($"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL WHEN Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0)) = Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0)) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) ELSE {int.MinValue} END");

                    // The lookup uses the lower-cased name, so IdsNotToAggregate is matched in
                    // lower case. Listed ids get a flag that depends on the type id alone.
                    if (!PropertyMetadata.IdsNotToAggregate.Contains(pm.PropertyName.ToLower()))
                    {
                        // The flag is 1 only when the row has a positive type id, all instance
                        // values are equal, and they equal the type's value. For example,
                        // instances {4, 4} with type value 4 give 1, and with type value 5 give 0.
                        exclusiveColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN 1 ELSE 0 END");
                    }
                    else
                    {
                        exclusiveColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 THEN 1 ELSE 0 END");
                    }

                    return exclusiveColumns;

                case AggregationRule.MaxInt:
                    var maxIntColumns = new List<string>();
                    // Same as Exclusive, except every comparison and the result go through
                    // CAST(... as int), so stored values are compared and returned as integers.
                    maxIntColumns.Add($"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL WHEN Min(ISNULL(CAST({instanceTableAlias}.[{pm.PropertyName}] as int), 0)) = Max(ISNULL(CAST({instanceTableAlias}.[{pm.PropertyName}] as int), 0)) THEN Max(CAST({instanceTableAlias}.[{pm.PropertyName}] as int)) ELSE {int.MinValue} END");

                    // CategoryId is exempt from the value match, so its flag reflects only whether
                    // a positive type id exists. The check is case-sensitive.
                    if (pm.PropertyName != "CategoryId")
                    {
                        maxIntColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max(CAST({instanceTableAlias}.[{pm.PropertyName}] as int)) = Min(CAST({instanceTableAlias}.[{pm.PropertyName}] as int)) AND Min(CAST({instanceTableAlias}.[{pm.PropertyName}] as int)) = Max(CAST({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}] as int)) THEN 1 ELSE 0 END");

                    }
                    else
                    {
                        maxIntColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 THEN 1 ELSE 0 END");
                    }

                    return maxIntColumns;
                case AggregationRule.SumOrMax:
                    // Overrides are materialised once and then tested several times below. Three
                    // shapes follow: any override with AllCategories, category-specific overrides,
                    // and none.
                    var allCategoriesOverride = columnCatalog.GetMatchedInstancePropertyOverrides(pm.PropertyName).ToList();

                    // If All Categories are present, do a max and skip sum.
                    if (allCategoriesOverride.Any())
                    {
                        if (allCategoriesOverride.Any(x => x.InstancePropertyOverride.AllCategories))
                        {
                            // With an AllCategories override, the value takes the type value when
                            // instances match it. Otherwise it is the common value when all
                            // instances agree (null treated as 0), else int.MinValue. No branch
                            // sums.
                            return new[]
                            {
                                $@"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL
                                               WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}])
                                               WHEN Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}],0)) = Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}],0)) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) 
                                               ELSE {int.MinValue} END",
                                $@"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN 1
                                            WHEN Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END"
                            };
                        }

                        // Builds an N'...' list for the SQL IN test, doubling single quotes so a
                        // name like A'B becomes N'A''B'.
                        var categories = string.Join(", ", allCategoriesOverride.Select(x => $"N'{x.InstancePropertyOverride.CategoryName?.Replace("'", "''")}'"));

                        // When one single category is present in the group and it is in the
                        // override list, the value is the common instance value, or int.MinValue
                        // if the values differ. Agreement is tested after rounding to
                        // DECIMAL(18,2). Any other group falls through to Sum. The flag is 1 for a
                        // type match or for that agreeing single-category case.
                        return new[]
                        {
                            $@"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL
                                               WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}])
                                               WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({categories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) 
                                               WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({categories}) THEN {int.MinValue} ELSE Sum({instanceTableAlias}.[{pm.PropertyName}]) END",
                            $@"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN 1
                                                 WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({categories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END"


                        };

                    }

                    // With no overrides, the value is the type value when instances match it,
                    // otherwise the sum. int columns are cast to BigInt before summing, so a group
                    // of two 2,000,000,000 values sums to 4,000,000,000 instead of overflowing
                    // int.
                    return new[]
                    {
                        $@"[{prefix ?? string.Empty}{columnName}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL 
                                        WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) ELSE Sum({(pm.DataType == "int" ? "CAST(" : string.Empty)}{instanceTableAlias}.[{pm.PropertyName}]{(pm.DataType == "int" ? " as BigInt)" : string.Empty)}) END",
                        $"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max({(pm.IsQuantity ? "T" : "TD")}.[{pm.PropertyName}]) THEN 1 ELSE 0 END"

                    };

                case AggregationRule.Concatenate:
                    var concatenateColumns = new List<string>();
                    // Date columns are cast to nvarchar(50) when equal, so both CASE branches are
                    // strings alongside the '<MultipleValues>' literal. Null and '' compare equal
                    // in the agreement test.
                    concatenateColumns.Add($"[{prefix ?? string.Empty}{columnName}] = " +
                                           $@"CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL WHEN {(pm.DataType == "date" ? $@" Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) = Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) 
                                                    THEN Cast(Max({instanceTableAlias}.[{pm.PropertyName}]) as nvarchar(50)) ELSE '<MultipleValues>' END" : $@" Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) = Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}], '')) 
                                                    THEN Max({instanceTableAlias}.[{pm.PropertyName}]) ELSE '<MultipleValues>' END")}");
                    //This is for conflict detection properties, as long as the conflict property is not CategoryName Type Scope is totally discarded

                    if (pm.PropertyName != "CategoryName")
                    {
                        // For any property other than CategoryName, the flag is 1 whenever the row
                        // has a positive type id, whatever the values are. The name test is
                        // case-sensitive.
                        concatenateColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 THEN 1 ELSE 0 END");
                    }
                    else if (pm.Source == PropertySource.Metadata)
                    {
                        // CategoryName coming from metadata never counts as type-scoped.
                        concatenateColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = 0");
                    }
                    else
                    {
                        // Other CategoryName sources are type-scoped only when every instance
                        // matches the TD value, using TD even for quantities.
                        concatenateColumns.Add($"[{prefix ?? string.Empty}{columnName}{"_TypeScope"}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}]) = Min({instanceTableAlias}.[{pm.PropertyName}]) AND Min({instanceTableAlias}.[{pm.PropertyName}]) = Max(TD.[{pm.PropertyName}]) THEN 1 ELSE 0 END");
                    }

                    return concatenateColumns;


                // Any rule not handled above throws, so a new AggregationRule member needs its own
                // case here.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region Column Selection
        

        /// <summary>
        /// Builds the inner select that exposes every quantity column in the catalog, not only the
        /// requested ones. Data columns use dataColumnPrefix; quantities use each entry's own
        /// TableAlias.
        /// </summary>
        static string GetInstancesSelectWithAllQuantities(Query query, IModelVersionColumnCatalog columnCatalog, string dataColumnPrefix = "D", string quantityColumnPrefix = "Q")
        {
            // These three are always selected first under dataColumnPrefix, so the rest of the
            // list excludes them to avoid duplicate names.
            var baseColumns = new[] { "SourceId", "TakeoffQuantity", "CategoryId" };

            // Union removes exact duplicates but compares case-sensitively. The TypeId and
            // model-name filters are case-insensitive, while the ColorOverrides and base-column
            // filters are exact.
            var requestedColumnsExceptBaseColumns = new[] { "CategoryName", "TypeName", "FamilyName", "IsType", "SourceDocumentId", "handle" }
                .Union(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1)).Union(query.AdditionalColumns.Select(x => x)).Union(query.GetWhereClauseGenerator(columnCatalog).ColumnNames).Where(x => !baseColumns.Contains(x) && !x.Equals("TypeId", StringComparison.InvariantCultureIgnoreCase) && !x.Equals(Constants.AssembleModelNameProperty, StringComparison.InvariantCultureIgnoreCase) && !x.Equals("ColorOverrides")).ToList();

            // A requested name is emitted as a data column only if it is a DataMetadata key and
            // not a quantity. Names that are neither are dropped silently. Count is never emitted.
            var dataColumns = string.Join(", ", baseColumns.Select(x => $"{dataColumnPrefix}.[{x}] as [{x}]")
                                        .Concat(requestedColumnsExceptBaseColumns.Where(s => columnCatalog.DataMetadata.ContainsKey(s) && !columnCatalog.QuantityMetadataWithCurrency.ContainsKey(s))
                                        .Select(x => $"{dataColumnPrefix}.[{columnCatalog.DataMetadata[x].PropertyName}] as [{columnCatalog.DataMetadata[x].PropertyName}]")
                                        .Concat(columnCatalog.QuantityMetadataWithCurrency.Where(x => x.Key != "Count" && !baseColumns.Contains(x.Key)).Select(x => $"{x.Value.TableAlias}.[{x.Value.PropertyName}] as [{x.Value.PropertyName}]"))));

            return dataColumns;
        }

        /// <summary>
        /// Like GetInstancesSelectWithoutQuantities, but quantities come from ScopedQuantityData,
        /// and group-by fields are added only when they are string columns. This is the only
        /// variant that may add a placeholder Handle column.
        /// </summary>
        string GetInstancesSelectWithScopedQuantities(Query query, IModelVersionColumnCatalog columnCatalog, string dataColumnPrefix = "D", string quantityColumnPrefix = "Q")
        {
            // Used only to keep string-typed group-by fields. Their membership test is
            // case-insensitive.
            var stringData = columnCatalog.GetStringColumnMetadata().Keys;

            // All names are lower-cased, so the filter against DataMetadata keys below is
            // effectively case-insensitive. typeid and the model-name property are always
            // excluded.
            var propsToInclude = new[] { "sourceid", "categoryname", "takeoffquantity", "typename", "familyname", "istype", "categoryid", "uniqueid", "sourcedocumentid", "typepk", "handle", "externalid" }
                                .Concat(query.GroupSpecification.GroupByFieldsAndValues.Where(p => stringData.Contains(p.Item1, StringComparer.InvariantCultureIgnoreCase)).Select(x => x.Item1.ToLowerInvariant()))
                                .Concat(query.AdditionalColumns.Select(x => x.ToLowerInvariant()))
                                .Concat(query.GetWhereClauseGenerator(columnCatalog).ColumnNames.Select(columnName => columnName.ToLowerInvariant())).Where(x => x != "typeid" && x != Constants.AssembleModelNameProperty.ToLowerInvariant()).ToList();

            // Except also removes duplicates, leaving each name once minus the fields the query
            // has already added.
            propsToInclude = propsToInclude.Except(query.AlreadyAddedFields.Select(x => x.ToLowerInvariant())).ToList();

            // Data columns keep their catalog PropertyName as the alias. Quantities are taken for
            // the additional columns (without total cost) and the where-clause columns, with Count
            // excluded.
            var select = columnCatalog.DataMetadata.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())).Select(x => $"{dataColumnPrefix}.[{x.Value.PropertyName}] as [{x.Value.PropertyName}]")
                                                .Concat(columnCatalog.ScopedQuantityData(query.AdditionalColumns.Where(x => x != Constants.TotalCostPropertyName).Union(query.GetWhereClauseGenerator(columnCatalog).ColumnNames)).Where(x => x.Key != "Count").Select(x => $"{x.Value.TableAlias}.[{x.Value.PropertyName}] as [{x.Value.PropertyName}]")).ToList();

            // Adds an empty-string Handle column when a handle is expected but the catalog has
            // none, so outer SQL that reads [Handle] still finds it.
            if (ShouldHaveHandle(query) && !columnCatalog.MetadataDictionary.ContainsKey("Handle"))
            {
                select.Add(" '' as [Handle]");
            }
            
            // Comparison queries also carry the type-level value of each additional column next to
            // the instance value.
            if (query.IsComparison)
            {

                if (query.AdditionalColumns.Any(x=> x!= Constants.TotalCostPropertyName))
                {
                    // Metadata is found by exact PropertyName, and unknown names are skipped. Area
                    // as a quantity becomes "TQ.[Area] as [Type_Area]", and a non-quantity reads
                    // from T.
                    var columns =
                        query.AdditionalColumns.Where(p => p != "Count" && p != Constants.TotalCostPropertyName)
                                               .Select(property => columnCatalog.Metadata.FirstOrDefault(x => x.PropertyName == property))
                                               .Where(pm => pm != null)
                                               .Select(pm => $"{(pm.IsQuantity ? "TQ" : "T")}.[{pm.PropertyName}] as [Type_{pm.PropertyName}]");

                    select = select.Concat(columns).ToList();
                }

            }

            return string.Join(", ", select);
        }

        /// <summary>
        /// Builds the select for the quantity-free path. Every group-by field is included, and
        /// quantities appear only when explicitly requested by name.
        /// </summary>
        static string GetInstancesSelectWithoutQuantities(Query query, IModelVersionColumnCatalog columnCatalog, string dataColumnPrefix = "D", string quantityColumnPrefix = "Q")
        {
            // The name list is built the same way as in the scoped variant, except that group-by
            // fields are not limited to string columns.
            var propsToInclude = new[] { "sourceid", "categoryname", "takeoffquantity", "typename", "familyname", "istype", "categoryid", "uniqueid", "sourcedocumentid", "typepk", "handle", "externalid" }
                                .Concat(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1.ToLowerInvariant()))
                                .Concat(query.AdditionalColumns.Select(x => x.ToLowerInvariant()))
                                .Concat(query.GetWhereClauseGenerator(columnCatalog).ColumnNames.Select(columnName => columnName.ToLowerInvariant())).Where(x => x != "typeid" && x != Constants.AssembleModelNameProperty.ToLowerInvariant()).ToList();

            propsToInclude = propsToInclude.Except(query.AlreadyAddedFields.Select(x => x.ToLowerInvariant())).ToList();

            // Unlike the other variants, data columns here use each metadata entry's TableAlias
            // rather than dataColumnPrefix.
            var dataColumns = columnCatalog.DataMetadata.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())).Select(x => $"{x.Value.TableAlias}.[{x.Value.PropertyName}] as [{x.Value.PropertyName}]")
                                                            .Concat(columnCatalog.QuantityMetadata.Where(y => y.Key != "Count" && propsToInclude.Contains(y.Key.ToLowerInvariant())).Select(x => $"{x.Value.TableAlias}.[{x.Value.PropertyName}] as [{x.Value.PropertyName}]"));

            // Comparison columns here read from the Q and D aliases, not T and TQ. They are
            // aliased Type_<name> in the same way.
            if (query.IsComparison)
            {

                if (query.AdditionalColumns.Any(x => x != Constants.TotalCostPropertyName))
                {
                    var columns =
                        query.AdditionalColumns.Where(p => p != "Count" && p != Constants.TotalCostPropertyName)
                                               .Select(property => columnCatalog.Metadata.FirstOrDefault(x => x.PropertyName == property))
                                               .Where(pm => pm != null)
                                               .Select(pm => $"{(pm.IsQuantity ? "Q" : "D")}.[{pm.PropertyName}] as [Type_{pm.PropertyName}]");

                    dataColumns = dataColumns.Concat(columns);
                }
            }
            // The result is a bare comma-separated list with no SELECT keyword. It is empty if
            // nothing matched.
            return string.Join(", ", dataColumns);
        }

        #endregion
    }
}
