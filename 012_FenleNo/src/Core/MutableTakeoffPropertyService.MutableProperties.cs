/*
 * Builds the editing view of a takeoff selection: one editable value per mutable property, each
 * carrying its current value, label, read-only state, edit type, source and the options a user may
 * pick from. A single edit-info fetch from the takeoff repository supplies the aggregated takeoff
 * values and the distinct value lists. Each property is then resolved against the column catalog's
 * metadata and enumeration maps, and the list of element references is fetched once per referenced
 * category. The title, type and parts helpers run last, on the finished result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
namespace FenleNo.Core;

public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
{
    /// <summary>
    /// Returns a TakeoffEdit whose Properties hold one MutableTakeoffValue per property that passes
    /// the filters below; properties without catalog metadata are logged and left out.
    /// </summary>
    public TakeoffEdit GetMutableProperties(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog)
    {
        // Only queries is checked here, so a null dictionary throws before any settings or
        // repository work starts.
        if (queries == null)
        {
            throw new ArgumentNullException("queries");
        }

        var result = new TakeoffEdit()
                        {
                            HasAdvancedEditing = columnCatalog.HasSourceColumnCatalog
                        };

        // The setting defaults to false and is copied onto every query before GetEditInfo runs, so
        // all model versions in one call use the same strategy.
        var useTempTables = _environmentService.GetSettingBool("use-temp-tables-for-edit-query", false);

        foreach (var query in queries)
        {
            query.Value.UseTempTables = useTempTables;
        }

        // Properties found in the queried models come first, followed by one property per Assemble
        // metadata entry.
        var mutableProperties = GetContainedExpandedMutableProperties(queries, columnCatalog).ToList();

        mutableProperties.AddRange(columnCatalog.AssembleMetadata.Values.Select(metadatum => _projectAssemblyPropertyFactory.GetMutableProperty(metadatum.Property)));

        // Union removes duplicates, so a property that matches a fixed column such as FileName is
        // requested only once.
        var queryColumns = mutableProperties.Select(x => x.Name)
            .Union(new[] { "CategoryName", "FamilyName", "TypeName", "FileName",  "AssembleHasChildren", "HostSourceId", Constants.AssembleModelNameProperty }).ToList();

        // Only editable typeAhead and select properties need value lists; TakeoffQuantity is
        // excluded because its options come from AvailableTakeoffQuantities instead.
        var propertyValuesToQuery = mutableProperties.Where(x => x.Name != "TakeoffQuantity" && !x.IsReadOnly && (x.EditType == "typeAhead" || x.EditType == "select"))
                                                     .Select(y => y.Name)
                                                     .Distinct()
                                                     .ToList();

        var units = columnCatalog.ProjectUnits;

        var editInfo = _takeoffRepository.GetEditInfo(queries, columnCatalog, queryColumns, propertyValuesToQuery);
        var takeoff = editInfo.Takeoff;

        // The mapper is built from the data source shared by all query keys and later supplies
        // enumeration options for integer-backed columns.
        var enumerationMapper = new EnumerationMapper(_enumerationMapService.GetByDataSource(queries.Keys.CommonDatasource()));

        // Caches element selections by referenced category, so several element properties that
        // point at the same category trigger a single repository call.
        var refMap = new Dictionary<string, List<Tuple<long,string>>>();
        string categoryName = (string)takeoff["CategoryName"].Value;
        // When the selection spans several categories, the name is the multiple-values marker, and
        // enumeration lookups by category are turned off.
        var useData = categoryName != "<MultipleValues>";
        // Only the first query's project id is used, for the priority flag on quantity options.
        var projectId = queries.First().Key.ProjectId;

        foreach (var takeoffProperty in mutableProperties)
        {
            var prop = takeoff[takeoffProperty.Name];
            var value = prop.Value;

            // Skips a required property with a null value, and a quantity-valued property unless
            // its data type is "quantity" or it is an Assemble property; e.g. a required property
            // whose value is null is dropped.
            if (!((!takeoffProperty.Required || value != null) && (prop is not TakeoffQuantity || takeoffProperty.DataType == "quantity" || columnCatalog.AssembleMetadata.ContainsKey(takeoffProperty.Name))))
                continue;

            var found = columnCatalog.MetadataDictionary.TryGetValue(takeoffProperty.Name, out var columnMetadata);

            // ColorOverrides needs no catalog metadata; it is handled in its own branch below,
            // which never reads columnMetadata.
            var ignore = takeoffProperty.Name == "ColorOverrides";

            if (!found && !ignore)
            {
                Logger.LogWarning("Could not locate or utilize metadata for property: {0}", takeoffProperty.Name);
                continue;
            }

            // A value equal to the repository's string or numeric multiple-values signifier marks
            // the property as differing across the selected elements.
            var returnProp = new MutableTakeoffValue(takeoffProperty)
                               {
                                   Value = value,
                                   HasMultipleValues = value != null && (value is string && value == _takeoffRepository.MultipleValuesSignifierValue || (value is double || value is int) && value == _takeoffRepository.NumericMultipleValuesSignifierValue)
                               };

            if (!ignore)
            {
                // Quantity values get a unit-bearing label and stay editable only when their
                // metadata comes from Assemble.
                if (prop is TakeoffQuantity quantityProp)
                {
                    returnProp.Value = quantityProp.Value;
                    returnProp.Label = columnMetadata.DisplayWithUnit;
                    returnProp.IsReadOnly = columnMetadata.Source != PropertySource.Assemble;
                }
                else
                {
                    // A non-quantity Assemble property with a unit is wrapped in a TakeoffQuantity
                    // built from its source and display units, and that quantity's Value replaces
                    // the raw value.
                    if (columnMetadata.Unit != null && columnMetadata.Source == PropertySource.Assemble)
                    {
                        var quantity = new TakeoffQuantity(takeoffProperty.Name, columnMetadata.SourceUnit, columnMetadata.Unit, (decimal?)(prop.Value != null ? Convert.ToDecimal(prop.Value) : null));

                        returnProp.Value = quantity.Value;
                        returnProp.Label = columnMetadata.DisplayWithUnit;
                    }
                }
            }

            var skip = new List<string> { "IfcGUID", "TypeIfcGUID" };

            // The IFC identifiers of model properties are forced to plain, read-only display on
            // the property definition.
            if (skip.Contains(takeoffProperty.Name) && !takeoffProperty.IsAssemble)
            {
                takeoffProperty.IsReadOnly = true;
                takeoffProperty.EditType = "plain";
            }

            if (takeoffProperty.Name == "TakeoffQuantity")
            {
                // Each available quantity becomes an anonymous option; its units are converted
                // from the metadata's source unit to its display unit only when a unit is set and
                // the project has a unit for that dimension type.
                returnProp.AvailableValues = editInfo.AvailableTakeoffQuantities.Select(x =>
                                                                                        {
                                                                                            if (x.Metadata.Unit != null)
                                                                                            {
                                                                                                if (units.TryGetValue(x.Metadata.Unit.DimensionType.Id, out var unit))
                                                                                                {
                                                                                                    if (x.Units.HasValue)
                                                                                                    {
                                                                                                        // This overwrites Units on the repository's item
                                                                                                        // itself, not on a copy.
                                                                                                        x.Units = (decimal)Unit.Convert(x.Metadata.SourceUnit, x.Metadata.Unit, (double)x.Units.Value);
                                                                                                    }
                                                                                                }
                                                                                            }

                                                                                            var isModel = x.Metadata.Source == PropertySource.Model;

                                                                                            var option = new
                                                                                                         {
                                                                                                             name = x.Metadata.PropertyName,
                                                                                                             display = isModel ? x.Metadata.DisplayWithUnit : x.Metadata.Display,
                                                                                                             units = x.Units,
                                                                                                             totalCost = x.TotalCost,
                                                                                                             isPriority = IsPriority(projectId, x),
                                                                                                             group = isModel ? "Model" : "Assemble"
                                                                                                         };
                                                                                            return option;
                                                                                        }
                                                                                       )
                                                                       .OrderByDescending(x => x.isPriority)
                                                                       .OrderBy(x => x.group == "Model")
                                                                       .OrderBy(x => x.name);
            }
            else if (takeoffProperty.Name == "AssemblyCode")
            {
                // The category id is sent as AdditionalData as a string, or null when no category
                // matches the selection's name.
                var cat = _categoryRepository.Find(c => c.Name == categoryName);
                returnProp.AdditionalData = cat != null ? cat.Id.ToString() : null;
            }
            else if (takeoffProperty.Name == "ColorOverrides")
            {
                // Recomputed here against the string signifier only, replacing the flag set when
                // the value was built.
                returnProp.HasMultipleValues = returnProp.Value == _takeoffRepository.MultipleValuesSignifierValue;
            }
            else
            {
                switch (takeoffProperty.EditType)
                {
                    case "typeAhead":
                        if (!returnProp.IsReadOnly)
                        {
                            // The list exists because this name was chosen for value fetching when
                            // the query columns were built.
                            returnProp.AvailableValues = editInfo.ProperyValues[takeoffProperty.Name];
                        }
                        break;

                    case "select":
                        if (!returnProp.IsReadOnly)
                        {
                            // An integer-backed column with mapped enumeration values for this
                            // label and a single category becomes a required choice from those
                            // values; otherwise the distinct values seen in the selection are
                            // offered.
                            if (useData && columnMetadata.SourceStorageType.Equals("integer", StringComparison.InvariantCultureIgnoreCase) && enumerationMapper.HasValues(returnProp.Label, categoryName))
                            {
                                returnProp.Required = true;
                                returnProp.AvailableValues = enumerationMapper.GetValues(returnProp.Label, categoryName).Select(x => new { id = x, name = x });
                            }
                            else
                                returnProp.AvailableValues = editInfo.ProperyValues[takeoffProperty.Name].Select(x => new { id = x, name = x });
                        }

                        break;

                    case "element":
                        if (!returnProp.IsReadOnly)
                        {
                            if (!string.IsNullOrWhiteSpace(takeoffProperty.ReferencedCategory))
                            {
                                if (!refMap.ContainsKey(takeoffProperty.ReferencedCategory))
                                {
                                    // Selections are fetched with the source document id taken
                                    // from the aggregated takeoff.
                                    refMap.Add(takeoffProperty.ReferencedCategory, _takeoffRepository.GetElementSelections(queries, columnCatalog, takeoffProperty.ReferencedCategory, Convert.ToInt64(takeoff["SourceDocumentId"].Value) ?? 0));
                                }

                                returnProp.AvailableValues = refMap[takeoffProperty.ReferencedCategory].Select(x => new { id = x.Item2, name = x.Item2 });

                                // With no references to choose from, the field becomes read-only
                                // and offers only its current value, so the editor still shows it.
                                if (!returnProp.AvailableValues.Any())
                                {
                                    returnProp.IsReadOnly = true;
                                    returnProp.AvailableValues = new[] { new { id = (string)returnProp.Value, name = (string)returnProp.Value } };
                                }
                                else if (returnProp.Name == "PhaseCreated")
                                {
                                    returnProp.Required = true;
                                }
                            }
                            else
                            {
                                returnProp.IsReadOnly = true;
                            }

                            // Editable element properties are always shown as a select, including
                            // those just made read-only.
                            returnProp.EditType = "select";
                        }

                        break;

                    case "boolean":
                        // Only "1" or a case-insensitive "Yes" becomes true; for example "yes"
                        // gives true, while "0", "No" or null give false.
                        returnProp.Value = returnProp.Value != null && (returnProp.Value.ToString() == "1" || returnProp.Value.ToString().Equals("Yes", StringComparison.InvariantCultureIgnoreCase));
                        break;

                    default:
                        // Integer enumeration columns are turned into required selects even when
                        // their declared edit type is something else.
                        if (!returnProp.IsReadOnly && useData)
                        {
                            if (columnMetadata.SourceStorageType.Equals("integer", StringComparison.InvariantCultureIgnoreCase) && enumerationMapper.HasValues(returnProp.Label, categoryName))
                            {
                                returnProp.Required = true;
                                returnProp.AvailableValues = enumerationMapper.GetValues(returnProp.Label, categoryName).Select(x => new { id = x, name = x });
                                returnProp.EditType = "select";
                            }
                        }

                        break;
                }
            }

            // A total cost without a unit cost is cleared so that no stale total is shown.
            if (takeoffProperty.Name == "AssembleTotalCost" && (takeoff["UnitCost"] == null || takeoff["UnitCost"].Value == null))
            {
                returnProp.Value = null;
            }

            // These four values are derived by the system; every other property is marked Assemble
            // or Model by whether Assemble metadata has its name, replacing any source set
            // earlier.
            if (takeoffProperty.Name.In("AssembleTotalCost", "UnitCost", "TakeoffQuantity", "ColorOverrides"))
            {
                returnProp.Source = PropertySource.Calculated;
            }
            else
            {
                returnProp.Source = columnCatalog.AssembleMetadata.ContainsKey(takeoffProperty.Name) ? PropertySource.Assemble : PropertySource.Model;
            }

            result.Properties.Add(returnProp);
        }

        // These helpers run after every property is added, so they can read and adjust the
        // complete result together with the aggregated takeoff.
        ApplyTitleLogic(result, queries, takeoff);
        AddExtraTypeInfo(result, takeoff);
        AddPartsInfo(result, takeoff);

        return result;
    }
}
