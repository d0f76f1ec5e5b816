/*
 * Builds the editable property sheet for a takeoff selection that spans one or more model
 * versions. Expanded model properties plus one property per Assemble metadata entry are listed
 * first. The takeoff repository then returns aggregated values for those names, and distinct
 * choices for editable typeAhead and select columns. Each property becomes a MutableTakeoffValue
 * with its value, label, read-only state, edit type, choices and source. Title, extra type info
 * and parts info are added once the loop has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Assemble.Common.Extensions;

using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;

using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Data.Repositories;

using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        public async Task<TakeoffEdit> GetMutablePropertiesAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, CancellationToken cancellation)
        {
            if (queries == null)
                throw new ArgumentNullException("queries");

            var takeoffResult = new TakeoffEdit()
            {
                HasAdvancedEditing = columnCatalog.HasSourceColumnCatalog
            };

            // The flag is read once and stamped on every query before any repository call, so
            // expansion, edit info and element selections all run with the same setting.
            var useTempTables = this._environmentService.GetSettingBool("use-temp-tables-for-edit-query", false);

            foreach (var query in queries)
            {
                query.Value.UseTempTables = useTempTables;
            }

            var expanded = await this.GetContainedExpandedMutablePropertiesAsync(queries, columnCatalog, cancellation);

            var mutableProperties = expanded.ToList();

            mutableProperties.AddRange(columnCatalog.AssembleMetadata.Values.Select(x => _projectAssemblyPropertyFactory.GetMutableProperty(x.Property)));

            // Union drops duplicates and adds fixed helper columns that the repository must
            // aggregate even when no property carries them, such as CategoryName, which is read
            // below.
            var names = mutableProperties.Select(x => x.Name).Union(new[] { "CategoryName", "FamilyName", "TypeName", "FileName", "AssembleHasChildren", "HostSourceId", Constants.AssembleModelNameProperty }).ToList();

            // Only editable typeAhead or select columns other than TakeoffQuantity ask for
            // distinct values. These are the columns whose ProperyValues entries are indexed
            // further down.
            var distinctNames = mutableProperties.Where(x => x.Name != "TakeoffQuantity" && !x.IsReadOnly && (x.EditType == "typeAhead" || x.EditType == "select")).Select(y => y.Name).Distinct().ToList();

            var units = columnCatalog.ProjectUnits;

            var editInformation = await this._takeoffRepository.GetEditInfoAsync(queries, columnCatalog, names, distinctNames, cancellation);

            var elementInformation = editInformation.Takeoff;

            var enumerationMaps = await this._enumerationMapService.GetByDataSourceAsync(queries.Keys.CommonDatasource(), cancellation);

            var enumerationMapper = new EnumerationMapper(enumerationMaps);

            // Keyed by referenced category, so GetElementSelectionsAsync runs once per category
            // even when several element columns point at the same one.
            var categoryCache = new Dictionary<string, List<Tuple<long, string>>>();

            var categoryName = (string)elementInformation["CategoryName"].Value;

            // With more than one category in the selection, enumeration-based choices are skipped
            // below, because the enumeration lookup needs a single category name.
            var multipleCategories = categoryName == "<MultipleValues>";

            // The project id comes from the first query's model version and is used only to rank
            // takeoff quantity choices by priority.
            var projectId = queries.First().Key.ProjectId;

            foreach (var column in mutableProperties)
            {
                var propertyInformation = elementInformation[column.Name];

                var value = propertyInformation.Value;

                // A column is kept when it is optional or has a value, and its aggregate is not a
                // TakeoffQuantity unless the column is a quantity type or an Assemble metadata
                // property. For example, a required column whose aggregated value is null is
                // skipped.
                if (!((column.Required == false || value != null) && (!(propertyInformation is TakeoffQuantity) || column.DataType == "quantity" || columnCatalog.AssembleMetadata.ContainsKey(column.Name))))
                {
                    continue;
                }

                // ColorOverrides is allowed through without metadata, so propertyMetadata is null
                // for it. Every later use of metadata is reached only for other columns.
                if (!columnCatalog.MetadataDictionary.TryGetValue(column.Name, out var propertyMetadata) && column.Name != "ColorOverrides")
                {
                    MutableTakeoffPropertyService.Logger.LogWarning("Could not locate or utilize metadata for property: {0}", column.Name);
                    continue;
                }

                // String values are compared with the string multiple-values marker, and int or
                // double values with the numeric marker. Other types never count as multiple.
                var element = new MutableTakeoffValue(column)
                {
                    Value = value,
                    HasMultipleValues = value != null && ((value is string && value == this._takeoffRepository.MultipleValuesSignifierValue) || ((value is double || value is int) && value == this._takeoffRepository.NumericMultipleValuesSignifierValue))
                };

                if (column.Name != "ColorOverrides")
                {
                    var quantity = propertyInformation as TakeoffQuantity;

                    if (quantity != null)
                    {
                        // A reported quantity replaces the raw value, takes a unit-bearing label,
                        // and stays editable only when the metadata source is Assemble.
                        element.Value = quantity.Value;

                        element.Label = propertyMetadata.DisplayWithUnit;

                        element.IsReadOnly = (propertyMetadata.Source != PropertySource.Assemble);
                    }
                    else if (propertyMetadata.Unit != null && propertyMetadata.Source == PropertySource.Assemble)
                    {
                        // A plain Assemble value that has a unit is wrapped in a TakeoffQuantity
                        // using the source and target units. Null is kept as null, because
                        // Convert.ToDecimal would turn null into zero.
                        quantity = new TakeoffQuantity(column.Name, propertyMetadata.SourceUnit, propertyMetadata.Unit, propertyInformation.Value == null ? (decimal?)null : Convert.ToDecimal(propertyInformation.Value));

                        element.Value = quantity.Value;
                        element.Label = propertyMetadata.DisplayWithUnit;
                    }
                }

                var ids = new List<string>() { "IfcGUID", "TypeIfcGUID" };

                if (ids.Contains(column.Name) && column.IsAssemble == false)
                {
                    // Model-sourced IFC identifiers are forced to plain read-only on the column
                    // object itself, after the element has been built from it.
                    column.IsReadOnly = true;

                    column.EditType = "plain";
                }

                if (column.Name == "TakeoffQuantity")
                {
                    // OrderBy is stable and each call re-sorts the whole sequence, so the last key
                    // wins. Choices end up sorted by name, then Assemble before Model (false sorts
                    // before true), then priority first.
                    element.AvailableValues = editInformation.AvailableTakeoffQuantities.Select(x => new { name = x.Metadata.Source == PropertySource.Model ? x.Metadata.DisplayWithUnit : x.Metadata.Display, group = x.Metadata.Source == PropertySource.Model ? "Model" : "Assemble", units = x.Units, totalCost = x.TotalCost, isPriority = IsPriority(projectId, x) }).OrderByDescending(x => x.isPriority).OrderBy(x => x.group == "Model").OrderBy(x => x.name);
                }
                else if (column.Name == "AssemblyCode")
                {
                    var category = this._categoryRepository.Find(c => c.Name == categoryName);
                    // If no category matches the aggregated name, for example the multiple-values
                    // marker, AdditionalData stays null.
                    element.AdditionalData = category?.Id.ToString();
                }
                else if (column.Name == "ColorOverrides")
                {
                    // Color overrides are checked only against the string marker, replacing the
                    // numeric check made at construction.
                    element.HasMultipleValues = element.Value == this._takeoffRepository.MultipleValuesSignifierValue;
                }
                else if (column.EditType == "typeAhead")
                {
                    if (element.IsReadOnly == false)
                    {
                        element.AvailableValues = editInformation.ProperyValues[column.Name];
                    }
                }
                else if (column.EditType == "select")
                {
                    if (element.IsReadOnly == false)
                    {
                        // Enumeration choices need a single category, integer storage and a map
                        // entry for this label and category. A column filled this way is also
                        // marked required.
                        if (multipleCategories == false && propertyMetadata.SourceStorageType.Equals("integer", StringComparison.InvariantCultureIgnoreCase) && enumerationMapper.HasValues(element.Label, categoryName))
                        {
                            element.Required = true;

                            element.AvailableValues = enumerationMapper.GetValues(element.Label, categoryName).Select(x => new { name = x, value = x });
                        }
                        else
                        {
                            element.AvailableValues = editInformation.ProperyValues[column.Name].Select(x => new { name = x, value = x });
                        }
                    }
                }
                else if (column.EditType == "element")
                {
                    if (element.IsReadOnly == false)
                    {
                        if (String.IsNullOrWhiteSpace(column.ReferencedCategory))
                        {
                            element.IsReadOnly = true;
                        }
                        else
                        {
                            if (categoryCache.ContainsKey(column.ReferencedCategory) == false)
                            {
                                // The selections for the referenced category are fetched once,
                                // scoped by the selection's source document id, and then reused
                                // from the cache.
                                var catagoryInformation = await this._takeoffRepository.GetElementSelectionsAsync(queries, columnCatalog, column.ReferencedCategory, Convert.ToInt64(elementInformation["SourceDocumentId"].Value) ?? 0, cancellation);

                                categoryCache.Add(column.ReferencedCategory, catagoryInformation);
                            }

                            element.AvailableValues = categoryCache[column.ReferencedCategory].Select(x => new { name = x.Item2, value = x.Item2 });

                            if (element.AvailableValues.Any() == false)
                            {
                                // With no selections, the field becomes read-only, and its current
                                // value is offered as the only option so it can still be shown.
                                element.IsReadOnly = true;

                                element.AvailableValues = new[] { new { name = (string)element.Value, value = (string)element.Value } };
                            }
                            else if (element.Name == "PhaseCreated")
                            {
                                element.Required = true;
                            }
                        }

                        // Editable element columns are always presented as select, even when a
                        // blank referenced category has just made them read-only.
                        element.EditType = "select";
                    }
                }
                else if (column.EditType == "boolean")
                {
                    // Only "1" or a case-insensitive "Yes" becomes true. Null, "0", "No" and any
                    // other text become false.
                    element.Value = (element.Value != null && (element.Value.ToString() == "1" || element.Value.ToString().Equals("Yes", StringComparison.InvariantCultureIgnoreCase)));
                }
                else
                {
                    if (element.IsReadOnly == false && multipleCategories == false && propertyMetadata.SourceStorageType.Equals("integer", StringComparison.InvariantCultureIgnoreCase) && enumerationMapper.HasValues(element.Label, categoryName))
                    {
                        element.Required = true;

                        element.AvailableValues = enumerationMapper.GetValues(element.Label, categoryName).Select(x => new { name = x, value = x });

                        element.EditType = "select";
                    }
                }

                if (column.Name == "AssembleTotalCost" && ((elementInformation["UnitCost"] == null) || elementInformation["UnitCost"].Value == null))
                {
                    // Total cost is blanked when unit cost is missing or null, so a total is never
                    // shown without its unit cost.
                    element.Value = null;
                }

                // The source is decided in order: the four takeoff columns first, then Assemble
                // metadata names, and everything else counts as element data.
                if (column.Name.In(new[] { "AssembleTotalCost", "UnitCost", "TakeoffQuantity", "ColorOverrides" }))
                {
                    element.Source = PropertySource.Takeoff;
                }
                else if (columnCatalog.AssembleMetadata.ContainsKey(column.Name))
                {
                    element.Source = PropertySource.Assemble;
                }
                else
                {
                    element.Source = PropertySource.Element;
                }

                takeoffResult.Properties.Add(element);
            }

            // These steps run after every property has been added, and each reads the same
            // aggregated element information.
            this.ApplyTitleLogic(takeoffResult, queries, elementInformation);

            MutableTakeoffPropertyService.AddExtraTypeInfo(takeoffResult, elementInformation);

            MutableTakeoffPropertyService.AddPartsInfo(takeoffResult, elementInformation);

            return takeoffResult;
        }
    }
}
