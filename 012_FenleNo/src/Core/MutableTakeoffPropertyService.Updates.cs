/*
 * Applies a string-keyed map of property edits to the takeoff objects picked out by one edit query
 * per model version, then reads the takeoff object back. Each public update entry point first
 * rewrites every query's filter units against that version's own column catalog. Only when edits
 * exist does it call ScrubAndPersistUpdates, which normalizes values in the caller's dictionary,
 * matches them to editable properties, converts currency-bearing quantities and hands off to
 * PersistUpdatesPerVersion for each version. The remaining methods store the column catalog on the
 * model version before querying the repository for Revit-updateable properties, category info or
 * property update beans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Data.Repositories;
using Assemble.Domain.Common;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Public.Logging;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Applies the given updates to the takeoff objects matched by the queries and returns the resulting takeoff
        /// </summary>
        public ITakeoff UpdateMutablePropertyValues(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, Dictionary<string, string> updatesDictionary)
        {
            if (queries == null)
            {
                throw new ArgumentNullException("queries");
            }
            if (columnCatalog == null)
            {
                throw new ArgumentNullException("columnCatalog");
            }

            // The setting defaults to false when absent and is copied onto every query before any
            // repository call uses it.
            var useTempTables = _environmentService.GetSettingBool("use-temp-tables-for-edit-query", false);

            foreach (var kvp in queries)
            {
                kvp.Value.UseTempTables = useTempTables;

                // Filter units are rewritten against each version's own catalog, not the federated
                // one, so every model's filters match its own columns.
                var catalog = _takeoffRepository.GetColumnCatalog(kvp.Key);
                kvp.Value.Filters = _unitService.UpdateFilterUnits(kvp.Value.Filters, catalog, true);
            }

            // An empty map skips persistence entirely, but the takeoff object is still read back
            // and returned.
            if (updatesDictionary.Count > 0)
            {
                ScrubAndPersistUpdates(queries, columnCatalog, updatesDictionary);
            }

            // The read-back comes after persistence, so the returned takeoff reflects the edits
            // just written.
            return _takeoffRepository.GetTakeoffObject(queries, columnCatalog,
                new List<string>
                {
                    "CategoryName",
                    "TypeName",
                    "FamilyName"
                });
        }

        /// <summary>
        /// Mirrors the synchronous overload, but awaits catalog loads one version at a time and
        /// awaits the final read; the persistence step itself still runs synchronously.
        /// </summary>
        public async Task<ITakeoff> UpdateMutablePropertyValuesAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, Dictionary<string, string> updatesDictionary)
        {
            if (queries == null)
            {
                throw new ArgumentNullException("queries");
            }
            if (columnCatalog == null)
            {
                throw new ArgumentNullException("columnCatalog");
            }

            var useTempTables = _environmentService.GetSettingBool("use-temp-tables-for-edit-query", false);

            foreach (var kvp in queries)
            {
                kvp.Value.UseTempTables = useTempTables;

                var catalog = await _takeoffRepository.GetColumnCatalogAsync(kvp.Key);
                kvp.Value.Filters = _unitService.UpdateFilterUnits(kvp.Value.Filters, catalog, true);
            }

            if (updatesDictionary.Count > 0)
            {
                ScrubAndPersistUpdates(queries, columnCatalog, updatesDictionary);
            }

            var results = await _takeoffRepository.GetTakeoffObjectAsync(queries, columnCatalog,
                new List<string>
                {
                    "CategoryName",
                    "TypeName",
                    "FamilyName"
                });

            return results;
        }

        private static void ScrubUpdates(Dictionary<string, string> updatesDictionary, IEnumerable<ExpandedMutableProperty> editableProperties)
        {
            // Snapshotting the keys lets the loop reassign values while it iterates.
            var keys = updatesDictionary.Keys.ToList();
            foreach (var key in keys)
            {
                // An empty string becomes null so it clears the value, e.g. {"Mark": ""} becomes
                // {"Mark": null}; the TakeoffQuantity check later relies on this.
                if (updatesDictionary[key] == string.Empty)
                {
                    updatesDictionary[key] = null;
                }
            }

            // Only boolean-edit properties are rewritten; values that do not parse as a bool,
            // including nulls from the step above, are left as they are.
            foreach (var taxoProp in editableProperties.Where(x => x.EditType == "boolean"))
            {
                // bool.TryParse ignores case, so "true" and "True" both qualify.
                if (updatesDictionary.TryGetValue(taxoProp.Name, out string boolStringVal) && bool.TryParse(boolStringVal, out bool boolVal))
                {
                    if (taxoProp.DataType == "bit")
                    {
                        // For example "true" on a bit column becomes "1", while on any other data
                        // type it becomes "Yes".
                        updatesDictionary[taxoProp.Name] = boolVal ? "1" : "0";
                    }
                    else
                    {
                        updatesDictionary[taxoProp.Name] = boolVal ? "Yes" : "No";
                    }
                }
            }
        }

        private void PersistUpdatesPerVersion(EditQuery query, ModelVersion modelVersion, IReadOnlyDictionary<string,string> updatesDictionary, IList<MutableTakeoffValue> propertyUpdates )
        {
            // The ids stay null when no property values are written, which tells the color reset
            // below to look them up itself.
            List<long> affectedInstanceIds = null;
            if (propertyUpdates.Any())
            {
                affectedInstanceIds = _takeoffRepository.UpdateTakeoffObjects(query, modelVersion, propertyUpdates);
            }
            // ColorOverrides is handled here from the raw dictionary, independently of the
            // property values written above.
            if (updatesDictionary.TryGetValue("ColorOverrides", out string colorOverride))
            {
                if (String.IsNullOrWhiteSpace(colorOverride))
                {
                    if(affectedInstanceIds == null)
                    {
                        // The instance ids are fetched from the query only when no property write
                        // has already supplied them.
                        affectedInstanceIds = _takeoffRepository.GetEffectedInstanceIds(query, modelVersion);
                    }                    
                    _geometryRepository.ResetColorOverrides(modelVersion, affectedInstanceIds);
                } else
                {
                    // <r, g, b> to byte[] for override color
                    byte[] colorOverrideValue = colorOverride.Replace("rgb(",string.Empty).Replace(")",string.Empty).Split(',').Select(c => byte.Parse(c.Trim()) ).ToArray();

                    var displayStyle = new ColorOverride(0, colorOverrideValue);
                    // The bulk save targets the query itself rather than a list of instance ids.
                    _geometryRepository.BulkSaveColorOverrides(modelVersion, query, displayStyle);
                }
            }
        }

        /// <summary>
        /// Update a takeoff object using the Editor
        /// </summary>
        private void ScrubAndPersistUpdates(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, Dictionary<string, string> updatesDictionary)
        {

            // The editable set is the repository's mutable properties plus one property built by
            // the factory for each assemble metadatum in the federated catalog.
            var editableProperties = MutableTakeoffPropertyRepository.GetMutableProperties(queries, columnCatalog).ToList();
            editableProperties.AddRange(columnCatalog.AssembleMetadata.Values.Select(metadatum => _projectAssemblyPropertyFactory.GetMutableProperty(metadatum.Property)));

            // Scrubbing runs before matching, so the checks below see nulls and converted booleans
            // rather than the raw input.
            ScrubUpdates(updatesDictionary, editableProperties);

            // Each update is paired with the first editable property of the same name; a key with
            // no match gets a null Property.
            var propertyUpdates = updatesDictionary.Select(update => 
            new
            {
                Update = update,
                Property = editableProperties.FirstOrDefault(x => x.Name == update.Key)
            }).ToList();

            // Throwing here happens before any write, so a blank TakeoffQuantity rejects the whole
            // batch.
            if (propertyUpdates.Any(prop => prop.Property?.Name == "TakeoffQuantity" && string.IsNullOrEmpty(prop.Update.Value)))
            {
                throw new ArgumentException("TakeoffQuantity cannot be updated to an empty or null value.");
            }

            // Unmatched keys are dropped, and ColorOverrides is excluded because
            // PersistUpdatesPerVersion handles it separately.
            var mutablePropertyValues = propertyUpdates.Where(
                    prop => prop.Property != null && prop.Property.Name != "ColorOverrides")
                    .Select(prop => new MutableTakeoffValue(prop.Property)
                    { StringValue = prop.Update.Value })
                .ToList();

            foreach (var mutablePropertyValue in mutablePropertyValues)
            {
                // Only quantities listed in the currency metadata are converted, from the catalog
                // unit into the source unit.
                if (columnCatalog.QuantityMetadataWithCurrency.TryGetValue(mutablePropertyValue.Name, out var quantity))
                {
                    var updatedValue = mutablePropertyValue.Value != null
                        ? (double?)Convert.ToDouble(mutablePropertyValue.Value)
                        : null;
                    if (updatedValue != null)
                    {
                        mutablePropertyValue.Value = Unit.Convert(quantity.Unit, quantity.SourceUnit, updatedValue.Value);
                    }
                }
            }

            // The same converted value list is written to every model version's query.
            foreach (var kvp in queries)
            {
                PersistUpdatesPerVersion(kvp.Value, kvp.Key, updatesDictionary, mutablePropertyValues);
            }
        }

        /// <summary>
        /// Update a takeoff object using a Server Takeoff Task
        /// </summary>
        public ITakeoff UpdateMutablePropertyValues(EditQuery query, ModelVersion modelVersion, Dictionary<string, string> updatesDictionary)
        {
            // Handles a single version by wrapping its query in a one-entry map and its catalog in
            // a federated catalog, so it reuses the editor path.
            var catalog = _takeoffRepository.GetColumnCatalog(modelVersion);
            query.Filters = _unitService.UpdateFilterUnits(query.Filters, catalog, true);

            var queries = new Dictionary<ModelVersion, EditQuery>
            {
                [modelVersion] = query
            };
            var fedCatalog = new FederatedColumnCatalog(new[] { catalog });

            if (updatesDictionary.Count > 0)
            {
                ScrubAndPersistUpdates(queries, fedCatalog, updatesDictionary);
            }

            var takeoff = _takeoffRepository.GetTakeoffObject(queries, fedCatalog,
                new List<string>
                {
                    "CategoryName",
                    "TypeName",
                    "FamilyName"
                });

            // Only a single, non-combined edit gets the assembly name reset.
            if (query.IsSingle && query.EditCombination == EditCombination.None)
            {
                // assign the assembly name for the edit response. The assembly might have changed
                if (takeoff is AssembleObject assembleObject)
                {
                    // First() throws if the query has no child queries.
                    var groupSpec = query.ChildQueries.First().GroupSpecification;
                    // Takes the value half of the last group-by pair as the assembly name.
                    assembleObject.AlternativeAssembleName = groupSpec.GroupByFieldsAndValues.Last().Item2;
                }
            }

            return takeoff;
        }

        /// <summary>
        /// Get the available RevitUpdateableProperties for the given model version
        /// </summary>
        public IEnumerable<MutableTakeoffProperty> RevitUpdateableProperties(
            ModelVersion modelVersion,
            SyncQuery syncQuery)
        {
            if (modelVersion == null)
            {
                throw new ArgumentNullException("modelVersion");
            }
            if (syncQuery == null)
            {
                throw new ArgumentNullException("syncQuery");
            }

            // The catalog is stored on the caller's model version because the repository reads it
            // from there.
            modelVersion.ColumnCatalog = _takeoffRepository.GetColumnCatalog(modelVersion);
            modelVersion.HasSourceColumnCatalog = modelVersion.ColumnCatalog.HasSourceColumnCatalog;
            return MutableTakeoffPropertyRepository.GetRevitUpdateableProperties(modelVersion, syncQuery);
        }

        public IEnumerable<CategoryInfo> CategoriesInfo(ModelVersion modelVersion, SyncQuery syncQuery)
        {
            modelVersion.ColumnCatalog = _takeoffRepository.GetColumnCatalog(modelVersion);
            modelVersion.HasSourceColumnCatalog = modelVersion.ColumnCatalog.HasSourceColumnCatalog;
            var categoriesInfo = MutableTakeoffPropertyRepository.CategoriesInfo(modelVersion, syncQuery);

            // Categories without mutable values are dropped and the rest are sorted by name.
            return categoriesInfo.Where(c => c.MutableValueCount > 0).OrderBy(c => c.Name);
        }

        public IEnumerable<PropertyUpdateBean> GetPropertyUpdates(ModelVersion modelVersion, SyncQuery syncQuery)
        {
            // A null or empty category list returns an empty result without touching the
            // repository.
            if (syncQuery.CategoryInfos == null || !syncQuery.CategoryInfos.Any())
            {
                return new List<PropertyUpdateBean>();
            }
            var modelTaxonomy = _takeoffRepository.GetColumnCatalog(modelVersion);
            modelVersion.HasSourceColumnCatalog = modelTaxonomy.HasSourceColumnCatalog;

            // Models with a source catalog map their values through the enumeration map for the
            // model's datasource; the others fall through to the plain query.
            if (modelVersion.HasSourceColumnCatalog)
            {
                var enumerationMap = _enumerationMapService.GetByDataSource(modelVersion.ModelDatasource);
                var enumerationMapper = new EnumerationMapper(enumerationMap);
                return MutableTakeoffPropertyRepository.GetPropertyUpdateBeans(modelTaxonomy, enumerationMapper, syncQuery);
            }
            return MutableTakeoffPropertyRepository.GetPropertyUpdates(modelVersion, syncQuery, modelTaxonomy);
        }
    }
}
