/*
 * Builds the editable-property data for a takeoff edit. The static helpers append read-only,
 * synthesized entries to a TakeoffEdit's property list: a children flag, a host source, model,
 * family and category, and an instance identifier. GetMutableProperties wraps one model version in
 * a one-entry dictionary and a column catalog, then passes them to the overload that takes a
 * dictionary. The sync and async contained-property methods fetch mutable properties, rename the
 * total-cost entry and, when there is no source column catalog, keep only columns present in every
 * queried version. IsPriority caches priority names per project in the _prioritizedQuantities and
 * _projectId fields.
 */
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using FenleNo.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    /// <summary>
    /// Provides services for <see cref="MutableTakeoffProperty"/>.
    /// </summary>
    public partial class MutableTakeoffPropertyService : DataService<MutableTakeoffProperty>, IMutableTakeoffPropertyService
    {
        /// <summary>
        /// "Has Children" is added only when AssembleHasChildren equals 1. "Host Source ID" is
        /// added whenever its value is non-null.
        /// </summary>
        private static void AddPartsInfo(TakeoffEdit result, ITakeoff takeoff)
        {
            dynamic hasChildren = takeoff["AssembleHasChildren"];
            dynamic hostSource = takeoff["HostSourceId"];

            // The null test comes first because casting a null dynamic value to int would throw.
            if (hasChildren.Value != null && (int)hasChildren.Value == 1)
            {
                result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
                {
                    Context = "Instance",
                    IsReadOnly = true,
                    ParameterGroup = "Identity Data",
                    EditType = "boolean",
                    Name = "AssembleHasChildren",
                    Label = "Has Children"
                })
                {
                    Value = true
                });
            }

            if (hostSource.Value != null)
            {
                result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
                {
                    Context = "Instance",
                    IsReadOnly = true,
                    ParameterGroup = "Identity Data",
                    EditType = "plain",
                    Name = "HostSourceId",
                    Label = "Host Source ID"
                })
                {
                    // A value of int.MinValue marks that the selection holds differing host
                    // sources, and that value is still passed on as the value.
                    HasMultipleValues = hostSource.Value == int.MinValue,
                    Value = hostSource.Value
                });
            }
        }

        /// <summary>
        /// Model name and category are always added, even when null, because "as string" yields
        /// null for a missing or non-string value.
        /// </summary>
        private static void AddExtraTypeInfo(TakeoffEdit result, ITakeoff takeoff)
        {
            var model = takeoff[Constants.AssembleModelNameProperty].Value as string;
            var category = takeoff["CategoryName"].Value as string;
            string family = takeoff["FamilyName"].Value as string;

            result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
            {
                Context = "Type",
                IsReadOnly = true,
                ParameterGroup = "Assemble",
                EditType = "plain",
                Name = Constants.AssembleModelNameProperty,
                Label = "Model Name"
            })
            {
                Value = model
            });

            // The match is by Label, not Name, so a family entry already present under that label
            // is not duplicated.
            if (result.Properties.FirstOrDefault(p => p.Label == "Family Name") == null)
            {
                result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
                {
                    Context = "Type",
                    IsReadOnly = true,
                    ParameterGroup = "Identity Data",
                    EditType = "plain",
                    Name = "FamilyName",
                    Label = "Family Name"
                })
                {
                    Value = family
                });
            }

            result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
            {
                Context = "Type",
                IsReadOnly = true,
                ParameterGroup = "Identity Data",
                EditType = "plain",
                Name = "CategoryName",
                Label = "Category"
            })
            {
                Value = category
            });
        }

        /// <summary>
        /// On the Assemble datasource the label is "Instance ID" and the value is the decimal Id.
        /// Other datasources get the label "Handle" and the hex form of Id.Value, so 255 becomes
        /// "FF".
        /// </summary>
        private static void AddInstanceId(ModelVersion modelVersion, TakeoffEdit result)
        {
            result.Properties.Add(new MutableTakeoffValue(new ExpandedMutableProperty
            {
                Context = "Instance",
                IsReadOnly = true,
                ParameterGroup = "Identity Data",
                EditType = "plain",
                Name = "SourceId",
                Label = modelVersion.ModelDatasource == global::Assemble.Domain.Entities.Datasource.Assemble ? "Instance ID" : "Handle"
            })
            {
                Value = modelVersion.ModelDatasource == global::Assemble.Domain.Entities.Datasource.Assemble ? result.Id.ToString() : result.Id.Value.ToString("X")
            });
        }

        public TakeoffEdit GetMutableProperties(EditQuery query, ModelVersion modelVersion)
        {
            // The check runs before modelVersion is passed to the repository's GetColumnCatalog.
            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }

            return GetMutableProperties(new Dictionary<ModelVersion, EditQuery> { { modelVersion, query } }, new FederatedColumnCatalog(new[] { _takeoffRepository.GetColumnCatalog(modelVersion) }));
        }

        public bool IsPriority(int projectId, AvailableTakeoffQuantity availableTakeoffQuantity)
        {
            // The cache reloads when it is null or empty or when the project changes, so an empty
            // result triggers a reload on every call.
            if (_prioritizedQuantities == null || !_prioritizedQuantities.Any() || _projectId != projectId)
            {
                _projectId = projectId;

                // The config value is split on commas and trimmed, so "Area, Volume" gives "Area"
                // and "Volume". Union drops names that duplicate the repository's list.
                _prioritizedQuantities = MutableTakeoffPropertyRepository.GetPriorityQuantities(projectId).Union(_configurationService.Get("PrioritizedQuantityDefaults").Split(',').Select(x => x.Trim())).ToList();
            }

            // The match is exact and case-sensitive on the quantity's PropertyName.
            return _prioritizedQuantities.Contains(availableTakeoffQuantity.Metadata.PropertyName);
        }

        public IEnumerable<ExpandedMutableProperty> GetContainedExpandedMutableProperties(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog)
        {
            if (queries == null)
            {
                throw new ArgumentNullException(nameof(queries));
            }
            if (federatedColumnCatalog == null)
            {
                throw new ArgumentNullException(nameof(federatedColumnCatalog));
            }

            // The list is materialized so the rename below changes an entry the caller receives.
            var mutableProperties = MutableTakeoffPropertyRepository.GetMutableProperties(queries, federatedColumnCatalog).ToList();

            var totalCost = mutableProperties.FirstOrDefault(x => x.Name == "AssembleTotalCost");

            if (totalCost != null)
            {
                // Only the first AssembleTotalCost entry is renamed.
                var index = mutableProperties.IndexOf(totalCost);

                mutableProperties[index].Name = Constants.TotalCostPropertyName;
            }

            // When a source column catalog exists, no availability filtering is done.
            if (federatedColumnCatalog.HasSourceColumnCatalog)
            {
                return mutableProperties;
            }

            // Aggregate starts from the first version's columns and, for each further version,
            // keeps only the keys that version also has. For example, {Area, Volume} and {Area}
            // give {Area}. An empty queries dictionary makes First() throw.
            var availableColumnsInData = queries.Keys.Skip(1).Aggregate(_takeoffRepository.GetAvailableColumns(queries.First().Key), (d, m) => d.Where(x => _takeoffRepository.GetAvailableColumns(m).ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value));

            // ColorOverrides is kept without a matching column, but only when all queried versions
            // share the Assemble datasource.
            return mutableProperties.Where(x => availableColumnsInData.ContainsKey(x.Name) || (x.Name == "ColorOverrides" && queries.Keys.CommonDatasource() == Datasource.Assemble));
        }

        /// <summary>
        /// Mirrors the sync version, but the cancellation token reaches only the repository fetch.
        /// </summary>
        public async Task<IEnumerable<ExpandedMutableProperty>> GetContainedExpandedMutablePropertiesAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog, CancellationToken cancellation = default)
        {
            if (queries == null)
            {
                throw new ArgumentNullException(nameof(queries));
            }
            if (federatedColumnCatalog == null)
            {
                throw new ArgumentNullException(nameof(federatedColumnCatalog));
            }

            var mutableProperties = (await MutableTakeoffPropertyRepository.GetMutablePropertiesAsync(queries, federatedColumnCatalog, cancellation)).ToList();

            var totalCost = mutableProperties.FirstOrDefault(x => x.Name == "AssembleTotalCost");

            if (totalCost != null)
            {
                var index = mutableProperties.IndexOf(totalCost);

                mutableProperties[index].Name = Constants.TotalCostPropertyName;
            }

            if (federatedColumnCatalog.HasSourceColumnCatalog)
            {
                return mutableProperties;
            }

            // As in the sync method, the availability intersection here makes blocking repository
            // calls.
            var availableColumnsInData = queries.Keys.Skip(1).Aggregate(_takeoffRepository.GetAvailableColumns(queries.First().Key), (d, m) => d.Where(x => _takeoffRepository.GetAvailableColumns(m).ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value));

            return mutableProperties.Where(x => availableColumnsInData.ContainsKey(x.Name) || (x.Name == "ColorOverrides" && queries.Keys.CommonDatasource() == Datasource.Assemble));
        }
    }
}
